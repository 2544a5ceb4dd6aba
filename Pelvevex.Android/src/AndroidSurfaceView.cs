using Android.Content;

using SkiaSharp.Views.Android;

namespace Pelvevex.Android
{
    /// <summary>
    /// The canvas that shows the view model's drawing and hands touches to it.
    /// </summary>
    public class AndroidSurfaceView : SKCanvasView
    {
        readonly ViewModel viewModel;
        // Kept in a field so the dispatcher lives as long as the view.
        readonly PointerDispatcher pointerDispatcher;

        public AndroidSurfaceView(Context context, ViewModel viewModel) : base(context)
        {
            this.viewModel = viewModel;
            viewModel.RepaintCallback = Invalidate;
            pointerDispatcher = new PointerDispatcher(viewModel, this);
        }

        protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
            viewModel.DrawOnScreen(e.Surface.Canvas);
        }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);
            // The first size fits a drawing that was loaded before the view had a size.
            viewModel.WindowSizeChanged(w, h, oldw == 0 && oldh == 0);
        }
    }
}

/*
 * Shows a palette inside a popup. A Skia canvas view draws the palette on each paint pass, and the
 * palette asks for repaints through its callback. The layout is sized to the palette's pixel size,
 * and a pointer dispatcher routes the canvas view's touches to the palette.
 */
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;

using SkiaSharp;
using SkiaSharp.Views.Android;

namespace Pelvevex.Android
{
    public class PalettePopupWindow : PopupWindowControl
    {
        PointerDispatcher   pointerDispatcher;

        public PalettePopupWindow(View mainView, Palette palette) : base(mainView)
        {
            SKCanvasView canvasView = new SKCanvasView(mainView.Context);
            SKSize size = palette.SizePixels;

            canvasView.PaintSurface += (sender, args) =>
            {
                palette.Draw(args.Surface.Canvas);
            };
            // Invalidate schedules another PaintSurface, so palette changes reach the screen
            // through the handler above.
            palette.RepaintCallback = canvasView.Invalidate;

            LinearLayout layout = mainView.FindViewById<LinearLayout>(Resource.Id.horzLinearLayout);

            layout.LayoutParameters.Width = (int)size.Width;
            layout.LayoutParameters.Height = (int)size.Height;
            layout.AddView(canvasView);
            pointerDispatcher = new PointerDispatcher(palette, canvasView);
        }
    }
}

// Stands in for the Android platform: SkiaSharp.Views.Android, drawing its frames with the real
// SkiaSharp into surfaces of the view's size.
using System;
using Android.Content;
using Android.Views;
using SkiaSharp;

namespace SkiaSharp.Views.Android
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
    }

    public class SKCanvasView : View
    {
        volatile bool invalidated = true;

        public SKCanvasView(Context context) : base(context)
        {
        }

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        /// <summary>
        /// The frame drawn last.
        /// </summary>
        internal SKImage LastFrame { get; private set; }

        protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
            PaintSurface?.Invoke(this, e);
        }

        public override void Invalidate()
        {
            invalidated = true;
        }

        /// <summary>
        /// Draws a new frame when invalidated and shown with a size.
        /// </summary>
        internal void Draw()
        {
            if(!invalidated || Width <= 0 || Height <= 0 || !IsShown)
            {
                return;
            }
            invalidated = false;
            SKImageInfo info = new SKImageInfo(Width, Height);
            using(SKSurface surface = SKSurface.Create(info))
            {
                OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
                LastFrame?.Dispose();
                LastFrame = surface.Snapshot();
            }
        }
    }

    public static class AndroidExtensions
    {
        public static global::Android.Graphics.Color ToColor(this SKColor color)
        {
            return new global::Android.Graphics.Color(color.Red, color.Green, color.Blue, color.Alpha);
        }
    }
}

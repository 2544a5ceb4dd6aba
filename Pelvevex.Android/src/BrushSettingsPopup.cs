using System;

using Android.Views;
using Android.Widget;

using SkiaSharp;
using SkiaSharp.Views.Android;

namespace Pelvevex.Android
{
    /// <summary>
    /// Pop-up with a preview of a brush and the sliders that change it.
    /// </summary>
    public class BrushSettingsPopup : PopupWindowControl
    {
        readonly SKCanvasView preview;
        Brush brush;
        SKColor color;

        public BrushSettingsPopup(View mainView) : base(mainView)
        {
            preview = new SKCanvasView(mainView.Context);
            preview.PaintSurface += (sender, args) => brush?.DrawPreview(args.Surface.Canvas, color);
            mainView.FindViewById<LinearLayout>(Resource.Id.brush_preview).AddView(preview);
        }

        /// <summary>
        /// The colour is what an eraser's preview erases from.
        /// </summary>
        public void SetBrush(Brush brush, SKColor color)
        {
            this.brush = brush;
            this.color = color;
            Bind(Resource.Id.brush_size, (int)brush.Size, value => brush.Size = value);
            Bind(Resource.Id.brush_opacity, brush.Opacity, value => brush.Opacity = (byte)value);
            Bind(Resource.Id.brush_softness, brush.SoftnessPercent, value => brush.SoftnessPercent = value);
            Bind(Resource.Id.brush_pattern, brush.PatternIndex, value => brush.PatternIndex = value);
            Bind(Resource.Id.brush_pressure_mode, (int)brush.PressureMode, value => brush.PressureMode = (BrushPressureMode)value);
            Bind(Resource.Id.brush_pressure_sensitivity, brush.PressureSensitivityPercent, value => brush.PressureSensitivityPercent = value);
            preview.Invalidate();
        }

        void Bind(int sliderId, int value, Action<int> apply)
        {
            SeekBar slider = ContentView.FindViewById<SeekBar>(sliderId);
            // The value is shown before listening, so only the user's moves change the brush.
            slider.Progress = value;
            slider.ProgressChanged += (sender, args) =>
            {
                apply(args.Progress);
                preview.Invalidate();
            };
        }
    }
}

/*
 * Brush pressure modes, saved and restored by name in ViewModelSerializer.
 */
using SkiaSharp;

using static SkiaSharp.SKColorType;
using static SkiaSharp.SKAlphaType;

namespace Pelvevex
{
    public enum BrushPressureMode
    {
        None,
        Width,
        Opacity
    }
}

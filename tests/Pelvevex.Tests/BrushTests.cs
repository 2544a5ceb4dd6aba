/*
 * Paints one horizontal Brush stroke onto a fresh bitmap and reads pixels back to check what the
 * stroke left. Stroke makes a 60x40 bitmap, fills it with a background colour and draws from (5,
 * 20) to (55, 20) with the same pressure at both ends. Both tests sample column 30, partway along
 * the stroke. The opacity test compares the centre of the stroke with the background 15 rows below
 * it. The pressure test compares a half-pressure stroke with a full-pressure one in each mode.
 */
using System.Linq;
using SkiaSharp;
using Xunit;

namespace Pelvevex.Tests
{
    /// <summary>
    /// What a brush stroke leaves on a bitmap: its opacity, the eraser and the pressure modes.
    /// </summary>
    public class BrushTests
    {
        /// <summary>A horizontal stroke across a 60x40 bitmap at y = 20.</summary>
        private static SKBitmap Stroke(Brush brush, SKColor background, float pressure = 1)
        {
            // The bitmap is not marked opaque, so transparent and erased pixels keep their alpha.
            var bitmap = new SKBitmap(60, 40, false);
            bitmap.Erase(background);
            using (var canvas = new SKCanvas(bitmap))
            {
                brush.DrawLine(canvas, new SKPoint(5, 20), new SKPoint(55, 20), 0, pressure, pressure);
            }
            return bitmap;
        }

        [Theory]
        [InlineData(false, 128, 128)]
        [InlineData(true, 255, 0)]
        [InlineData(true, 128, 127)]
        public void StrokeOpacitySetsThePaintedOrRemainingAlpha(bool isEraser, byte opacity, byte expectedAlpha)
        {
            // The opacity is set before IsEraser, which flips the stored alpha so the opacity stays.
            var brush = new Brush { Color = new SKColor(0, 0, 200), Size = 16, Opacity = opacity, IsEraser = isEraser };
            Assert.Equal(opacity, brush.Opacity);
            // With the eraser the colour stores 255 - opacity, so opacity 128 gives alpha 127
            // while Opacity still reads 128.
            Assert.Equal(isEraser ? 255 - opacity : opacity, brush.Color.Alpha);

            // The eraser is checked over opaque red, so the stroke shows as the alpha that
            // remains. The paint brush is checked over full transparency.
            SKColor background = isEraser ? SKColors.Red : new SKColor(0, 0, 0, 0);
            SKBitmap bitmap = Stroke(brush, background);

            // The centre alpha must be within 25 of the expected value either way. For example, an
            // eraser at opacity 255 must leave close to 0.
            Assert.InRange(bitmap.GetPixel(30, 20).Alpha, expectedAlpha - 25, expectedAlpha + 25);
            // Row 35 is 15 below the line, more than half of Size 16 away, so it must keep the
            // background alpha.
            Assert.Equal(background.Alpha, bitmap.GetPixel(30, 35).Alpha);
        }

        [Theory]
        [InlineData(BrushPressureMode.None, false, false)]
        [InlineData(BrushPressureMode.Width, true, false)]
        [InlineData(BrushPressureMode.Opacity, false, true)]
        [InlineData(BrushPressureMode.Mixed, true, true)]
        public void LowPressureMakesTheStrokeThinnerOrFainterAsTheModeSays(BrushPressureMode mode, bool thinner, bool fainter)
        {
            var brush = new Brush { Color = new SKColor(0, 0, 200), Size = 16, PressureMode = mode };
            SKBitmap light = Stroke(brush, new SKColor(0, 0, 0, 0), 0.5f);
            SKBitmap full = Stroke(brush, new SKColor(0, 0, 0, 0), 1);

            // Counts the painted rows in column 30, which is the thickness of the stroke where it
            // crosses that column.
            int Width(SKBitmap bitmap) => Enumerable.Range(0, 40).Count(y => bitmap.GetPixel(30, y).Alpha > 0);
            // At full pressure, in every mode, a Size 16 brush covers exactly 16 rows and is
            // nearly opaque at its centre.
            Assert.Equal(16, Width(full));
            Assert.InRange(full.GetPixel(30, 20).Alpha, 220, 255);
            // Thinner means fewer than 13 of those rows at half pressure. Fainter means a centre
            // alpha under 128.
            Assert.Equal(thinner, Width(light) < 13);
            Assert.Equal(fainter, light.GetPixel(30, 20).Alpha < 128);
        }
    }
}

using SkiaSharp;
using Xunit;

namespace Pelvevex.Tests
{
    /// <summary>
    /// The core's jobs, through its own classes as a caller of the library uses them.
    /// </summary>
    public class CoreJobTests
    {
        [Fact]
        public void StrokeIsDrawnWithItsSymmetricCopies()
        {
            var viewModel = new ViewModel();
            viewModel.WindowSizeChanged(400, 300);
            viewModel.SetToolMode(MainWindowMode.Draw);
            viewModel.FixedBrushSizeIndex = 2;

            viewModel.PointerDown(0, new SKPoint(195, 120), MouseButton.None, false, 1);
            viewModel.PointerMove(0, new SKPoint(205, 120), 1);
            viewModel.PointerUp(0);

            SKBitmap bitmap = viewModel.Drawing.Bitmap;
            Assert.Equal("3-Mirror Kaleidoscope", viewModel.ActiveSymmetryDescriptor.Title);
            // The stroke itself, 30 pixels above the centre of the drawing.
            Assert.NotEqual(0, bitmap.GetPixel(200, 120).Alpha);
            // Its mirror image across the horizontal axis through the centre.
            Assert.NotEqual(0, bitmap.GetPixel(200, 180).Alpha);
            // Its copies turned by 120 and 240 degrees about the centre.
            Assert.NotEqual(0, bitmap.GetPixel(226, 165).Alpha);
            Assert.NotEqual(0, bitmap.GetPixel(174, 165).Alpha);
            Assert.Equal(2, viewModel.History.Position);
        }
    }
}

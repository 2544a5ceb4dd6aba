/*
 * Checks how the ViewModel places the drawing in its window and how its adjust modes change state
 * only on accept. Scale is the factor from drawing to window, and Offset is the window position of
 * the drawing's top left corner. Both are clamped whenever they are set. The pin test and the
 * colour-picker test each repeat the same gestures twice, ending the adjust mode first with false
 * and then with true, so a cancel can be compared with an accept.
 */
using SkiaSharp;
using Xunit;

namespace Pelvevex.Tests
{
    /// <summary>
    /// The ViewModel's view of the drawing (zoom and offset) and its adjust modes (grid, colour picking).
    /// </summary>
    public class ViewModelTests
    {
        [Fact]
        public void ScaleStaysBetweenFitToWindowAndTenAndOffsetKeepsTheDrawingInTheWindow()
        {
            var viewModel = new ViewModel();
            viewModel.WindowSizeChanged(400, 300);
            viewModel.SetDrawing(new Drawing(800, 300));
            // Fitting the 800-wide drawing takes half scale; it is then 150 high, centred vertically.
            Assert.Equal(0.5f, viewModel.Scale);
            Assert.Equal(new SKPoint(0, 75), viewModel.Offset);

            viewModel.Scale = 0.1f;
            // 0.1 is below the fit scale of 0.5 and is raised to it.
            Assert.Equal(0.5f, viewModel.Scale);
            viewModel.Offset = new SKPoint(50, 0);
            // At the fit scale, the Offset stays where the drawing is centred, whatever is asked
            // for.
            Assert.Equal(new SKPoint(0, 75), viewModel.Offset);

            viewModel.Scale = 20;
            // 20 is above the upper limit of 10.
            Assert.Equal(10, viewModel.Scale);
            viewModel.Offset = new SKPoint(50, 60);
            // At scale 10 the drawing is 8000x3000, so any positive offset is brought back to 0.
            Assert.Equal(new SKPoint(0, 0), viewModel.Offset);
            viewModel.Offset = new SKPoint(-9000, -9000);
            // The lowest allowed Offset puts the drawing's right and bottom edges on the window's
            // edges: 400 - 8000 and 300 - 3000.
            Assert.Equal(new SKPoint(400 - 8000, 300 - 3000), viewModel.Offset);
        }

        [Fact]
        public void StepZoomKeepsThePointUnderTheCentreInPlace()
        {
            var viewModel = new ViewModel();
            viewModel.WindowSizeChanged(400, 300);
            var centre = new SKPoint(100, 120);

            // Each step in multiplies Scale by 1.1, giving 1.1 and then 1.21.
            viewModel.StepZoom(centre, true);
            viewModel.StepZoom(centre, true);
            Assert.Equal(1.21f, viewModel.Scale, 3);
            // At scale 1 and offset 0 the point under the centre is (100, 120) itself, and it must
            // stay there.
            AssertNear(centre, viewModel.WindowToDrawing(centre));

            viewModel.StepZoom(centre, false);
            Assert.Equal(1.1f, viewModel.Scale, 3);
            AssertNear(centre, viewModel.WindowToDrawing(centre));

            // The first of these two steps out returns Scale to 1. The second would go below 1,
            // but Scale is held at 1 with the Offset back at 0.
            viewModel.StepZoom(centre, false);
            viewModel.StepZoom(centre, false);
            Assert.Equal(1, viewModel.Scale, 3);
            Assert.Equal(new SKPoint(0, 0), viewModel.Offset);
        }

        [Fact]
        public void DraggingAPinMovesItsControlPointUnlessTooCloseOrOutsideAndCancelRestores()
        {
            var viewModel = new ViewModel();
            viewModel.WindowSizeChanged(400, 300);
            // Rotation symmetry, whose control point 1 is the one dragged here.
            viewModel.ActiveSymmetryDescriptor = RotationSymmetry.Descriptor;
            Symmetry symmetry = viewModel.ActiveSymmetry;
            SKPoint point0 = symmetry.ControlPoints[0];
            SKPoint point1 = symmetry.ControlPoints[1];
            int nFold = symmetry.NFoldRotation;
            var moved = point1 + new SKPoint(20, 30);

            // Pass 0 cancels and pass 1 accepts the same edits.
            for (int pass = 0; pass < 2; pass++)
            {
                bool accept = pass == 1;
                viewModel.StartAdjustMode(MainWindowMode.AdjustGrid);
                // The fold count set in adjust mode reaches the symmetry only on accept.
                viewModel.AdjustNFoldRotation = 6;
                // The pin stands on its control point, so it is grabbed a little above it.
                var grab = new SKPoint(0, -5);
                viewModel.PointerDown(0, point1 + grab, MouseButton.None, false, 1);
                viewModel.PointerMove(0, moved + grab, 1);
                // Pointer positions map one to one onto the drawing here, so the control point
                // lands exactly on moved.
                Assert.Equal(moved, symmetry.ControlPoints[1]);
                // Within 50 of control point 0, then outside the drawing: both refused.
                viewModel.PointerMove(0, point0 + new SKPoint(30, 20) + grab, 1);
                Assert.Equal(moved, symmetry.ControlPoints[1]);
                viewModel.PointerMove(0, new SKPoint(405, 200) + grab, 1);
                Assert.Equal(moved, symmetry.ControlPoints[1]);
                viewModel.PointerUp(0);
                viewModel.EndAdjustMode(accept);

                Assert.Equal(point0, symmetry.ControlPoints[0]);
                // Cancel restores control point 1 and the fold count, and accept keeps both.
                // Control point 0 never moves.
                Assert.Equal(accept ? moved : point1, symmetry.ControlPoints[1]);
                Assert.Equal(accept ? 6 : nFold, symmetry.NFoldRotation);
            }
        }

        [Fact]
        public void PickedColourIsWhiteOverTransparentAndOnlyAcceptingSetsTheBrushColour()
        {
            var viewModel = new ViewModel();
            viewModel.WindowSizeChanged(100, 80);
            using (var canvas = new SKCanvas(viewModel.Drawing.Bitmap))
            using (var paint = new SKPaint { Color = new SKColor(10, 20, 200) })
            {
                // Paints the left half of the 100x80 drawing opaque blue and leaves the right half
                // transparent.
                canvas.DrawRect(new SKRect(0, 0, 50, 80), paint);
            }
            // Opacity 128 is set on the brush before picking.
            viewModel.DrawBrush.Opacity = 128;
            SKColor before = viewModel.DrawBrush.Color;

            for (int pass = 0; pass < 2; pass++)
            {
                viewModel.StartAdjustMode(MainWindowMode.PickColor);
                viewModel.PointerDown(0, new SKPoint(70, 40), MouseButton.None, false, 1);
                viewModel.PointerMove(0, new SKPoint(75, 40), 1);
                // Over transparent pixels the picker reports white.
                Assert.Equal(SKColors.White, viewModel.ColorPickerColor);
                viewModel.PointerMove(0, new SKPoint(20, 40), 1);
                Assert.Equal(new SKColor(10, 20, 200), viewModel.ColorPickerColor);
                viewModel.PointerUp(0);
                viewModel.EndAdjustMode(pass == 1);
                // Accept sets the picked red, green and blue with the brush's own alpha of 128.
                // Cancel leaves the colour as it was.
                Assert.Equal(pass == 1 ? new SKColor(10, 20, 200, 128) : before, viewModel.DrawBrush.Color);
            }
        }

        private static void AssertNear(SKPoint expected, SKPoint actual)
        {
            // Points count as equal when they lie within 0.01 of each other.
            Assert.True((expected - actual).Length < 0.01f, $"expected {expected}, got {actual}");
        }
    }
}

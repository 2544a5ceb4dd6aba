/*
 * Exercises Palette's pointer gestures at known cell centres and checks the colours that result.
 * The constructor gives the palette 21 mix colours and draws it once onto a bitmap of its own
 * SizePixels before any pointer event. Rows 0 to 2 hold Palette.BaseColors, three to a row, and
 * rows 3 to 9 hold the mix colours. Cell gives a cell's centre and MixColor reads a mix cell's
 * current colour. Next subscribes to ElementSelected or ElementHeld and returns a task that
 * completes with the colour of the first element raised.
 */
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;
using Xunit;

namespace Pelvevex.Tests
{
    /// <summary>
    /// The palette's gestures: tap, long press, two-finger gradient and drag-to-mix.
    /// </summary>
    public class PaletteTests
    {
        private readonly Palette palette = new Palette();
        /// <summary>
        /// Red runs 0, 12, ..., 240 with green and blue fixed, so every mix cell differs and a
        /// gradient shows in red alone.
        /// </summary>
        private readonly SKColor[] mixColors = Enumerable.Range(0, 21).Select(i => new SKColor((byte)(i * 12), 100, 50)).ToArray();

        public PaletteTests()
        {
            palette.Colors = mixColors;
            SKSize size = palette.SizePixels;
            using (var bitmap = new SKBitmap((int)size.Width, (int)size.Height))
            using (var canvas = new SKCanvas(bitmap))
            {
                palette.Draw(canvas);
            }
        }

        /// <summary>
        /// The centre of a cell in portrait layout at one raw pixel per view pixel: 80x48 cells,
        /// 16 apart and 16 from the edge; the mix rows lie 34 lower to leave room for their caption.
        /// </summary>
        private static SKPoint Cell(int row, int column)
        {
            // For example, row 4, column 1 gives (16 + 96 + 40, 16 + 256 + 34 + 24) = (152, 330).
            return new SKPoint(16 + column * 96 + 40, 16 + row * 64 + (row >= 3 ? 34 : 0) + 24);
        }

        private SKColor MixColor(int row, int column)
        {
            // Mix cells are counted row by row from row 3, so row 4, column 1 is Colors element 4.
            return palette.Colors.ElementAt((row - 3) * 3 + column);
        }

        private Task<SKColor> Next(bool held)
        {
            var result = new TaskCompletionSource<SKColor>();
            // TrySetResult keeps the first colour raised; any later event leaves the task
            // unchanged.
            Palette.PaletteEventHandler handler = (sender, args) => result.TrySetResult(args.Element.Color);
            if (held)
            {
                palette.ElementHeld += handler;
            }
            else
            {
                palette.ElementSelected += handler;
            }
            return result.Task;
        }

        [Theory]
        [InlineData(0, 2)]
        [InlineData(5, 1)]
        public async Task TappingACellSelectsItsColour(int row, int column)
        {
            // Row 0, column 2 is BaseColors element 2. Row 5, column 1 is mix element 7.
            SKColor expected = row < 3 ? Palette.BaseColors[row * 3 + column] : MixColor(row, column);
            Task<SKColor> selected = Next(false);

            palette.PointerDown(0, Cell(row, column), MouseButton.None, false, 1);
            palette.PointerUp(0);

            // The selection has already been raised by the time PointerUp returns.
            Assert.True(selected.IsCompleted);
            Assert.Equal(expected, await selected);
        }

        [Fact]
        public async Task HoldingAMixCellForASecondRaisesElementHeldUnlessThePointerMoves()
        {
            Task<SKColor> held = Next(true);
            palette.PointerDown(0, Cell(4, 1), MouseButton.None, false, 1);
            // After half a second the hold has not fired. Within three more seconds it must fire.
            await Task.Delay(500);
            Assert.False(held.IsCompleted);
            Assert.Same(held, await Task.WhenAny(held, Task.Delay(3000)));
            Assert.Equal(MixColor(4, 1), await held);
            palette.PointerUp(0);

            held = Next(true);
            palette.PointerDown(0, Cell(5, 1), MouseButton.None, false, 1);
            // A move of 11 pixels is enough to stop the hold, so nothing is raised even after 1.5
            // seconds.
            palette.PointerMove(0, Cell(5, 1) + new SKPoint(11, 0), 1);
            await Task.Delay(1500);
            Assert.False(held.IsCompleted);
            palette.PointerUp(0);
        }

        [Fact]
        public void TwoFingersOnTwoMixCellsFillTheRectangleBetweenThemWithAGradient()
        {
            SKColor start = MixColor(3, 2);
            SKColor end = MixColor(4, 0);
            SKColor outside = MixColor(5, 0);

            palette.PointerDown(0, Cell(3, 2), MouseButton.None, false, 1);
            palette.PointerDown(1, Cell(4, 0), MouseButton.None, false, 1);
            // The second finger is lifted first, and the gradient is still laid from the first
            // finger's cell.
            palette.PointerUp(1);
            palette.PointerUp(0);

            // Row by row from the first finger's cell: (3,2) (3,1) (3,0) then (4,2) (4,1) (4,0).
            int[][] order = { new[] { 3, 2 }, new[] { 3, 1 }, new[] { 3, 0 }, new[] { 4, 2 }, new[] { 4, 1 }, new[] { 4, 0 } };
            for (int k = 0; k < order.Length; k++)
            {
                SKColor color = MixColor(order[k][0], order[k][1]);
                // Cell k of the six gets a red of start + (end - start) * k / 5, within 1. For
                // example, start red 24 and end red 36 give 28 for k = 2.
                Assert.InRange(color.Red, start.Red + (end.Red - start.Red) * k / 5 - 1, start.Red + (end.Red - start.Red) * k / 5 + 1);
                Assert.Equal(100, color.Green);
            }
            // Row 5 lies outside the rectangle and keeps its colour.
            Assert.Equal(outside, MixColor(5, 0));
        }

        [Fact]
        public void DraggingAColourOntoAMixCellThenDraggingOnItMixesTowardsThatColour()
        {
            // Sets all 21 mix cells to opaque white from a space-separated list of eight-digit hex
            // colours.
            palette.ColorsString = string.Join(" ", Enumerable.Repeat("#ffffffff", 21));
            // Black, dragged onto the mix cell at row 6, column 1.
            palette.PointerDown(0, Cell(2, 0), MouseButton.None, false, 1);
            palette.PointerMove(0, Cell(6, 1), 1);
            palette.PointerUp(0);
            // The drop leaves the cell white; black becomes the colour that dragging on the cell
            // mixes towards.
            Assert.Equal(SKColors.White, MixColor(6, 1));

            // Dragging 51 pixels on it moves it a fifth of the way: 255 less 51.
            palette.PointerDown(0, Cell(6, 1), MouseButton.None, false, 1);
            palette.PointerMove(0, Cell(6, 1) + new SKPoint(51, 0), 1);
            Assert.Equal(new SKColor(204, 204, 204), MixColor(6, 1));
            // A longer drag, here back past the starting point, reaches black and goes no further.
            palette.PointerMove(0, Cell(6, 1) + new SKPoint(-200, 0), 1);
            Assert.Equal(SKColors.Black, MixColor(6, 1));
            palette.PointerUp(0);
            // The neighbouring cell in the same row is left white by all of this.
            Assert.Equal(SKColors.White, MixColor(6, 0));
        }
    }
}

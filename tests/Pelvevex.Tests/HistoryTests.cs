/*
 * Drives History through a ViewModel the way the app does. Each PointerDown, PointerMove and
 * PointerUp stroke stores one step, Clear stores another, and Undo and Redo move between the
 * steps. NewViewModel makes a 100x80 drawing in draw mode. IsPainted samples column 50, which
 * every stroke from x 10 to 90 crosses. Position counts stored states, with the blank drawing at
 * 1. SavedPosition marks the step last saved, or -1 once that step has been discarded.
 */
using SkiaSharp;
using Xunit;

namespace Pelvevex.Tests
{
    /// <summary>
    /// Undo, redo and the saved state, through the ViewModel as the app drives them.
    /// </summary>
    public class HistoryTests
    {
        private static ViewModel NewViewModel()
        {
            var viewModel = new ViewModel();
            viewModel.WindowSizeChanged(100, 80);
            viewModel.SetToolMode(MainWindowMode.Draw);
            // With symmetry off, each stroke paints only its own row, so the rows IsPainted checks
            // stay apart.
            viewModel.UseSymmetry = false;
            viewModel.FixedBrushSizeIndex = 2;
            return viewModel;
        }

        /// <summary>A horizontal stroke across the drawing at height y.</summary>
        private static void Stroke(ViewModel viewModel, float y)
        {
            viewModel.PointerDown(0, new SKPoint(10, y), MouseButton.None, false, 1);
            viewModel.PointerMove(0, new SKPoint(90, y), 1);
            viewModel.PointerUp(0);
        }

        private static bool IsPainted(ViewModel viewModel, int y)
        {
            return viewModel.Drawing.Bitmap.GetPixel(50, y).Alpha != 0;
        }

        [Fact]
        public void UndoAndRedoStepThroughStrokesAndStoringAfterUndoDropsTheRedoTail()
        {
            ViewModel viewModel = NewViewModel();
            History history = viewModel.History;
            Assert.False(history.IsUndoEnabled);
            Assert.False(history.IsRedoEnabled);

            Stroke(viewModel, 20);
            Stroke(viewModel, 40);
            // The blank drawing is step 1, so two strokes bring Position to 3.
            Assert.Equal(3, history.Position);
            Assert.True(history.IsUndoEnabled);
            Assert.False(history.IsRedoEnabled);

            viewModel.Undo();
            Assert.True(IsPainted(viewModel, 20));
            Assert.False(IsPainted(viewModel, 40));
            Assert.True(history.IsRedoEnabled);

            viewModel.Redo();
            Assert.True(IsPainted(viewModel, 40));
            Assert.False(history.IsRedoEnabled);

            viewModel.Undo();
            // Storing after an undo replaces the undone stroke at 40. Position is 3 again and
            // there is nothing left to redo.
            Stroke(viewModel, 60);
            Assert.Equal(3, history.Position);
            Assert.False(history.IsRedoEnabled);
            // Redo with nothing to redo leaves the drawing as it is.
            viewModel.Redo();
            Assert.False(IsPainted(viewModel, 40));
            Assert.True(IsPainted(viewModel, 60));

            // Clearing is one more step, and undoing it brings the strokes back.
            viewModel.Clear();
            Assert.False(IsPainted(viewModel, 20));
            viewModel.Undo();
            Assert.True(IsPainted(viewModel, 20));

            // From step 3, two undos reach the blank step 1. The third finds undo disabled and
            // leaves Position at 1.
            viewModel.Undo();
            viewModel.Undo();
            viewModel.Undo();
            Assert.Equal(1, history.Position);
            Assert.False(history.IsUndoEnabled);
            Assert.False(IsPainted(viewModel, 20));
        }

        [Fact]
        public void NeedsSaveIsFalseOnlyAtTheSavedPositionWhileThatStepExists()
        {
            ViewModel viewModel = NewViewModel();
            History history = viewModel.History;
            // A fresh drawing needs no save.
            Assert.False(history.NeedsSave);

            Stroke(viewModel, 20);
            Assert.True(history.NeedsSave);
            Stroke(viewModel, 40);
            // Marks step 3 as the saved step.
            history.OnSavedToFile();
            Assert.Equal(3, history.SavedPosition);
            Assert.False(history.NeedsSave);

            viewModel.Undo();
            Assert.True(history.NeedsSave);
            viewModel.Redo();
            Assert.False(history.NeedsSave);

            // Storing at the saved step keeps it; storing after undoing past it discards it for good.
            viewModel.Undo();
            // After the undo, step 2 becomes the saved step.
            history.OnSavedToFile();
            // Storing from the saved step 2 cuts only the steps above it. Undoing back to 2
            // therefore needs no save.
            Stroke(viewModel, 60);
            viewModel.Undo();
            Assert.False(history.NeedsSave);
            viewModel.Undo();
            // From step 1, this stroke overwrites step 2, the saved one, so SavedPosition becomes
            // -1 and no position can match it again.
            Stroke(viewModel, 60);
            Assert.Equal(-1, history.SavedPosition);
            viewModel.Undo();
            Assert.True(history.NeedsSave);

            // The size cap drops the oldest steps: ten 64 MiB drawings fit. The saved step moves
            // down with the rest, and a dropped one can no longer be matched.
            var capped = new History();
            using (var bitmap = new SKBitmap(4096, 4096))
            {
                for (int i = 0; i < 5; i++)
                {
                    capped.Store(bitmap);
                }
                // Saved at Position 5.
                capped.OnSavedToFile();
                for (int i = 0; i < 7; i++)
                {
                    capped.Store(bitmap);
                }
                // Twelve stores with room for ten drop the two oldest, and the saved step shifts
                // from 5 to 3.
                Assert.Equal(10, capped.Position);
                // Setting Position directly moves between the stored steps without a ViewModel.
                capped.Position = 5;
                Assert.True(capped.NeedsSave);
                capped.Position = 3;
                Assert.False(capped.NeedsSave);
                capped.Position = 10;
                for (int i = 0; i < 3; i++)
                {
                    // Three more stores drop three more of the oldest steps, the saved step 3
                    // among them.
                    capped.Store(bitmap);
                }
                Assert.Equal(-1, capped.SavedPosition);
            }
        }
    }
}

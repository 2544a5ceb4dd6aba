/*
 * Tests the rules beneath the app's jobs directly, without going through the screen. It covers
 * GalleryDatabase saving, loading and deleting with a ViewModel and Palette; an item whose image
 * goes missing between starts; MainActivity's size parsing; and how PointerDispatcher turns a
 * view's touches into IPointerHandler calls. The gallery tests call App.FirstStart so that
 * GalleryDatabase.Instance holds only the item that start stores.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Android.App;
using Android.Views;

using Pelvevex.Android;

using SkiaSharp;

using SQLite;

using Xunit;

namespace Pelvevex.Tests
{
    /// <summary>
    /// The rules the app's jobs rest on: the gallery database, the new-size dialog's parsing and
    /// the dispatch of touches to pointers.
    /// </summary>
    public class AppRuleTests
    {
        /// <summary>
        /// Builds a detached pair: a ViewModel told a window size, which the saved drawing's width
        /// then follows, and a new palette.
        /// </summary>
        static (ViewModel viewModel, Palette palette) Drawing(int width, int height)
        {
            ViewModel viewModel = new ViewModel();
            viewModel.WindowSizeChanged(width, height);
            return (viewModel, new Palette());
        }

        [Fact]
        public void GallerySavesLoadsAndDeletesAnItemWithItsSettings()
        {
            App.FirstStart();
            GalleryDatabase gallery = GalleryDatabase.Instance;
            (ViewModel viewModel, Palette palette) = Drawing(64, 48);
            // A non-default symmetry, fold count and palette let the load below be told apart from
            // the defaults.
            viewModel.ActiveSymmetryDescriptor = viewModel.Symmetries.First(s => s.Title == "Rotation");
            viewModel.AdjustNFoldRotation = 7;
            palette.Colors = new[] { SKColors.Red };

            gallery.SaveAsNew(viewModel, palette);
            int id = gallery.OpenedItemId;
            int count = App.Items.Length;
            // Save on the item that SaveAsNew opened updates it in place, so the opened id and the
            // item count stay the same.
            gallery.Save(viewModel, palette);
            Assert.Equal(id, gallery.OpenedItemId);
            Assert.Equal(count, App.Items.Length);

            (ViewModel loaded, Palette loadedPalette) = Drawing(10, 10);
            // Loading into a 10 x 10 pair restores the symmetry, fold count, control points,
            // palette and the 64-wide drawing.
            Assert.True(gallery.Load(id, loaded, loadedPalette));
            Assert.Equal("Rotation", loaded.ActiveSymmetryDescriptor.Title);
            Assert.Equal(7, loaded.AdjustNFoldRotation);
            Assert.Equal(viewModel.ActiveSymmetry.ControlPoints, loaded.ActiveSymmetry.ControlPoints);
            Assert.Equal(palette.ColorsString, loadedPalette.ColorsString);
            Assert.Equal(64, loaded.Drawing.Width);

            // Delete removes both the image file and the row, and resets the opened id to -1.
            // Loading the deleted id then returns false.
            gallery.Delete(id);
            Assert.False(File.Exists(FileHelpers.GetInternalFileName(id)));
            Assert.DoesNotContain(App.Items, item => item.ID == id);
            Assert.Equal(-1, gallery.OpenedItemId);
            Assert.False(gallery.Load(id, loaded, loadedPalette));

            // A row whose palette no longer parses fails after its drawing was set: the row is
            // dropped, and Save stores that drawing anew rather than over the open item.
            gallery.SaveAsNew(viewModel, palette);
            int broken = gallery.OpenedItemId;
            (ViewModel other, Palette otherPalette) = Drawing(10, 10);
            gallery.SaveAsNew(other, otherPalette);
            int open = gallery.OpenedItemId;
            using (var connection = new SQLiteConnection(FileHelpers.GetDatabaseFileName()))
            {
                connection.Execute("UPDATE GalleryItem SET Palette = ? WHERE ID = ?", "no colour", broken);
            }
            Assert.False(gallery.Load(broken, other, otherPalette));
            gallery.Save(other, otherPalette);
            Assert.DoesNotContain(App.Items, item => item.ID == broken);
            // The open item still holds its 10-wide image, so Save did not write the 64-wide
            // drawing over it.
            Assert.Equal(10, App.Image(App.Items.Single(item => item.ID == open)).Width);
        }

        [Fact]
        public void AnOpenItemWhoseImageIsLostIsDroppedAndTheNextStartStoresANewOne()
        {
            App.FirstStart();
            GalleryDatabase.GalleryItem lost = Assert.Single(App.Items);
            // With the open item's image file gone, the next start drops that item and stores a
            // new one with its own file.
            File.Delete(FileHelpers.GetInternalFileName(lost.ID));

            App.Start();

            GalleryDatabase.GalleryItem item = Assert.Single(App.Items);
            Assert.NotEqual(lost.ID, item.ID);
            Assert.True(File.Exists(FileHelpers.GetInternalFileName(item.ID)));
        }

        [Theory]
        [InlineData("x", -1)]
        [InlineData("15", -1)]
        [InlineData("16", 16)]
        [InlineData("4096", 4096)]
        [InlineData("4097", -1)]
        public void NewSizeKeepsOnlyNumbersFrom16To4096(string text, int size)
        {
            // Text that is not a number, or a number outside 16 to 4096 inclusive, parses to -1.
            Assert.Equal(size, MainActivity.ParsedCropDimensionOrMinusOne(text));
        }

        /// <summary>
        /// Records each pointer call as text, so the order of calls can be compared as a whole.
        /// </summary>
        sealed class Recorder : IPointerHandler
        {
            public readonly List<string> Calls = new List<string>();

            public void PointerDown(int pointerId, SKPoint position, MouseButton mouseButton, bool isEraser, float pressure)
            {
                Calls.Add("down " + pointerId + " " + position);
            }

            public void PointerMove(int pointerId, SKPoint position, float pressure)
            {
                Calls.Add("move " + pointerId + " " + position);
            }

            public void PointerUp(int pointerId, bool accepted)
            {
                Calls.Add("up " + pointerId);
            }
        }

        [Fact]
        public void DispatcherReportsEachNewPointerOnceEveryMoveAndEndsEachPointerWhenLifted()
        {
            Recorder recorder = new Recorder();
            View view = new View(Application.Context);
            // Built on the view, the dispatcher receives the touches sent to that view below; the
            // instance itself is not kept.
            new PointerDispatcher(recorder, view);
            void Send(MotionEventActions action, params (int id, float x, float y)[] pointers) => view.DispatchTouch(new MotionEvent(action, pointers));

            Send(MotionEventActions.Down, (3, 10, 20));
            Send(MotionEventActions.Pointer2Down, (3, 10, 20), (5, 30, 40));
            Send(MotionEventActions.Move, (3, 11, 21), (5, 31, 41));
            // The first finger is lifted; the second stays down and moves on.
            Send(MotionEventActions.Pointer1Up, (3, 11, 21), (5, 31, 41));
            Send(MotionEventActions.Move, (5, 32, 42));
            Send(MotionEventActions.Up, (5, 32, 42));
            Send(MotionEventActions.Down, (3, 50, 60));

            // The second finger's down reports only pointer 5, not 3 again, while a move reports
            // every pointer still down.
            Assert.Equal(new[] { "down 3 {X=10, Y=20}", "down 5 {X=30, Y=40}", "move 3 {X=11, Y=21}", "move 5 {X=31, Y=41}" }, recorder.Calls.Take(4));
            // Lifting the first finger ends only pointer 3. A later down of id 3 starts that
            // pointer anew.
            Assert.Equal(new[] { "up 3", "move 5 {X=32, Y=42}", "up 5", "down 3 {X=50, Y=60}" }, recorder.Calls.Skip(4));
        }
    }
}

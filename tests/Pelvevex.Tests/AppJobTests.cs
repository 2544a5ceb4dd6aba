using System.IO;
using System.Linq;

using Android.StandIn;
using Android.Widget;

using Pelvevex.Android;

using SkiaSharp;

using Xunit;

namespace Pelvevex.Tests
{
    /// <summary>
    /// The app's jobs (shared/jobs.md 1 to 24), each through MainActivity on the stand-in, used as
    /// its user uses it. The display is 1024 x 768 at density 1, so a new drawing fills it at
    /// scale 1 and canvas coordinates are drawing coordinates.
    /// </summary>
    public class AppJobTests
    {
        // A stroke 16 wide above the centre (512, 384); the default 3-Mirror Kaleidoscope mirrors
        // it across the horizontal line through the centre.
        static void Stroke(Driver driver)
        {
            // The fourth size preset, whose button shows 16x16, so the line reaches 8 on either
            // side of y 300.
            driver.Tap("brush_size_buttons/3");
            // Mirrored across y 384, the copy lands at 384 * 2 - 300 = 468, which the tests probe
            // at x 500.
            driver.Drag(450, 300, 550, 300);
        }

        [Fact]
        public void StartShowsABlankDrawingWithTheDefaultsAndStoresIt()
        {
            // A highlighted tool or preset has a white icon filter on a black background. The
            // defaults are the draw tool, the second size preset (3x3) and the third opacity
            // preset.
            Driver driver = App.FirstStart();

            string screen = driver.DescribeScreen();
            Assert.Contains("draw_tool ImageButton image=Draw filter=#ffffffff background=#ff000000", screen);
            Assert.Contains("brush_size_buttons/1 ImageButton image=3x3 filter=#ffffffff", screen);
            Assert.Contains("brush_opacity_buttons/2 ImageButton image=Opacity3 filter=#ffffffff", screen);
            Assert.Contains("symmetry_tool ImageButton image=NFold128", screen);
            // Before anything is drawn, the frame is not all white because the symmetry grid is
            // shown. The grid test confirms this by switching the grid off.
            Assert.Contains(App.Frame(driver).Pixels, pixel => pixel != SKColors.White);
            // The first start has already stored one gallery item: a fully transparent image the
            // size of the display.
            GalleryDatabase.GalleryItem item = Assert.Single(App.Items);
            Assert.Equal("3-Mirror Kaleidoscope", item.ActiveSymmetry);
            using (SKBitmap image = App.Image(item))
            {
                Assert.Equal(new SKSizeI(1024, 768), image.Info.Size);
                Assert.DoesNotContain(image.Pixels, pixel => pixel.Alpha != 0);
            }
            // A tap on the tool that is already active opens its settings, where the pressure mode
            // and sensitivity sliders hold their defaults.
            driver.Tap("draw_tool");
            Assert.Equal((int)BrushPressureMode.Mixed, driver.Find<SeekBar>("brush_pressure_mode").Progress);
            Assert.Equal(80, driver.Find<SeekBar>("brush_pressure_sensitivity").Progress);
        }

        [Fact]
        public void StrokePaintsItsSymmetricCopiesAsOneHistoryStep()
        {
            Driver driver = App.FirstStart();
            // With no history yet, the undo icon is greyed (#ff888888). After one stroke it turns
            // black.
            Assert.Contains("file_undo ImageButton image=Undo filter=#ff888888", driver.DescribeScreen());

            Stroke(driver);

            SKBitmap frame = App.Frame(driver);
            Assert.True(App.PaintedNear(frame, 500, 300));
            Assert.True(App.PaintedNear(frame, 500, 468));
            // The centre line between the stroke and its copy stays bare, so the two copies are
            // separate lines rather than one band.
            Assert.False(App.PaintedNear(frame, 500, 384));
            Assert.Contains("file_undo ImageButton image=Undo filter=#ff000000", driver.DescribeScreen());
            // A single undo takes the stroke at y 300 away again.
            driver.Tap("file_undo");
            Assert.False(App.PaintedNear(App.Frame(driver), 500, 300));
        }

        [Fact]
        public void SymmetrySwitchDrawsOneCopyAndGridSwitchHidesTheGrid()
        {
            Driver driver = App.FirstStart();
            driver.Tap("symmetry_tool");
            // With the grid off the frame is fully white, which shows that the non-white pixels of
            // a blank drawing come from the grid alone.
            driver.Switch("symmetry_display_grid_state", false);
            Assert.DoesNotContain(App.Frame(driver).Pixels, pixel => pixel != SKColors.White);
            driver.Switch("symmetry_display_grid_state", true);
            Assert.Contains(App.Frame(driver).Pixels, pixel => pixel != SKColors.White);

            // With symmetry off, the grid switch is disabled and no grid is drawn, even though
            // that switch was left on. A stroke then gets no mirrored copy at y 468.
            driver.Switch("symmetry_state", false);

            Assert.Contains("symmetry_tool ImageButton image=NoSymmetry128", driver.DescribeScreen());
            Assert.False(driver.Find("symmetry_display_grid_state").Enabled);
            Assert.DoesNotContain(App.Frame(driver).Pixels, pixel => pixel != SKColors.White);
            Stroke(driver);
            SKBitmap frame = App.Frame(driver);
            Assert.True(App.PaintedNear(frame, 500, 300));
            Assert.False(App.PaintedNear(frame, 500, 468));
        }

        [Fact]
        public void TypeListShowsTheTenSymmetriesByCategoryAndTapMakesOneActive()
        {
            Driver driver = App.FirstStart();
            driver.Tap("symmetry_tool");
            driver.Tap("Type");

            LinearLayout types = driver.Find<LinearLayout>("symmetry_types");
            // The list holds eleven children, and the fourth is the TILING heading.
            Assert.Equal(11, types.ChildCount);
            Assert.Equal("TILING", ((TextView)types.GetChildAt(3)).Text);
            // In a symmetry row, the second child holds the title and the fourth holds a mark. The
            // mark is a check mark for the active 3-Mirror Kaleidoscope and two spaces for the
            // others.
            Assert.Equal(" \u2713", driver.Find<TextView>("symmetry_types/4/3").Text);
            Assert.Equal("3-Mirror Kaleidoscope", driver.Find<TextView>("symmetry_types/4/1").Text);
            Assert.Equal("  ", driver.Find<TextView>("symmetry_types/10/3").Text);

            // Tapping a row by its title makes that symmetry active. The reopened symmetry menu
            // then shows the name followed by a right angle bracket.
            driver.Tap("Tiles");
            driver.Tap("symmetry_tool");
            Assert.Equal("Tiles \u3009", driver.Find<TextView>("symmetry_type_state").Text);
        }

        [Fact]
        public void AdjustingTheGridMovesAPinAndSetsTheFoldCount()
        {
            Driver driver = App.FirstStart();
            driver.Tap("symmetry_tool");
            driver.Tap("Type");
            driver.Tap("Rotation");
            driver.Tap("symmetry_tool");
            driver.Tap("Adjust grid");

            // Adjusting the grid hides the tool buttons and shows a message and the fold-count
            // slider, which starts at 80 of 280.
            string screen = driver.DescribeScreen();
            Assert.Contains("tool_buttons LinearLayout hidden", screen);
            Assert.Contains("adjust_message TextView text=\"Drag a pin to move the grid\"", screen);
            Assert.Contains("adjust_nfold SeekBar progress=80/280", screen);
            // Seeking the slider to 35 makes its label read 5, and the saved item keeps that fold
            // count.
            driver.Seek("adjust_nfold", 35);
            Assert.Equal("5", driver.Find<TextView>("adjust_nfold_value").Text);
            // The pins stand on the control points (512, 384) and (658.5, 383.5); a pin is
            // grabbed just above its point. The second may not come within 50 of the first.
            driver.Drag(512, 374, 412, 374);
            // The second pin is grabbed 10 above its point at 383.5 and dropped at 440. That is
            // only 28 from the first pin, now at 412, so the pin stays put and ControlPoint1X is
            // still 658.5 after saving.
            driver.Down(0, 658, 373);
            driver.Move(0, 440, 373);
            driver.Up(0, 440, 373);
            // Accepting ends the adjustment and brings the tool buttons back. Save as new then
            // stores the grid in the item's columns.
            driver.Tap("grid_accept");
            driver.Tap("file_button");
            driver.Tap("Save as new");

            // The item just stored comes first in the sorted list, as in the other tests.
            GalleryDatabase.GalleryItem item = App.Items[0];
            Assert.Equal(5, item.NFoldRotation);
            Assert.Equal(412, item.ControlPoint0X);
            Assert.Equal(658.5f, item.ControlPoint1X);
            Assert.DoesNotContain("tool_buttons LinearLayout hidden", driver.DescribeScreen());
        }

        [Fact]
        public void EraserRemovesPaint()
        {
            Driver driver = App.FirstStart();
            Stroke(driver);

            // The eraser uses the same 16-wide preset. Dragged from 440 to 560, it covers the
            // stroke's 450 to 550 plus half its width, 8, on each side.
            driver.Tap("erase_tool");
            driver.Tap("brush_size_buttons/3");
            driver.Drag(440, 300, 560, 300);

            Assert.False(App.PaintedNear(App.Frame(driver), 500, 300));
            // Like the draw tool, the chosen eraser gets the highlighted icon.
            Assert.Contains("erase_tool ImageButton image=Erase filter=#ffffffff background=#ff000000", driver.DescribeScreen());
        }

        [Fact]
        public void FillFloodsTheClosedAreaAndItsSymmetricSeeds()
        {
            Driver driver = App.FirstStart();
            // A press dragged off the drawing before its release fills nothing, nor its seeds.
            driver.Tap("fill_tool");
            // The drag ends at x -50, off the drawing. Releasing there fills nothing, neither at
            // the press point (500, 250) nor at its mirrored seeds.
            driver.Drag(500, 250, -50, 250);
            Assert.False(App.PaintedNear(App.Frame(driver), 500, 250));
            driver.Tap("draw_tool");
            driver.Tap("symmetry_tool");
            driver.Tap("Type");
            // With Mirror symmetry, both the square's 16-wide walls, drawn between (400, 200) and
            // (600, 300), and the fill get a copy mirrored across y 384.
            driver.Tap("Mirror");
            driver.Tap("brush_size_buttons/3");
            driver.Drag(400, 200, 600, 200);
            driver.Drag(600, 200, 600, 300);
            driver.Drag(600, 300, 400, 300);
            driver.Drag(400, 300, 400, 200);

            driver.Tap("fill_tool");
            // This seed lies inside the square, and its mirror seed at y 384 * 2 - 250 = 518 lies
            // inside the mirrored square. The gap at y 384 and the outside at (100, 100) stay
            // unfilled.
            driver.Tap(500, 250);

            SKBitmap frame = App.Frame(driver);
            Assert.True(App.PaintedNear(frame, 500, 250));
            Assert.True(App.PaintedNear(frame, 500, 518));
            Assert.False(App.PaintedNear(frame, 500, 384));
            Assert.False(App.PaintedNear(frame, 100, 100));
        }

        [Fact]
        public void UndoAndRedoStepThroughHistoryAndGreyTheirIcons()
        {
            Driver driver = App.FirstStart();
            Stroke(driver);

            // After the undo, the history is back at its start, so undo greys again and redo turns
            // black. One redo brings the stroke back and greys redo.
            driver.Tap("file_undo");
            Assert.False(App.PaintedNear(App.Frame(driver), 500, 300));
            string screen = driver.DescribeScreen();
            Assert.Contains("file_undo ImageButton image=Undo filter=#ff888888", screen);
            Assert.Contains("file_redo ImageButton image=Redo filter=#ff000000", screen);

            driver.Tap("file_redo");
            Assert.True(App.PaintedNear(App.Frame(driver), 500, 300));
            Assert.Contains("file_redo ImageButton image=Redo filter=#ff888888", driver.DescribeScreen());
        }

        [Fact]
        public void ClearFromToolbarAndFileMenuIsOneUndoableStep()
        {
            Driver driver = App.FirstStart();
            Stroke(driver);

            // The clear button and File > Clear each clear the drawing in a single step that one
            // undo reverses.
            driver.Tap("clear_button");
            Assert.False(App.PaintedNear(App.Frame(driver), 500, 300));
            driver.Tap("file_undo");
            Assert.True(App.PaintedNear(App.Frame(driver), 500, 300));
            driver.Tap("file_button");
            driver.Tap("Clear");
            Assert.False(App.PaintedNear(App.Frame(driver), 500, 300));
            driver.Tap("file_undo");
            Assert.True(App.PaintedNear(App.Frame(driver), 500, 300));
        }

        [Fact]
        public void PresetsSetTheBrushAndHighlightTheirButton()
        {
            Driver driver = App.FirstStart();
            // Each preset highlights the button tapped. The formerly chosen 3x3 size button loses
            // its white filter.
            driver.Tap("brush_size_buttons/3");
            driver.Tap("brush_opacity_buttons/0");
            driver.Tap("brush_softness_buttons/2");

            string screen = driver.DescribeScreen();
            Assert.Contains("brush_size_buttons/3 ImageButton image=16x16 filter=#ffffffff background=#ff000000", screen);
            Assert.Contains("brush_size_buttons/1 ImageButton image=3x3 filter=#ff000000", screen);
            Assert.Contains("brush_opacity_buttons/0 ImageButton image=Opacity1 filter=#ffffffff", screen);
            Assert.Contains("brush_softness_buttons/2 ImageButton image=Softness3 filter=#ffffffff", screen);
            driver.Tap("brush_softness_buttons/0");
            driver.Drag(450, 300, 550, 300);
            SKBitmap frame = App.Frame(driver);
            // Opacity 48 of 255 over white, on a line 16 wide: a light grey, also 6 off its middle.
            Assert.InRange(frame.GetPixel(500, 300).Red, 205, 240);
            Assert.InRange(frame.GetPixel(500, 306).Red, 205, 240);
        }

        [Fact]
        public void BrushSettingsPreviewAndChangeTheBrush()
        {
            Driver driver = App.FirstStart();
            driver.Tap("draw_tool");
            // Brush settings show a preview, so the frame holds pixels other than the light greys
            // (240, 240, 240) and LightGray.
            Assert.Contains(App.Frame(driver).Pixels, pixel => pixel != new SKColor(240, 240, 240) && pixel != SKColors.LightGray);

            driver.Seek("brush_size", 40);
            // Back closes the settings before the stroke is drawn.
            driver.Back();
            driver.Tap("symmetry_tool");
            driver.Switch("symmetry_state", false);
            driver.Drag(450, 300, 550, 300);
            // Paint at y 315, 15 below the stroke line, shows the larger size took effect; the 3x3
            // default would not reach there.
            Assert.True(App.PaintedNear(App.Frame(driver), 500, 315));

            // A second tap on the now active eraser opens its settings, whose preview shows the
            // grey (80, 80, 80).
            driver.Tap("erase_tool");
            driver.Tap("erase_tool");
            Assert.Contains(App.Frame(driver).Pixels, pixel => pixel == new SKColor(80, 80, 80));
            driver.Back();
            // Fill settings open the same way. The fill opacity slider starts at 100 and is set to
            // 50 before filling the empty area around (100, 100); the red channel there then lands
            // between 150 and 175.
            driver.Tap("fill_tool");
            driver.Tap("fill_tool");
            Assert.Equal(100, driver.Find<SeekBar>("fill_opacity_slider").Progress);
            driver.Seek("fill_opacity_slider", 50);
            driver.Back();
            driver.Tap(100, 100);
            Assert.InRange(App.Frame(driver).GetPixel(100, 100).Red, 150, 175);
        }

        [Fact]
        public void PaletteSetsTheColourMixesAndShowsItsHelp()
        {
            Driver driver = App.FirstStart();
            // Tapping the colour swatch opens the palette popup. Tapping a base cell picks that
            // colour and closes the popup.
            driver.Tap("draw_tool_fg");
            Assert.Contains("popup PalettePopup", driver.Windows);

            // The red base cell, third in the first row.
            driver.Tap(248, 40);
            Assert.DoesNotContain("popup PalettePopup", driver.Windows);
            Assert.Equal(SKColor.Parse("d12923"), App.Swatch(driver));

            // Dragging red onto the first mix cell (black) starts a mix there; dragging across
            // that cell moves it toward red.
            driver.Tap("draw_tool_fg");
            // Red is dragged from its base cell at (248, 40) onto the first mix cell at (56, 266).
            driver.Drag(248, 40, 56, 266);
            driver.Drag(30, 266, 90, 266);
            driver.Tap(56, 266);
            SKColor mixed = App.Swatch(driver);
            // The mix of black and red has more red than green, but less red than pure red, whose
            // red channel is 0xd1 (209).
            Assert.True(mixed.Red > mixed.Green && mixed.Red < 0xd1, mixed.ToString());

            driver.Tap("draw_tool_fg");
            // Tapping (286, 217) opens the palette help, and its palette link leads back to the
            // palette popup.
            driver.Tap(286, 217);
            Assert.Contains("popup PaletteHelp", driver.Windows);
            driver.Tap("palette_help_palette_link");
            Assert.Contains("popup PalettePopup", driver.Windows);
        }

        [Fact]
        public void ColourEditorEditsTheHeldCellAndTheBrush()
        {
            Driver driver = App.FirstStart();
            driver.Tap("draw_tool_fg");
            // A quick tap on a mix cell, then a press on the red base cell within the second,
            // opens no editor.
            driver.Quickly(() =>
            {
                driver.Down(0, 56, 266);
                driver.Up(0, 56, 266);
                driver.Tap("draw_tool_fg");
                driver.Down(0, 248, 40);
            });
            Assert.DoesNotContain("popup ColorRGBPopup", driver.Windows);
            // The press left down inside the quick sequence is released here, before the editor is
            // opened the normal way.
            driver.Up(0, 248, 40);

            driver.Tap("draw_tool_fg");
            // Held for a second: the first mix cell, black.
            driver.Down(0, 56, 266);
            driver.Up(0, 56, 266);
            // A press held on a mix cell opens the ColorRGBPopup editor for that cell.
            Assert.Contains("popup ColorRGBPopup", driver.Windows);

            // Setting red to 200 (hex c8) and stepping green up once from 0 give the text #c80100.
            driver.Seek("hex_input_layout_red", 200);
            driver.Tap("hex_input_layout_increment_green");
            Assert.Equal("#c80100", driver.Find<TextView>("hex_input_layout_text").Text);
            // Tapping the label closes the editor, and both the brush and the held cell take the
            // edited colour (200, 1, 0).
            driver.Tap("hex_input_layout_label");

            Assert.DoesNotContain("popup ColorRGBPopup", driver.Windows);
            Assert.Equal(new SKColor(200, 1, 0), App.Swatch(driver));
            driver.Tap("draw_tool_fg");
            Assert.Equal(new SKColor(200, 1, 0), App.Frame(driver).GetPixel(56, 266));
        }

        [Fact]
        public void PickingTakesTheColourUnderTheFingerForCellAndBrush()
        {
            Driver driver = App.FirstStart();
            // The brush is set to the base red, and a 16-wide red stroke is drawn, mirrored by the
            // kaleidoscope.
            driver.Tap("draw_tool_fg");
            driver.Tap(248, 40);
            driver.Tap("brush_size_buttons/3");
            Stroke(driver);
            driver.Tap("draw_tool_fg");
            // A held press opens the editor for the mix cell at (56, 330). Its adjust button then
            // starts picking from the drawing.
            driver.Down(0, 56, 330);
            driver.Up(0, 56, 330);
            driver.Tap("hex_input_layout_adjust");
            Assert.Contains("adjust_message TextView text=\"Move over the drawing to pick a colour\"", driver.DescribeScreen());

            // The pick follows the finger from (100, 100) to the stroke at (500, 300). Accepting
            // returns to the palette with that colour in the cell and the brush.
            driver.Drag(100, 100, 500, 300);
            driver.Tap("grid_accept");

            Assert.Contains("popup PalettePopup", driver.Windows);
            // The stroke's red, picked where the stroke is not quite opaque.
            SKColor cell = App.Frame(driver).GetPixel(56, 330);
            Assert.True(cell.Red > 190 && cell.Green < 70, cell.ToString());
            SKColor swatch = App.Swatch(driver);
            Assert.True(swatch.Red > 190 && swatch.Green < 60, swatch.ToString());

            // Zoomed in, picking starts where the drawing's centre shows, here on a red stroke.
            driver.Tap(56, 330);
            driver.Drag(500, 384, 524, 384);
            // Two fingers start 100 apart, and the second moves until they are 200 apart. This
            // zooms in before the next pick.
            driver.Down(0, 100, 100);
            driver.Down(1, 200, 100);
            driver.Move(1, 300, 100);
            driver.Up(1, 300, 100);
            driver.Up(0, 100, 100);
            driver.Tap("draw_tool_fg");
            driver.Down(0, 56, 266);
            driver.Up(0, 56, 266);
            // Accepting right after picking starts, without moving, takes the colour at the
            // drawing's centre into the first mix cell at (56, 266).
            driver.Tap("hex_input_layout_adjust");
            driver.Tap("grid_accept");
            cell = App.Frame(driver).GetPixel(56, 266);
            Assert.True(cell.Red > 190 && cell.Green < 70, cell.ToString());
        }

        [Fact]
        public void TwoFingersZoomAndTheDrawingKeepsCoveringTheWindow()
        {
            Driver driver = App.FirstStart();
            driver.Tap("symmetry_tool");
            // Symmetry is off, so the short stroke from 400 to 420 at y 300 gets no copy.
            driver.Switch("symmetry_state", false);
            driver.Tap("brush_size_buttons/3");
            driver.Drag(400, 300, 420, 300);

            // Fingers 100 apart around (512, 384) move to 200 apart around (562, 384): twice the
            // scale about that point, so drawing (x, y) shows at (2x - 562, 2y - 384).
            driver.Down(0, 462, 384);
            driver.Down(1, 562, 384);
            driver.Move(1, 662, 384);
            driver.Up(1, 662, 384);
            driver.Up(0, 462, 384);

            SKBitmap frame = App.Frame(driver);
            // The stroke's middle (410, 300) maps to (2 * 410 - 562, 2 * 300 - 384) = (258, 216),
            // and its old screen spot is now bare.
            Assert.True(App.PaintedNear(frame, 258, 216));
            Assert.False(App.PaintedNear(frame, 410, 300));
            // Both corners still read white after zooming, as the drawing keeps covering the
            // window.
            Assert.Equal(SKColors.White, frame.GetPixel(0, 0));
            Assert.Equal(SKColors.White, frame.GetPixel(1023, 767));
        }

        [Fact]
        public void NewSavesTheChangedDrawingThenStoresABlankOne()
        {
            Driver driver = App.FirstStart();
            Stroke(driver);

            // New after a change first saves the changed drawing and shows a toast, then stores
            // and opens a blank one. The list then has the new blank one first, 1024 wide, and the
            // stroked one second.
            driver.Tap("file_button");
            driver.Tap("New");

            Assert.Contains("Drawing saved", driver.Toasts);
            GalleryDatabase.GalleryItem[] items = App.Items;
            Assert.Equal(2, items.Length);
            Assert.True(App.PaintedNear(App.Image(items[1]), 500, 300));
            Assert.False(App.PaintedNear(App.Image(items[0]), 500, 300));
            Assert.Equal(1024, App.Image(items[0]).Width);
            Assert.False(App.PaintedNear(App.Frame(driver), 500, 300));
        }

        [Fact]
        public void NewWithSizeRefusesBadSizesAndMakesAGoodOne()
        {
            Driver driver = App.FirstStart();
            driver.Tap("file_button");
            driver.Tap("New with size...");
            // The dialog offers the display size as its default.
            Assert.Equal("1024", driver.Find<EditText>("FileNewX").Text);
            Assert.Equal("768", driver.Find<EditText>("FileNewY").Text);

            // 4097 is above the 4096 limit, so only the width field shows an error. Confirming
            // toasts the allowed range and stores nothing.
            driver.Type("FileNewX", "4097");
            Assert.NotNull(driver.Find<EditText>("FileNewX").Error);
            Assert.Null(driver.Find<EditText>("FileNewY").Error);
            driver.PressDialogButton(true);
            Assert.Contains("Width and height must be between 16 and 4096", driver.Toasts);
            Assert.Single(App.Items);

            driver.Tap("file_button");
            driver.Tap("New with size...");
            // 320 x 16 lies inside the range, with 16 at its lower bound, and makes a new item of
            // exactly that size.
            driver.Type("FileNewX", "320");
            driver.Type("FileNewY", "16");
            driver.PressDialogButton(true);
            Assert.Equal(new SKSizeI(320, 16), App.Image(App.Items[0]).Info.Size);
            Assert.Equal(2, App.Items.Length);
        }

        [Fact]
        public void OpenAsksPermissionThenLoadsAPictureOrRefusesANonImage()
        {
            Driver driver = App.FirstStart();
            // A blue 64 x 48 PNG and a text file are written to the data folder for the file
            // chooser.
            string picture = Path.Combine(App.DataFolder, "picture.png");
            using (SKBitmap bitmap = new SKBitmap(64, 48))
            {
                bitmap.Erase(SKColors.Blue);
                File.WriteAllBytes(picture, SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100).ToArray());
            }
            string notes = Path.Combine(App.DataFolder, "notes.txt");
            File.WriteAllText(notes, "no image");

            // The first Open only asks for permission, so no chooser window opens; the later Opens
            // show one.
            driver.Tap("file_button");
            driver.Tap("Open");
            Assert.DoesNotContain(driver.Windows, window => window.StartsWith("chooser"));
            driver.Tap("file_button");
            driver.Tap("Open");
            // The text file is refused with a toast and stores no item. The PNG is then stored as
            // a new item with its blue pixels.
            driver.Pick(notes);
            Assert.Contains("The file could not be opened as an image", driver.Toasts);
            Assert.Single(App.Items);
            driver.Tap("file_button");
            driver.Tap("Open");
            driver.Pick(picture);

            Assert.Contains("Image opened", driver.Toasts);
            Assert.Equal(2, App.Items.Length);
            Assert.Equal(SKColors.Blue, App.Image(App.Items[0]).GetPixel(10, 10));
        }

        [Fact]
        public void SaveUpdatesTheOpenItemOrSaysNoSaveNeededAndSaveAsNewAddsOne()
        {
            Driver driver = App.FirstStart();
            driver.Tap("file_button");
            // Save with nothing changed only shows a toast.
            driver.Tap("Save");
            Assert.Contains("No changes to save", driver.Toasts);

            Stroke(driver);
            driver.Tap("file_button");
            // Save after a change writes over the one open item rather than adding one; Save as
            // new then adds a second item.
            driver.Tap("Save");
            Assert.Contains("Drawing saved", driver.Toasts);
            Assert.True(App.PaintedNear(App.Image(Assert.Single(App.Items)), 500, 300));

            driver.Tap("file_button");
            driver.Tap("Save as new");
            Assert.Contains("Drawing saved as new", driver.Toasts);
            Assert.Equal(2, App.Items.Length);
        }

        [Fact]
        public void ExportAsksPermissionFirstThenWritesAJpegOverWhite()
        {
            Driver driver = App.FirstStart();
            string pictures = Path.Combine(App.DataFolder, "external", "Pictures");
            // Pictures is counted before exporting, so files left by earlier tests in the shared
            // data folder are not mistaken for new ones.
            int before = Directory.Exists(pictures) ? Directory.GetFiles(pictures).Length : 0;
            Stroke(driver);

            // The first Export only asks for permission and writes no file.
            driver.Tap("file_button");
            driver.Tap("Export");
            Assert.Equal(before, Directory.Exists(pictures) ? Directory.GetFiles(pictures).Length : 0);
            driver.Tap("file_button");
            driver.Tap("Export");

            Assert.Contains("Image exported to Pictures", driver.Toasts);
            // The most recently written JPEG is the one just exported.
            string file = Directory.GetFiles(pictures, "*.jpg").OrderBy(File.GetLastWriteTimeUtc).Last();
            using (SKBitmap image = SKBitmap.Decode(file))
            {
                Assert.Equal(new SKSizeI(1024, 768), image.Info.Size);
                // JPEG has no alpha, so the drawing's transparent centre comes out near white; the
                // threshold of 240 allows for compression. The stroke stays painted.
                Assert.True(image.GetPixel(512, 384).Red > 240);
                Assert.True(App.PaintedNear(image, 500, 300));
            }
        }

        [Fact]
        public void GalleryLoadsAChosenItemAndBackAfterDeletingTheOpenOneStoresTheCanvas()
        {
            Driver driver = App.FirstStart();
            // New saves the stroked drawing and opens a blank one. Choosing Tiles and clearing
            // then changes that blank drawing.
            Stroke(driver);
            driver.Tap("file_button");
            driver.Tap("New");
            driver.Tap("symmetry_tool");
            driver.Tap("Type");
            driver.Tap("Tiles");
            driver.Tap("clear_button");

            driver.Tap("file_button");
            driver.Tap("Gallery");
            // The gallery opens as its own activity, listing both items with thumbnails.
            Assert.Equal("activity GalleryActivity", driver.Windows[0]);
            Assert.Equal(2, driver.Find<LinearLayout>("gallery_items").ChildCount);
            Assert.NotNull(driver.Find<ImageView>("gallery_items/1/0").Drawable);
            // Tapping the second row loads the stroked drawing, returns to the main activity and
            // restores that drawing's 3-Mirror Kaleidoscope symmetry.
            driver.Tap("gallery_items/1");

            Assert.Equal("activity MainActivity", driver.Windows[0]);
            Assert.True(App.PaintedNear(App.Frame(driver), 500, 300));
            driver.Tap("symmetry_tool");
            Assert.Equal("3-Mirror Kaleidoscope \u3009", driver.Find<TextView>("symmetry_type_state").Text);

            driver.Tap("file_button");
            driver.Tap("Gallery");
            // The third child of that row deletes the item that is now open. Going back to the
            // main activity stores the canvas still shown as a new item, so there are two items
            // again, with the stroked one first.
            driver.Tap("gallery_items/1/2");
            Assert.Equal(1, driver.Find<LinearLayout>("gallery_items").ChildCount);
            driver.Back();
            Assert.Equal(2, App.Items.Length);
            Assert.True(App.PaintedNear(App.Image(App.Items[0]), 500, 300));
        }

        [Fact]
        public void AutoSaveAfterTenStepsAndTheNextStartRestoresDrawingAndSettings()
        {
            Driver driver = App.FirstStart();
            // A toast check comes before each of the eleven strokes. Ten strokes therefore pass
            // without a save, and the eleventh brings one autosave.
            for (int i = 0; i < 11; i++)
            {
                Assert.Empty(driver.Toasts);
                driver.Drag(100, 100 + 10 * i, 150, 100 + 10 * i);
            }
            Assert.Equal(new[] { "Drawing saved" }, driver.Toasts);

            // Brush size, the grid switch and a new stroke change after the autosave. After Pause,
            // a new start on the same data folder shows all of them, still in a single item.
            driver.Tap("brush_size_buttons/3");
            driver.Tap("symmetry_tool");
            driver.Switch("symmetry_display_grid_state", false);
            Stroke(driver);
            driver.Pause();
            driver = App.Start();

            Assert.Single(App.Items);
            Assert.True(App.PaintedNear(App.Frame(driver), 500, 300));
            Assert.Contains("brush_size_buttons/3 ImageButton image=16x16 filter=#ffffffff", driver.DescribeScreen());
            driver.Tap("symmetry_tool");
            Assert.False(driver.Find<Switch>("symmetry_display_grid_state").Checked);
        }

        [Fact]
        public void AFileOperationStartedWhileAnotherRunsIsRefused()
        {
            Driver driver = App.FirstStart();
            Stroke(driver);

            // Save as new comes while Save is still running and is refused with a toast first. The
            // save then finishes with its own toast, and no item is added.
            driver.Quickly(() =>
            {
                driver.Tap("file_button");
                driver.Tap("Save");
                driver.Tap("file_button");
                driver.Tap("Save as new");
            });

            Assert.Equal(new[] { "Please wait until the file operation is complete", "Drawing saved" }, driver.Toasts);
            Assert.Single(App.Items);
        }

        [Fact]
        public void AboutShowsTheManifestVersion()
        {
            Driver driver = App.FirstStart();

            driver.Tap("about_button");

            // The version shown is the one declared in the app's manifest.
            Assert.Equal("v. 1.0", driver.Find<TextView>("version_text").Text);
        }
    }
}

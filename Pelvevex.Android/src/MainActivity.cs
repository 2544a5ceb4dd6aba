/*
 * Runs the Android drawing screen. It builds the drawing surface, toolbar and brush selectors,
 * sends toolbar taps to popups that edit brushes, colors and symmetry, and copies view-model and
 * history changes back onto those views. Drawings are stored in a gallery database: on start the
 * last opened item and the saved view-model settings are restored, and on pause the settings are
 * stored and a changed drawing is saved. The File methods share one busy flag, set by
 * StartFileOperation and cleared by EndFileOperation, so file work cannot overlap. Property-change
 * events also drive automatic saves, and results from the gallery and image-picker activities come
 * back through OnActivityResult.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Views;
using Android.Widget;

using Pelvevex;

using SkiaSharp;

using SkiaSharp.Views.Android;

namespace Pelvevex.Android
    {
    /// <summary>
    /// MainLauncher makes this the activity started from the launcher icon, so the whole editor is
    /// set up in OnCreate below.
    /// </summary>
    [Activity(Label = "Pelvevex", MainLauncher = true, Icon = "@drawable/Icon", Theme = "@style/Theme.Pelvevex.AppCompat")]
    public class MainActivity : AppCompatActivity
        {
        /// <summary>
        /// Cast to int and passed as request codes to StartActivityForResult, then cast back in
        /// OnActivityResult to decide which result arrived; by enum defaults FileOpen is 0 and
        /// Gallery is 1.
        /// </summary>
        enum ActivityRequestCode
            {
            /// <summary>
            /// Result of the system image chooser started from the File popup; its Data is a
            /// content Uri read by FileLoadFromUri.
            /// </summary>
            FileOpen,
            /// <summary>
            /// Result of GalleryActivity; the chosen item id comes back in the "SelectedID" extra.
            /// </summary>
            Gallery
            }
        /// <summary>
        /// Created in the constructor, before any view exists; every brush, drawing and mode change
        /// in this class is written to it and read back from it.
        /// </summary>
        ViewModel viewModel;

        /// <summary>
        /// Assigned in OnCreate from GalleryDatabase.Instance; an OpenedItemId below zero means the
        /// current drawing has no gallery entry yet.
        /// </summary>
        GalleryDatabase gallery;

        /// <summary>
        /// Starts in portrait layout; OnCreate may swap in a landscape instance before the gallery
        /// load and before the palette popup attaches its handlers, so those all see the final
        /// instance.
        /// </summary>
        Palette palette { get; set; } = new Palette(Palette.PaletteLayout.Portrait);

        /// <summary>
        /// Built once at the end of OnCreate and reused by the color button, both "Palette" back
        /// links and the color-pick commit.
        /// </summary>
        PalettePopupWindow paletteControl = null;
        /// <summary>
        /// Set when a palette element is long-pressed; the RGB popup and the color-pick commit in
        /// GridButton_OnClick both write into it, so ElementHeld must have run first.
        /// </summary>
        Palette.IElement currentPaletteElement;

        /// <summary>
        /// Root of Main.axml; receives the surface, toolbar and progress bar, and its size is the
        /// default size of new drawings.
        /// </summary>
        RelativeLayout topLayout;
        /// <summary>
        /// Hidden with Gone between file operations, so it takes no room while idle.
        /// </summary>
        View progressBar;

        /// <summary>
        /// Set only by StartFileOperation and cleared only by EndFileOperation;
        /// ViewModel_OnPropertyChanged also reads it so that automatic saves do not start during a
        /// file operation.
        /// </summary>
        bool fileOperationInProgress;

        /// <summary>
        /// Both the view model and its History report changes to one handler, which tells them
        /// apart only by property name, so "Position", "IsUndoEnabled" and "IsRedoEnabled" come
        /// from History.
        /// </summary>
        public MainActivity()
            {
            // Sends view-model log messages to the Android log under the "Pelvevex" tag at verbose
            // level.
            viewModel = new ViewModel { LogCallback = (string message) => Log.Verbose("Pelvevex", message) };
            viewModel.PropertyChanged += ViewModel_OnPropertyChanged;
            viewModel.History.PropertyChanged += ViewModel_OnPropertyChanged;
            }
        /// <summary>
        /// Number of unsaved history steps allowed before an automatic save; the n-fold slider also
        /// uses it as its step size, with 10 slider units per rotation count.
        /// </summary>
        const int AutoSaveHistoryCount = 10;
        /// <summary>
        /// Inclusive lower bound for the dimensions typed into the new-drawing dialog.
        /// </summary>
        const int MinImageSize = 16;
        /// <summary>
        /// Inclusive upper bound for those dimensions, checked by ParsedCropDimensionOrMinusOne.
        /// </summary>
        const int MaxImageSize = 4096;

        /// <summary>
        /// Multiplies by the display density: with density 2, 10 becomes 20 raw pixels. Callers
        /// cast the result to int, which drops the fraction, so 5 at density 1.5 gives 7.
        /// </summary>
        private float PixelsToDP(float pxDim)
            {
            return pxDim * Resources.DisplayMetrics.Density;
            }

        protected override void OnCreate(Bundle bundle)
            {
            // A window feature has to be requested before content is set, so this runs before
            // base.OnCreate and SetContentView.
            Window.RequestFeature(WindowFeatures.NoTitle);

            base.OnCreate(bundle);

            // Palette and view model both scale view pixels to raw pixels by the same density.
            palette.RawPixelsPerViewPixel = Resources.DisplayMetrics.Density;
            viewModel.RawPixelsPerViewPixel = Resources.DisplayMetrics.Density;

            // Palette on Android does not fit on small screens
            bool isSmallScreen = palette.SizePixels.Height > Resources.DisplayMetrics.HeightPixels;

            // The portrait palette counts as too big when its pixel height exceeds the screen
            // height.
            if(isSmallScreen)
                {
                // Use horizontal version
                palette = new Palette(Palette.PaletteLayout.Landscape);
                // Only the replacement palette is given a log callback here.
                palette.LogCallback = (string message) => Log.Verbose("Pelvevex", message);
                // Read before this palette's scale is assigned, so the size is whatever the new
                // instance reports by default.
                SKSize paletteSize = palette.SizePixels;
                // Each ratio is at least 1, because the screen side is raised to the palette side
                // first. Example: a 720 px high, 1280 px wide screen and a 400×900 palette give
                // min(720/400, 1280/900) = min(1.8, 1.42) = 1.42.
                float scaleFactor = Math.Min(Math.Max((float)Resources.DisplayMetrics.HeightPixels, paletteSize.Height) / paletteSize.Height,
                                             Math.Max((float)Resources.DisplayMetrics.WidthPixels, paletteSize.Width) / paletteSize.Width);
                // The scale is capped at the display density, so with density 2 the example above
                // keeps 1.42, while density 1.3 would give 1.3.
                palette.RawPixelsPerViewPixel = Math.Min(scaleFactor, Resources.DisplayMetrics.Density);
                }

            // Must come before any FindViewById, which searches the inflated Main layout.
            SetContentView(Resource.Layout.Main);

            // Root container; the surface, toolbar and progress bar are added to it by code below.
            topLayout = FindViewById<RelativeLayout>(Resource.Id.top_layout);

            // Display surface
            AndroidSurfaceView surfaceView = new AndroidSurfaceView(this, viewModel);

            // The parent is passed only so the toolbar's layout parameters are read against it; it
            // is not attached until AddView further down.
            View layout = LayoutInflater.Inflate(Resource.Layout.Toolbar, topLayout, false);
            // The parameters are copied into RelativeLayout parameters so AddRule can pin the
            // toolbar to the top.
            RelativeLayout.LayoutParams layoutParams = new RelativeLayout.LayoutParams(layout.LayoutParameters);

            layoutParams.AddRule(LayoutRules.AlignParentTop);
            layout.LayoutParameters = layoutParams;

            // The surface is added first, so the toolbar, added next, is drawn over it by
            // RelativeLayout's child order.
            topLayout.AddView(surfaceView);
            topLayout.AddView(layout);

            // Inflated unattached and positioned below the view with id "drawing" by the rule that
            // follows.
            progressBar = LayoutInflater.Inflate(Resource.Layout.ProgressBar, topLayout, false);

            RelativeLayout.LayoutParams progressParams = new RelativeLayout.LayoutParams(progressBar.LayoutParameters);
            progressParams.AddRule(LayoutRules.Below, Resource.Id.drawing);
            progressBar.LayoutParameters = progressParams;
            // Hidden until StartFileOperation shows it.
            progressBar.Visibility = ViewStates.Gone;

            topLayout.AddView(progressBar);

            // Receives one generated button per fixed brush size.
            LinearLayout brushSizes = FindViewById<LinearLayout>(Resource.Id.brush_size_buttons);

            // The mask keeps only the screen-size class bits of the configuration's ScreenLayout
            // flags.
            global::Android.Content.Res.ScreenLayout screenSize = Resources.Configuration.ScreenLayout & global::Android.Content.Res.ScreenLayout.SizeMask;
            // Large and extra-large screens get 36-unit buttons and all others 30, times density:
            // 30 at density 2 is 60 pixels.
            int fullSize = (int)PixelsToDP((screenSize == global::Android.Content.Res.ScreenLayout.SizeXlarge || screenSize == global::Android.Content.Res.ScreenLayout.SizeLarge) ? 36 : 30);

            // Creates one button per entry in FixedBrushSizes, in list order.
            for(int i = 0; i < viewModel.FixedBrushSizes.Count; i++)
                {
                ImageButton button = new ImageButton(this);
                int brushSize = (int)viewModel.FixedBrushSizes[i];
                // The circle resource is scaled to the brush size in pixels, so a size of 12 shows
                // a 12×12 dot that previews the stroke width.
                Bitmap circle = Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(Resources, Resource.Drawable.Circle), brushSize, brushSize, true);
                button.SetImageBitmap(circle);
                button.SetBackgroundColor(global::Android.Graphics.Color.Transparent);

                // The tapped button's position among the container's children becomes the size
                // index; the FixedBrushSizeIndex handler highlights by that same position, so the
                // children must keep FixedBrushSizes order.
                button.Click += (sender, args) => viewModel.FixedBrushSizeIndex = brushSizes.IndexOfChild((View)sender);
                // Each button gets the fixed width computed above and the full height of the row.
                brushSizes.AddView(button, fullSize, ViewGroup.LayoutParams.MatchParent);
                }
            brushSizes.SetGravity(GravityFlags.Center);

            // Set up NFold Rotation slider

            FindViewById<SeekBar>(Resource.Id.adjust_nfold).ProgressChanged += (object sender, SeekBar.ProgressChangedEventArgs args) =>
                {
                    // The FromUser check ignores the progress set by the AdjustNFoldRotation
                    // handler, so the handler and this listener do not update each other in a
                    // loop.
                    if(args.FromUser)
                        {
                        // Integer division turns the slider into fold counts: progress 0–9 gives
                        // 2, 10–19 gives 3, and 35 gives 3 + 2 = 5.
                        viewModel.AdjustNFoldRotation = args.Progress / AutoSaveHistoryCount + 2;
                        }
                };

            // Locks the screen to landscape, in either direction by the sensor.
            RequestedOrientation = ScreenOrientation.SensorLandscape;

            // Start-up defaults; any saved view-model settings loaded further down replace them.
            viewModel.SetToolMode(MainWindowMode.Draw);
            // Selects the second fixed brush size.
            viewModel.FixedBrushSizeIndex = 1;
            viewModel.FixedBrushOpacityIndex = 2;
            // A very soft default for the current brush.
            viewModel.CurrentBrush.Softness = 0.01f;

            // Pressure behaviour for pen and touch input.
            viewModel.PressureMode = BrushPressureMode.Mixed;
            viewModel.PressureSensitivity = 0.8f;

            // Resets the history to its first position before a drawing is loaded.
            viewModel.History.Position = 0;

            // Calls the handler by hand so the color swatch and symmetry icon match the start-up
            // state before any real change is reported.
            ViewModel_OnPropertyChanged(this, new PropertyChangedEventArgs("DrawBrushColor"));
            ViewModel_OnPropertyChanged(this, new PropertyChangedEventArgs(nameof(ViewModel.UseSymmetry)));

            // Called before any export or load that uses FileHelpers.
            FileHelpers.Init(this);

            // Load last edited drawing at startup
            gallery = GalleryDatabase.Instance;
            // Reopens the drawing that was open when the app last stored its state.
            if(gallery.OpenedItemId >= 0)
                {
                // The palette passed here is the instance kept above, which is also the one
                // CreateColorPalettePopupWindow attaches to afterwards.
                gallery.Load(gallery.OpenedItemId, viewModel, palette);
                }

            // Load the viewmodel configuration
            if(gallery.ViewModelProperties != null)
                {
                // Runs after the defaults above, so stored settings override them.
                ViewModelSerializer.Deserialize(gallery.ViewModelProperties, viewModel);
                }

            // This is used for setting the color
            paletteControl = CreateColorPalettePopupWindow(topLayout);
            }

        /// <summary>
        /// Settings are stored on every pause, and the drawing is written only when it has a
        /// gallery entry.
        /// </summary>
        protected async override void OnPause()
            {
            base.OnPause();

            // The serialized view-model settings are kept by the gallery object and read back in
            // OnCreate.
            gallery.ViewModelProperties = ViewModelSerializer.Serialize(viewModel);

            // save the current drawing if modified
            if(gallery.OpenedItemId >= 0)
                {
                // FileSave writes only when the history reports unsaved changes, and then shows
                // its "saved" toast.
                await FileSave();
                }
            }

        /// <summary>
        /// async void because the override cannot return a Task; loads and saves run after the base
        /// call.
        /// </summary>
        protected async override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
            {
            // The base class sees every result before this method handles it.
            base.OnActivityResult(requestCode, resultCode, data);

            // The request code tells which activity answered: the gallery or the image chooser.
            switch((ActivityRequestCode)requestCode)
                {
                case ActivityRequestCode.Gallery:
                    switch(resultCode)
                        { 
                        case Result.Ok:
                            {
                            // -1 is the default when the extra is missing, and the check below
                            // rejects it.
                            int newGalleryId = data.GetIntExtra("SelectedID", -1);
                            // Choosing the drawing that is already open does nothing, so no reload
                            // happens.
                            if(newGalleryId >= 0 && newGalleryId != gallery.OpenedItemId)
                                {
                                await FileLoadFromGallery(newGalleryId, true);
                                }
                            break;
                            }
                        // Cancel and any other result share this branch.
                        case Result.Canceled:
                        default:
                            {
                            // If the current drawing still has no entry, for example when the
                            // gallery was opened before anything was stored, it is saved as a new
                            // item so later saves have a row to update.
                            if(gallery.OpenedItemId < 0)
                                {
                                await FileSaveAsNew(false);
                                }
                            break;
                            }
                        }
                    break;

                // The chooser's Data is read only on Ok, since a cancelled result carries no Uri.
                case ActivityRequestCode.FileOpen:
                    if(resultCode == Result.Ok)
                        {
                        await FileLoadFromUri(data.Data, true);
                        }
                    break;
                }
            }

        /// <summary>
        /// Shows a toast and returns false when a file operation is already running; otherwise
        /// shows the progress bar and sets the flag. Every true result must be matched by
        /// EndFileOperation, or all later file actions are refused.
        /// </summary>
        bool StartFileOperation()
            {
            // Cannot interrupt file operations, and cannot run multiple file operations at once
            if(fileOperationInProgress)
                {
                Toast.MakeText(this, Resource.String.FileOperationNotCompletedMsg, ToastLength.Short).Show();
                return false;
                }
            else
                {
                progressBar.Visibility = ViewStates.Visible;
                fileOperationInProgress = true;
                return true;
                }
            }

        /// <summary>
        /// Hides the progress bar and clears the busy flag; callers run it before their own result
        /// toasts.
        /// </summary>
        void EndFileOperation()
            {
            progressBar.Visibility = ViewStates.Gone;
            fileOperationInProgress = false;
            }

        /// <summary>
        /// Saves pending changes, then starts a blank drawing the size of the root layout and
        /// stores it as a new gallery item.
        /// </summary>
        async Task FileNew()
            {
            if(StartFileOperation())
                {
                // Only a drawing with unsaved history is written before it is replaced.
                if(viewModel.History.NeedsSave)
                    {
                    // Save current drawing before creating new one
                    await Task.Run(() => gallery.Save(viewModel, palette));
                    // Marks the current history position as saved, so NeedsSave is false until the
                    // next change.
                    viewModel.History.OnSavedToFile();
                    Toast.MakeText(this, Resource.String.FileSavedAcknowledge, ToastLength.Short).Show();
                    }

                // Create new drawing
                viewModel.SetDrawing(new Drawing(topLayout.Width, topLayout.Height));
                // Gives the new drawing its own entry. If setting the drawing raises a "Drawing"
                // change, the busy flag keeps the handler from adding a second entry.
                await Task.Run(() => gallery.SaveAsNew(viewModel, palette));

                EndFileOperation();
                }
            }

        /// <summary>
        /// Like FileNew, but asks for the size in a dialog, prefilled with the root layout's width
        /// and height.
        /// </summary>
        async Task FileNewXY()
            {
            if(StartFileOperation())
                {
                if(viewModel.History.NeedsSave)
                    {
                    // Save current drawing before creating new one
                    await Task.Run(() => gallery.Save(viewModel, palette));
                    viewModel.History.OnSavedToFile();
                    Toast.MakeText(this, Resource.String.FileSavedAcknowledge, ToastLength.Short).Show();
                    }

                // Inflated only to read its views; the dialog builder takes over the view.
                View content = LayoutInflater.Inflate(Resource.Layout.FileDimensionPopup, topLayout, false);

                global::Android.Support.V7.App.AlertDialog.Builder builder = new global::Android.Support.V7.App.AlertDialog.Builder(this, Resource.Style.AppCompatAlertDialogStyle);

                builder.SetTitle(Resource.String.NewDrawingDialogTitle);
                builder.SetView(content);

                EditText xText = content.FindViewById<EditText>(Resource.Id.FileNewX);
                EditText yText = content.FindViewById<EditText>(Resource.Id.FileNewY);

                // The defaults are the on-screen size of the root layout in pixels.
                xText.Text = topLayout.Width.ToString();
                yText.Text = topLayout.Height.ToString();

                // Indicate bad crops with a red exclamation mark
                xText.TextChanged += (sender, args) =>
                    {
                    // Marks the field with an error text when its value is not a whole number from
                    // 16 to 4096; valid text does not clear an error already shown.
                    if(ParsedCropDimensionOrMinusOne(args.Text.ToString()) < 0)
                        {
                        ((EditText)sender).Error = String.Format("Enter dimension between {0} and {1}", MinImageSize, MaxImageSize);
                        }
                    };
                yText.TextChanged += (sender, args) =>
                    {
                    if(ParsedCropDimensionOrMinusOne(args.Text.ToString()) < 0)
                        {
                        ((EditText)sender).Error = String.Format("Enter dimension between {0} and {1}", MinImageSize, MaxImageSize);
                        }
                    };

                // Reads both fields again when Ok is tapped instead of relying on the error marks.
                builder.SetPositiveButton(Resource.String.DialogOkayButton, async (object sender, DialogClickEventArgs args) =>
                    {
                    // x/y input validated in the OnTextChanged callback
                    int width = ParsedCropDimensionOrMinusOne(xText.Text);
                    int height = ParsedCropDimensionOrMinusOne(yText.Text);
                    
                    // ParsedCropDimensionOrMinusOne returns -1 for bad input, so this holds only
                    // when both values are within range.
                    if(width > 0 && height > 0)
                        {
                        // Replaces the drawing with a blank one of the typed size and stores it as
                        // a new gallery item.
                        viewModel.SetDrawing(new Drawing(width, height));
                        await Task.Run(() => gallery.SaveAsNew(viewModel, palette));
                        }
                    else
                        {
                        // Nothing is created when either value is out of range or not a number.
                        Toast.MakeText(this, Resource.String.FileNewDimensionError, ToastLength.Short).Show();
                        }
                    });
                // Cancel only closes the dialog; the drawing saved above stays open.
                builder.SetNegativeButton(Resource.String.DialogCancelButton, (object sender, DialogClickEventArgs args) => { });
                builder.Show();

                EndFileOperation();
                }
            }

        /// <summary>
        /// With default arguments a toast appears only after a real save; the File menu passes true
        /// for both so the user also hears when nothing needed saving.
        /// </summary>
        async Task FileSave(bool acknowledgeIfSaved = true, bool acknowledgeIfNotSaved = false)
            {
            // Checked before taking the busy flag, so an unchanged drawing never shows the busy
            // toast.
            if(viewModel.History.NeedsSave)
                {
                // If another operation is running, this save is skipped and only the busy toast
                // appears.
                if(StartFileOperation())
                    {
                    await Task.Run(() => gallery.Save(viewModel, palette));
                    // Records the saved position, which resets the automatic save counter that the
                    // "Position" handler checks.
                    viewModel.History.OnSavedToFile();

                    EndFileOperation();

                    if(acknowledgeIfSaved)
                        {
                        Toast.MakeText(this, Resource.String.FileSavedAcknowledge, ToastLength.Short).Show();
                        }
                    }
                }
            else if(acknowledgeIfNotSaved)
                {
                Toast.MakeText(this, Resource.String.FileNoSaveNeededAcknowledge, ToastLength.Short).Show();
                }
            }

        /// <summary>
        /// Always adds a new gallery entry, even if the current drawing already has one.
        /// </summary>
        async Task FileSaveAsNew(bool acknowledge)
            {
            if(StartFileOperation())
                {
                await Task.Run(() => gallery.SaveAsNew(viewModel, palette));

                EndFileOperation();

                if(acknowledge)
                    {
                    Toast.MakeText(this, Resource.String.FileSavedAsNewAcknowledge, ToastLength.Short).Show();
                    }
                }
            }

        /// <summary>
        /// Writes the drawing over its background to a JPEG file in external storage.
        /// </summary>
        async Task FileExport(bool acknowledge)
            {
            // Returns without a toast and without touching the busy flag when the storage
            // permission check fails.
            if(!PermissionUtil.CheckRequestStoragePermissions(this, true))
                {
                return;
                }

            bool exportSuccessful = false;

            if(StartFileOperation())
                {
                // FileHelpers chooses the name; only the "jpg" extension is given here.
                string fileName = FileHelpers.GetExternalStorageFileName("jpg");

                // The bitmap comes from GetDrawingWithBackground; success or failure is reported
                // by the returned flag.
                exportSuccessful = await FileHelpers.ExportBitmapToFileAsync(this, fileName, viewModel.GetDrawingWithBackground());

                EndFileOperation();

                if(acknowledge)
                    {
                    // Picks the success or failure message from the export result.
                    int msg = exportSuccessful ? Resource.String.FileExportSaved : Resource.String.FileFailedExportAckknowledge;

                    Toast.MakeText(this, msg, ToastLength.Short).Show();
                    }
                }
            }

        /// <summary>
        /// Loads a gallery item into the view model and palette; on failure it shows a long toast.
        /// </summary>
        async Task FileLoadFromGallery(int newGalleryId, bool acknowledge)
            {
            if(StartFileOperation())
                {
                // Unlike the saves, this load runs directly on the UI thread.
                bool loaded = gallery.Load(newGalleryId, viewModel, palette);

                EndFileOperation();

                if(!loaded)
                    {
                    Toast.MakeText(this, Resource.String.FileFailedLoadAcknowledge, ToastLength.Long).Show();
                    // A drawing set before the load failed has no row; like any such drawing, it
                    // is stored as a new item, so later saves have an entry to update.
                    if(gallery.OpenedItemId < 0)
                        {
                        await FileSaveAsNew(false);
                        }
                    }
                }
            }

        /// <summary>
        /// Imports an image from a content Uri as a new drawing and stores it as a new gallery
        /// item.
        /// </summary>
        async Task FileLoadFromUri(global::Android.Net.Uri uri, bool acknowledge)
            {
            // Same permission gate as FileExport, with no toast when it fails.
            if(!PermissionUtil.CheckRequestStoragePermissions(this, true))
                {
                return;
                }

            if(StartFileOperation())
                {
                // Stays false unless the image was decoded and stored.
                bool success = false;

                try
                    {
                    // Both streams are disposed when the block ends, also when an exception leaves
                    // it.
                    using(Stream stream = ContentResolver.OpenInputStream(uri))
                    using(MemoryStream memStream = new MemoryStream())
                        {
                        stream.CopyTo(memStream);
                        // CopyTo leaves the copy's position at its end, so it is rewound before
                        // decoding; without this FromStream would read nothing.
                        memStream.Seek(0, SeekOrigin.Begin);
                        Drawing drawing = Drawing.FromStream(memStream);
                        // A null drawing is treated as a failed load and shows the failure toast.
                        if(drawing != null)
                            {
                            viewModel.SetDrawing(drawing);

                            // insert into gallery
                            await Task.Run(() => gallery.SaveAsNew(viewModel, palette));

                            success = true;
                            }
                        }
                    }
                catch
                    {
                    // Any exception while opening, copying, decoding or storing ends here and is
                    // reported only by the toast.
                    success = false;
                    }
                // Runs after the try, so the busy flag is cleared even when the load threw.
                EndFileOperation();

                if(acknowledge)
                    {
                    int msg = success ? Resource.String.FileLoadSuccessAcknowledge : Resource.String.FileLoadFailureAcknowledge;

                    Toast.MakeText(this, msg, ToastLength.Short).Show();
                    }
                }
            }
        #region Bottom Bar: Click Event Handlers

        /// <summary>
        /// Export makes the method callable from Java by this name, which lets layout XML onClick
        /// attributes reach it.
        /// </summary>
        [Java.Interop.Export("FileButton_OnClick")]
        public void FileButton_OnClick(View arg)
            {
            // Opens the file menu under the tapped button, 10 units lower.
            CreateFilePopupWindow(arg).ShowAsDropDown(arg, 0, (int)PixelsToDP(10));
            }

        [Java.Interop.Export("UndoButton_OnClick")]
        public void UndoButton_OnClick(View arg)
            {
            // History changes from undo and redo come back as "Position" and undo/redo-state
            // events to the shared handler.
            viewModel.Undo();
            }

        [Java.Interop.Export("RedoButton_OnClick")]
        public void RedoButton_OnClick(View arg)
            {
            viewModel.Redo();
            }

        [Java.Interop.Export("ToolButton_OnClick")]
        public void ToolButton_OnClick(View arg)
            {
            // Tapping the active tool opens its settings; tapping any other tool switches to it.
            // Mode changes come back through the WindowMode handler, which updates the buttons.
            switch(arg.Id)
                {
                case Resource.Id.draw_tool:

                    if(viewModel.WindowMode == MainWindowMode.Draw)
                        {
                        // Open Settings
                        CreateDrawSettingsPopupWindow(topLayout).ShowAsDropDown(arg, 0, (int)PixelsToDP(10));
                        }
                    else
                        {
                        // Set Mode
                        viewModel.SetToolMode(MainWindowMode.Draw);
                        }
                    break;

                case Resource.Id.fill_tool:

                    if(viewModel.WindowMode == MainWindowMode.Fill)
                        {
                        // Open Settings
                        CreateFillSettingsPopupWindow(topLayout).ShowAsDropDown(arg, 0, (int)PixelsToDP(10));
                        }
                    else
                        {
                        // Set Mode
                        viewModel.SetToolMode(MainWindowMode.Fill);
                        }
                    break;

                case Resource.Id.erase_tool:

                    if(viewModel.WindowMode == MainWindowMode.Erase)
                        {
                        // Open Settings
                        CreateEraseSettingsPopupWindow(topLayout).ShowAsDropDown(arg, 0, (int)PixelsToDP(10));
                        }
                    else
                        {
                        // Set Mode
                        viewModel.SetToolMode(MainWindowMode.Erase);
                        }
                    break;
                }
            }

        /// <summary>
        /// The tapped view's position among brush_opacity_buttons becomes the index, matching the
        /// highlight in the FixedBrushOpacityIndex handler.
        /// </summary>
        [Java.Interop.Export("BrushOpacityButton_OnClick")]
        public void BrushOpacityButton_OnClick(View arg)
            {
            LinearLayout brushOpacity = FindViewById<LinearLayout>(Resource.Id.brush_opacity_buttons);
            viewModel.FixedBrushOpacityIndex = brushOpacity.IndexOfChild(arg);
            }

        /// <summary>
        /// Same position-to-index rule for the softness row.
        /// </summary>
        [Java.Interop.Export("BrushSoftnessButton_OnClick")]
        public void BrushSoftnessButton_OnClick(View arg)
            {
            LinearLayout brushSoftness = FindViewById<LinearLayout>(Resource.Id.brush_softness_buttons);
            viewModel.FixedBrushSoftnessIndex = brushSoftness.IndexOfChild(arg);
            }

        [Java.Interop.Export("ColorButton_OnClick")]
        public void ColorButton_OnClick(View arg)
            {
            // Shows the popup created in OnCreate, so its palette state lasts between openings.
            paletteControl.ShowAsDropDown(arg, 0, (int)PixelsToDP(10));
            }

        [Java.Interop.Export("ClearButton_OnClick")]
        public void ClearButton_OnClick(View arg)
            {
            viewModel.Clear();
            }

        [Java.Interop.Export("SymmetryButton_OnClick")]
        public void SymmetryButton_OnClick(View arg)
            {
            CreateSymmetryPopupWindow(arg).ShowAsDropDown(arg, 0, (int)PixelsToDP(10));
            }

        [Java.Interop.Export("GridButton_OnClick")]
        public void GridButton_OnClick(View arg)
            {
            // The grid_accept button commits the adjustment, and any other button routed here
            // cancels it.
            bool commit = arg.Id == Resource.Id.grid_accept;

            // Reached after the RGB popup's Adjust button put the view model in PickColor mode.
            if(commit && viewModel.WindowMode == MainWindowMode.PickColor)
                {
                // Stores the picked color in the long-pressed palette element, then reopens the
                // palette under the color swatch so the result can be seen.
                currentPaletteElement.Color = viewModel.ColorPickerColor;

                View anchor = FindViewById<View>(Resource.Id.draw_tool_fg);
                paletteControl.ShowAsDropDown(anchor, 0, (int)PixelsToDP(10));
                }

            // Called for every mode and for both buttons, so adjust and pick modes always end
            // here.
            viewModel.EndAdjustMode(commit);
            }

        [Java.Interop.Export("AboutButton_OnClick")]
        public void AboutButton_OnClick(View arg)
            {
            // The inflater comes from the system service and the layout has no parent, since it
            // lives in a popup.
            View layout = ((LayoutInflater)GetSystemService(Context.LayoutInflaterService)).Inflate(Resource.Layout.AboutPopup, null);
            PopupWindowControl popup = new PopupWindowControl(layout);

            // Shows the installed package's version name with a "v. " prefix.
            layout.FindViewById<TextView>(Resource.Id.version_text).Text = "v. " + ApplicationContext.PackageManager.GetPackageInfo(Application.Context.ApplicationContext.PackageName, 0).VersionName;

            // LinkMovementMethod makes the links inside these texts respond to taps.
            layout.FindViewById<TextView>(Resource.Id.amazing_text1).MovementMethod = LinkMovementMethod.Instance;
            layout.FindViewById<TextView>(Resource.Id.patreon_text).MovementMethod = LinkMovementMethod.Instance;
            layout.FindViewById<TextView>(Resource.Id.help_text).MovementMethod = LinkMovementMethod.Instance;

            popup.ShowAsDropDown(arg, 0, (int)PixelsToDP(10));
            }

        #endregion

        #region Popup Windows : Private methods

        void SetColorViewBackground(View view, global::Android.Graphics.Color color)
            {
            // https://stackoverflow.com/questions/33409484/android-material-color-tinting-of-backgroundimage
            if((int)Build.VERSION.SdkInt >= 21)
                {
                // The existing background drawable is tinted rather than replaced, so its shape
                // stays and only its color changes.
                view.Background.SetColorFilter(color, PorterDuff.Mode.DstAtop);
                }
            else
                {
                // Below API 21 the background is replaced with a plain color.
                view.SetBackgroundColor(color);
                }
            }

        /// <summary>
        /// Builds the File menu popup; each entry dismisses the popup before it acts.
        /// </summary>
        PopupWindow CreateFilePopupWindow(View parent)
            {
            // Inflated without a parent; the popup window sizes itself to the content.
            View layout = ((LayoutInflater)GetSystemService(Context.LayoutInflaterService)).Inflate(Resource.Layout.FilePopup, null);
            PopupWindow popupWindow = new PopupWindow(layout, ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);

            // https://stackoverflow.com/questions/6363154/screenshot-layout-in-style-of-a-alertbox-action-bar
            popupWindow.SetBackgroundDrawable(new BitmapDrawable());
            // With a background drawable set, these two flags let a tap outside close the popup
            // and let the popup take focus.
            popupWindow.OutsideTouchable = true;
            popupWindow.Focusable = true;

            layout.FindViewById<LinearLayout>(Resource.Id.file_new).Click += async (object sender, EventArgs arg) =>
                {
                    popupWindow.Dismiss();
                    await FileNew();
                };
            layout.FindViewById<LinearLayout>(Resource.Id.file_new_xy).Click += async (object sender, EventArgs arg) =>
                {
                    popupWindow.Dismiss();
                    await FileNewXY();
                };
            layout.FindViewById<LinearLayout>(Resource.Id.file_open).Click += (object sender, EventArgs arg) =>
                {   
                    popupWindow.Dismiss();

                    // Without permission the chooser is not opened and nothing else happens.
                    if(!PermissionUtil.CheckRequestStoragePermissions(this, true))
                        {
                        return;
                        }
                    Intent intent = new Intent();
                    // Any image MIME type; the chosen Uri returns in OnActivityResult under
                    // FileOpen.
                    intent.SetType("image/*");
                    intent.SetAction(Intent.ActionGetContent);
                    // The request code is the only link between this call and the FileOpen case in
                    // OnActivityResult.
                    StartActivityForResult(Intent.CreateChooser(intent, "Select Image"), (int)ActivityRequestCode.FileOpen);
                };
            layout.FindViewById<LinearLayout>(Resource.Id.file_save).Click += async (object sender, EventArgs arg) =>
                {
                    popupWindow.Dismiss();
                    // Both toasts are enabled, so the user hears either "saved" or "no save
                    // needed".
                    await FileSave(true, true);
                };
            layout.FindViewById<LinearLayout>(Resource.Id.file_save_as_new).Click += async (object sender, EventArgs arg) =>
                {
                    popupWindow.Dismiss();
                    await FileSaveAsNew(true);
                };
            layout.FindViewById<LinearLayout>(Resource.Id.file_export).Click += async (object sender, EventArgs arg) =>
                {
                    popupWindow.Dismiss();

                    await FileExport(true);
                };
            layout.FindViewById<LinearLayout>(Resource.Id.file_clear).Click += (object sender, EventArgs arg) =>
                {
                    popupWindow.Dismiss();
                    // Clears the canvas directly, without the busy flag.
                    viewModel.Clear();
                };
            // Opens the gallery; its answer, with the chosen id in "SelectedID", is handled in
            // OnActivityResult.
            layout.FindViewById<LinearLayout>(Resource.Id.file_gallery).Click += (object sender, EventArgs arg) =>
                {
                    popupWindow.Dismiss();

                    // https://developer.android.com/training/basics/intents/result
                    StartActivityForResult(typeof(GalleryActivity), (int)ActivityRequestCode.Gallery);
                };
            return popupWindow;
            }

        /// <summary>
        /// Settings popup for the draw brush; the parent argument is not used.
        /// </summary>
        PopupWindow CreateDrawSettingsPopupWindow(View parent)
            {
            View layout = ((LayoutInflater)GetSystemService(Context.LayoutInflaterService)).Inflate(Resource.Layout.BrushSettings, null);

            BrushSettingsPopup popup = new BrushSettingsPopup(layout);

            // The draw brush is passed with a default SKColor as the second argument.
            popup.SetBrush(viewModel.DrawBrush, new SKColor());

            return popup;
            }

        /// <summary>
        /// Uses the same BrushSettings layout as drawing, but edits the erase brush.
        /// </summary>
        PopupWindow CreateEraseSettingsPopupWindow(View parent)
            {
            View layout = ((LayoutInflater)GetSystemService(Context.LayoutInflaterService)).Inflate(Resource.Layout.BrushSettings, null);

            BrushSettingsPopup popup = new BrushSettingsPopup(layout);

            // The draw brush's opaque color goes in as the second argument.
            popup.SetBrush(viewModel.EraseBrush, viewModel.DrawBrush.OpaqueColor);

            return popup;
            }

        /// <summary>
        /// Popup with one slider that sets the draw brush opacity.
        /// </summary>
        PopupWindow CreateFillSettingsPopupWindow(View parent)
            {
            View layout = ((LayoutInflater)GetSystemService(Context.LayoutInflaterService)).Inflate(Resource.Layout.FillSettings, null);

            PopupWindowControl popup = new PopupWindowControl(layout);
            SeekBar opacity = layout.FindViewById<SeekBar>(Resource.Id.fill_opacity_slider);
            // Turns opacity 0–255 into a 0–100 slider with integer math: opacity 128 gives 12800 /
            // 255 = 50.
            opacity.Progress = viewModel.DrawBrush.Opacity * 100 / 255;
            // Subscribed after the starting progress is set, so opening the popup does not write
            // the opacity back.
            opacity.ProgressChanged += (object sender, SeekBar.ProgressChangedEventArgs args) =>
                {
                    // Turns the slider back into 0–255; the byte cast drops the fraction, so 50
                    // gives 127.5 and then 127, one less than the starting 128.
                    viewModel.DrawBrush.Opacity = (byte)(((float)args.Progress) * 255 / 100);
                };
            return popup;
            }

        /// <summary>
        /// Each call attaches another set of handlers to the shared palette, which is why OnCreate
        /// calls it only once.
        /// </summary>
        PalettePopupWindow CreateColorPalettePopupWindow(View parent)
            {
            View layout = ((LayoutInflater)GetSystemService(Context.LayoutInflaterService)).Inflate(Resource.Layout.PalettePopup, null);
            
            PalettePopupWindow popup = new PalettePopupWindow(layout, palette);

            // A tap on an element closes the popup and makes its color the draw brush color.
            palette.ElementSelected += (object sender, Palette.EventArgs args) =>
                {
                    popup.Dismiss();

                    viewModel.DrawBrush.OpaqueColor = args.Element.Color;
                };

            // A long press remembers the element and opens the RGB editor for it under the color
            // swatch.
            palette.ElementHeld += (object sender, Palette.EventArgs args) =>
                {
                    popup.Dismiss();

                    // Must be set before CreateColorRGBPopupWindow, which reads this element's
                    // color.
                    currentPaletteElement = args.Element;
                    View colorPickerParent = parent.FindViewById<View>(Resource.Id.draw_tool_fg);
                    CreateColorRGBPopupWindow(parent).ShowAsDropDown(colorPickerParent, 0, (int)PixelsToDP(10));
                };

            // Replaces the palette with its help popup at the same anchor.
            palette.InfoTapped += (object s, EventArgs e) =>
                {
                    popup.Dismiss();

                    PopupWindow palettePopup = CreateColorPaletteHelpPopupWindow(parent);
                    View colorPickerParent = parent.FindViewById<View>(Resource.Id.draw_tool_fg);
                    palettePopup.ShowAsDropDown(colorPickerParent, 0, (int)PixelsToDP(10));
                };
            return popup;
            }

        /// <summary>
        /// Help popup whose link reopens the shared palette popup.
        /// </summary>
        PopupWindow CreateColorPaletteHelpPopupWindow(View parent)
            {
            View layout = ((LayoutInflater)GetSystemService(Context.LayoutInflaterService)).Inflate(Resource.Layout.PaletteHelp, null);
            PopupWindow popupWindow = new PopupWindow(layout, ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);

            popupWindow.SetBackgroundDrawable(new BitmapDrawable());
            popupWindow.OutsideTouchable = true;
            popupWindow.Focusable = true;

            TextView paletteLink = layout.FindViewById<TextView>(Resource.Id.palette_help_palette_link);

            // The link text marks the way back to the palette.
            paletteLink.Text = "\u2329 Palette ";
            paletteLink.Click += (object sender, EventArgs eventArg) => 
                {
                    popupWindow.Dismiss();
                    View colorPickerParent = parent.FindViewById<View>(Resource.Id.draw_tool_fg);
                    paletteControl.ShowAsDropDown(colorPickerParent, 0, (int)PixelsToDP(10));
                };
            return popupWindow;
            }

        /// <summary>
        /// RGB editor for the long-pressed palette element. Sliders, step buttons, preview and hex
        /// text share one captured currentColor, which the commit handler reads.
        /// </summary>
        PopupWindow CreateColorRGBPopupWindow(View parent)
            {
            View layout = ((LayoutInflater)GetSystemService(Context.LayoutInflaterService)).Inflate(Resource.Layout.ColorRGBPopup, null);

            PopupWindow popupWindow = new PopupWindow(layout, ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);

            popupWindow.SetBackgroundDrawable(new BitmapDrawable());
            popupWindow.OutsideTouchable = true;
            popupWindow.Focusable = true;

            TextView paletteLink = layout.FindViewById<TextView>(Resource.Id.hex_input_layout_palette_link);
            paletteLink.Text = "\u2329 Palette ";

            // Starts from the element's current color, so currentPaletteElement must already be
            // set.
            global::Android.Graphics.Color currentColor = currentPaletteElement.Color.ToColor();

            View colorPreview = layout.FindViewById<View>(Resource.Id.hex_input_layout_preview);
            SetColorViewBackground(colorPreview, currentColor);

            EditText colorText = layout.FindViewById<EditText>(Resource.Id.hex_input_layout_text);
            // The hex text is display only, and the sliders are the only way to enter values.
            colorText.Enabled = false;
            // Two lowercase hex digits per channel: red 255, green 128, blue 0 shows "#ff8000".
            colorText.Text = string.Format("#{0:x2}{1:x2}{2:x2}", currentColor.R, currentColor.G, currentColor.B);

            SeekBar redSlider = layout.FindViewById<SeekBar>(Resource.Id.hex_input_layout_red);
            // Slider positions are the channel values taken directly.
            redSlider.Progress = currentColor.R;

            SeekBar greenSlider = layout.FindViewById<SeekBar>(Resource.Id.hex_input_layout_green);
            greenSlider.Progress = currentColor.G;

            SeekBar blueSlider = layout.FindViewById<SeekBar>(Resource.Id.hex_input_layout_blue);
            blueSlider.Progress = currentColor.B;

            // Shared by all three sliders: it rebuilds the color from their positions, then
            // updates the preview and hex text.
            EventHandler<SeekBar.ProgressChangedEventArgs> oldPickerEventHandler = (object sender, SeekBar.ProgressChangedEventArgs args) =>
            {
                // Writes the captured local, so the commit handler below uses the latest slider
                // values.
                currentColor = new global::Android.Graphics.Color(redSlider.Progress, greenSlider.Progress, blueSlider.Progress);

                SetColorViewBackground(colorPreview, currentColor);

                colorText.Text = string.Format("#{0:x2}{1:x2}{2:x2}", currentColor.R, currentColor.G, currentColor.B);
            };
            redSlider.ProgressChanged += oldPickerEventHandler;
            greenSlider.ProgressChanged += oldPickerEventHandler;
            blueSlider.ProgressChanged += oldPickerEventHandler;

            // Each step button moves its slider by one; the change raises ProgressChanged, which
            // refreshes the preview and text.
            layout.FindViewById<ImageButton>(Resource.Id.hex_input_layout_decrement_red).Click += (object sender, EventArgs args) =>
            {
                redSlider.Progress--;
            };
            layout.FindViewById<ImageButton>(Resource.Id.hex_input_layout_increment_red).Click += (object sender, EventArgs args) =>
            {
                redSlider.Progress++;
            };
            layout.FindViewById<ImageButton>(Resource.Id.hex_input_layout_decrement_green).Click += (object sender, EventArgs args) =>
            {
                greenSlider.Progress--;
            };
            layout.FindViewById<ImageButton>(Resource.Id.hex_input_layout_increment_green).Click += (object sender, EventArgs args) =>
            {
                greenSlider.Progress++;
            };
            layout.FindViewById<ImageButton>(Resource.Id.hex_input_layout_decrement_blue).Click += (object sender, EventArgs args) =>
            {
                blueSlider.Progress--;
            };
            layout.FindViewById<ImageButton>(Resource.Id.hex_input_layout_increment_blue).Click += (object sender, EventArgs args) =>
            {
                blueSlider.Progress++;
            };

            // Leaves without committing and reopens the shared palette.
            paletteLink.Click += (object sender, EventArgs arg) =>
                {
                    popupWindow.Dismiss();

                    View colorPickerParent = parent.FindViewById<View>(Resource.Id.draw_tool_fg);
                    paletteControl.ShowAsDropDown(colorPickerParent, 0, (int)PixelsToDP(10));
                };
            // Commits the edited color to both the draw brush and the long-pressed palette
            // element, then closes.
            EventHandler copyColorFromEditableToBrush = (object sender, EventArgs args) =>
                {
                    // A draw brush color change reaches the handler as "OpaqueColor" only if the
                    // brush raises it through the view model.
                    viewModel.DrawBrush.OpaqueColor = new SKColor(currentColor.R, currentColor.G, currentColor.B);
                    currentPaletteElement.Color = new SKColor(currentColor.R, currentColor.G, currentColor.B);

                    popupWindow.Dismiss();
                };
            // The label and the preview both commit when tapped.
            layout.FindViewById<TextView>(Resource.Id.hex_input_layout_label).Click += copyColorFromEditableToBrush;
            layout.FindViewById<View>(Resource.Id.hex_input_layout_preview).Click += copyColorFromEditableToBrush;

            // Closes the editor and lets the user pick a color from the canvas; GridButton_OnClick
            // writes the result into the element.
            layout.FindViewById<Button>(Resource.Id.hex_input_layout_adjust).Click += (object sender, EventArgs arg) =>
            {
                popupWindow.Dismiss();

                viewModel.StartAdjustMode(MainWindowMode.PickColor);
            };
            return popupWindow;
            }

        /// <summary>
        /// Popup with the symmetry switch, grid switch, type link and adjust link.
        /// </summary>
        PopupWindow CreateSymmetryPopupWindow(View parent)
            {
            View layout = ((LayoutInflater)GetSystemService(Context.LayoutInflaterService)).Inflate(Resource.Layout.SymmetryPopup, null);

            PopupWindow popupWindow = new PopupWindow(layout, ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);

            popupWindow.SetBackgroundDrawable(new BitmapDrawable());
            popupWindow.OutsideTouchable = true;
            popupWindow.Focusable = true;

            Switch symmetrySwitch = layout.FindViewById<Switch>(Resource.Id.symmetry_state);
            global::Android.Widget.Switch gridSwitch = layout.FindViewById<Switch>(Resource.Id.symmetry_display_grid_state);

            // The switches are set from the view model before their handlers are attached, so
            // opening the popup changes nothing.
            symmetrySwitch.Checked = viewModel.UseSymmetry;

            // Turning symmetry off also disables the grid switch without changing its value.
            symmetrySwitch.CheckedChange += (object sender, CompoundButton.CheckedChangeEventArgs arg) =>
                {
                    viewModel.UseSymmetry = arg.IsChecked;

                    gridSwitch.Enabled = arg.IsChecked;
                };
            gridSwitch.Checked = viewModel.DisplayGrid;
            // The grid switch can be used only while symmetry is on.
            gridSwitch.Enabled = viewModel.UseSymmetry;

            gridSwitch.CheckedChange += (object sender, CompoundButton.CheckedChangeEventArgs arg) =>
                {
                    viewModel.DisplayGrid = arg.IsChecked;
                };

            TextView symmetrytype = layout.FindViewById<TextView>(Resource.Id.symmetry_type_state);
            // Shows the active symmetry's title with a trailing arrow that marks a submenu.
            symmetrytype.Text = viewModel.ActiveSymmetryDescriptor.Title + " 〉";

            layout.FindViewById<LinearLayout>(Resource.Id.symmetry_type).Click += (object sender, EventArgs arg) =>
                {
                    popupWindow.Dismiss();
                    // The type popup is anchored on the same parent view as this popup.
                    CreateSymmetryTypePopupWindow(parent).ShowAsDropDown(parent, 0, (int)PixelsToDP(10));
                };

            TextView adjust = layout.FindViewById<TextView>(Resource.Id.symmetry_adjust_state);
            adjust.Text = " 〉";

            layout.FindViewById<LinearLayout>(Resource.Id.symmetry_adjust).Click += (object sender, EventArgs arg) =>
                {
                    popupWindow.Dismiss();

                    // Enters grid adjust mode; it ends through GridButton_OnClick.
                    viewModel.StartAdjustMode(MainWindowMode.AdjustGrid);
                };
            return popupWindow;
            }

        /// <summary>
        /// Lists every symmetry from the view model in order, with category headers and a check
        /// mark on the selected one.
        /// </summary>
        PopupWindow CreateSymmetryTypePopupWindow(View parent)
            {
            View layout = ((LayoutInflater)GetSystemService(Context.LayoutInflaterService)).Inflate(Resource.Layout.SymmetryTypePopup, null);

            PopupWindow popupWindow = new PopupWindow(layout, ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);

            popupWindow.SetBackgroundDrawable(new BitmapDrawable());
            popupWindow.OutsideTouchable = true;
            popupWindow.Focusable = true;

            TextView symmetryLink = layout.FindViewById<TextView>(Resource.Id.symmetry_type_symmetry_link);

            symmetryLink.Text = "\u2329 Symmetry ";
            // Returns to the symmetry popup at the same anchor.
            symmetryLink.Click += (object sender, EventArgs eventArg) => 
                {
                    popupWindow.Dismiss();

                    this.CreateSymmetryPopupWindow(parent).ShowAsDropDown(parent, 0, (int)PixelsToDP(10));
                };

            LinearLayout container = layout.FindViewById<LinearLayout>(Resource.Id.symmetry_types);

            // Starting from Basic means no header is shown before leading Basic entries.
            SymmetryCategory prevCategory = SymmetryCategory.Basic;

            foreach(SymmetryDescriptor descriptor in viewModel.Symmetries)
                {
                // A header is added whenever the category differs from the entry before it, so a
                // category that comes back later gets a second header.
                if(prevCategory != descriptor.Category)
                    {
                    prevCategory = descriptor.Category;

                    TextView categoryLabel = CreateSymmetryMenuSeparator(prevCategory.ToString());

                    container.AddView(categoryLabel);
                    }
                // The row carries its descriptor in its Tag, which SymmetryItem_OnClick reads
                // back.
                LinearLayout entry = CreateSymmetryMenuItem(descriptor);

                // Applies the chosen symmetry, then closes the list.
                entry.Click += (object sender, EventArgs eventArg) => 
                    {
                    this.SymmetryItem_OnClick(sender, eventArg);
                    popupWindow.Dismiss();
                    };
                container.AddView(entry);
                }
            return popupWindow;
            }

        /// <summary>
        /// Builds one row: icon, title, a stretching spacer and a selection mark, with 10-unit side
        /// and 5-unit vertical margins.
        /// </summary>
        private LinearLayout CreateSymmetryMenuItem(SymmetryDescriptor symmetryDescriptor)
            {
            LinearLayout.LayoutParams layoutParams = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);

            layoutParams.SetMargins((int)PixelsToDP(10), (int)PixelsToDP(5), (int)PixelsToDP(10), (int)PixelsToDP(5));
            layoutParams.Gravity = GravityFlags.CenterVertical;

            // Side effect: every listed descriptor is given this view model.
            symmetryDescriptor.Model = viewModel;

            LinearLayout container = new LinearLayout(this);
            // View.Tag takes a Java object, so the descriptor is wrapped in a Java.Lang.Object
            // subclass.
            container.Tag = new SymmetryDescriptorWrapper { Descriptor = symmetryDescriptor };

            container.LayoutParameters = layoutParams;
            container.Orientation = Orientation.Horizontal;

            container.LayoutParameters = layoutParams;

            ImageView icon = new ImageView(this);
            // A 40-unit square icon with 5 units of space after it.
            LinearLayout.LayoutParams iconLayoutParams = new LinearLayout.LayoutParams((int)PixelsToDP(40), (int)PixelsToDP(40));
            iconLayoutParams.SetMargins(0, 0, (int)PixelsToDP(5), 0);
            icon.LayoutParameters = iconLayoutParams;

            // The drawable is looked up by the descriptor's IconName in lower case.
            icon.SetImageResource(Resources.GetIdentifier(symmetryDescriptor.IconName.ToLower(), "drawable", PackageName));
            container.AddView(icon);

            TextView label = new TextView(this);
            label.Text = symmetryDescriptor.Title;
            label.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent);
            label.Gravity = GravityFlags.CenterVertical;
            global::Android.Support.V4.Widget.TextViewCompat.SetTextAppearance(label, global::Android.Resource.Style.TextAppearanceMedium);
            container.AddView(label);

            // Glue
            View glue = new View(this);
            // Weight 1 makes this empty view take the spare width, which pushes the selection mark
            // to the right end.
            glue.LayoutParameters = new TableLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent, 1f);
            container.AddView(glue);

            TextView selectedLabel = new TextView(this);
            // Selected rows show a check mark; other rows show two spaces, so the text column
            // keeps roughly the same width.
            selectedLabel.Text = symmetryDescriptor.IsSelected ? " \u2713" : "  ";
            selectedLabel.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent);
            selectedLabel.Gravity = GravityFlags.CenterVertical;
            global::Android.Support.V4.Widget.TextViewCompat.SetTextAppearance(selectedLabel, global::Android.Resource.Style.TextAppearanceMedium);
            container.AddView(selectedLabel);

            return container;
            }

        /// <summary>
        /// Category header: the name in capitals, 35 units high, text at the bottom, on the
        /// menu_category background.
        /// </summary>
        private TextView CreateSymmetryMenuSeparator(string categoryName)
            {
            TextView container = new TextView(this) { Text = categoryName.ToUpper() };

            container.SetHeight((int)PixelsToDP(35));
            container.SetBackgroundResource(Resource.Drawable.menu_category);
            container.Gravity = GravityFlags.Bottom;
            container.SetPadding((int)PixelsToDP(5), (int)PixelsToDP(5), (int)PixelsToDP(5), (int)PixelsToDP(5));
            global::Android.Support.V4.Widget.TextViewCompat.SetTextAppearance(container, global::Android.Resource.Style.TextAppearanceMedium);
            return container;
            }

        /// <summary>
        /// Called only with rows made by CreateSymmetryMenuItem, whose Tag holds the wrapper this
        /// method casts.
        /// </summary>
        void SymmetryItem_OnClick(object sender, EventArgs eventArg)
            {
            LinearLayout container = (LinearLayout)sender;
            SymmetryDescriptor descriptor = ((SymmetryDescriptorWrapper)container.Tag).Descriptor;

            viewModel.ActiveSymmetryDescriptor = descriptor;
            }

        #endregion

        /// <summary>
        /// Holds a managed descriptor in a Java-side View.Tag.
        /// </summary>
        class SymmetryDescriptorWrapper : Java.Lang.Object
            {
            public SymmetryDescriptor Descriptor { get; set; }
            }

        #region ViewModel Events

        /// <summary>
        /// Highlights the tool_bar child whose position equals activeToolMode and resets all other
        /// children; the children must be in the same order as the modes counted from Draw.
        /// </summary>
        void SetToolButtonStates(int activeToolMode)
            {
            LinearLayout toolBar = FindViewById<LinearLayout>(Resource.Id.tool_bar);

            for(int i = 0; i < toolBar.ChildCount; i++)
                {
                ImageButton buttonView = (ImageButton)toolBar.GetChildAt(i);

                // The active tool gets a black background and a white icon, the others a clear
                // background and a black icon.
                if(i == activeToolMode)
                    {
                    buttonView.SetBackgroundColor(global::Android.Graphics.Color.Black);
                    buttonView.Drawable.SetColorFilter(global::Android.Graphics.Color.White, PorterDuff.Mode.SrcAtop);
                    }
                else
                    {
                    buttonView.SetBackgroundColor(global::Android.Graphics.Color.Transparent);
                    buttonView.Drawable.SetColorFilter(global::Android.Graphics.Color.Black, PorterDuff.Mode.SrcAtop);
                    }
                }
            }

        /// <summary>
        /// One handler for view-model and history changes, picked by property name. It is async
        /// void because it can await automatic saves, and every branch leaves its view or saved
        /// state in step with the view model.
        /// </summary>
        private async void ViewModel_OnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
            {
            string name = propertyChangedEventArgs.PropertyName;

            switch(name)
                {
                case "Position":

                    // Saves automatically once more than 10 steps are unsaved: saved position 5
                    // and position 16 give 11, which saves, while 15 does not. Undo below the
                    // saved position gives a negative difference and no save.
                    if(!fileOperationInProgress && viewModel.History.Position - viewModel.History.SavedPosition > AutoSaveHistoryCount)
                        {
                        await FileSave();
                        }
                    break;

                case "Drawing":

                    // A drawing without a gallery entry is stored as a new item; during a file
                    // operation the operation's own saves handle this instead.
                    if(!fileOperationInProgress && gallery.OpenedItemId < 0)
                        {
                        await FileSaveAsNew(false);
                        }
                    break;

                case "IsUndoEnabled":

                    global::Android.Graphics.Drawables.Drawable undoDrawable = FindViewById<ImageButton>(Resource.Id.file_undo).Drawable;
                    // The undo icon is black when undo is possible and gray when not.
                    if(viewModel.History.IsUndoEnabled)
                        {
                        undoDrawable.SetColorFilter(global::Android.Graphics.Color.Black, PorterDuff.Mode.SrcAtop);
                        }
                    else
                        {
                        undoDrawable.SetColorFilter(global::Android.Graphics.Color.Gray, PorterDuff.Mode.SrcAtop);
                        }
                    break;

                case "IsRedoEnabled":
                    global::Android.Graphics.Drawables.Drawable redoDrawable = FindViewById<ImageButton>(Resource.Id.file_redo).Drawable;
                    // The redo icon follows the same black-or-gray rule.
                    if(viewModel.History.IsRedoEnabled)
                        {
                        redoDrawable.SetColorFilter(global::Android.Graphics.Color.Black, PorterDuff.Mode.SrcAtop);
                        }
                    else
                        {
                        redoDrawable.SetColorFilter(global::Android.Graphics.Color.Gray, PorterDuff.Mode.SrcAtop);
                        }
                    break;

                // Highlights the size button at the selected index, by the same position that the
                // click handler in OnCreate wrote.
                case nameof(ViewModel.FixedBrushSizeIndex):

                    LinearLayout brushSizes = FindViewById<LinearLayout>(Resource.Id.brush_size_buttons);

                    for(int i = 0; i < brushSizes.ChildCount; i++)
                        {
                        ImageButton buttonView = (ImageButton)brushSizes.GetChildAt(i);

                        if(i == viewModel.FixedBrushSizeIndex)
                            {
                            buttonView.SetBackgroundColor(global::Android.Graphics.Color.Black);
                            buttonView.Drawable.SetColorFilter(global::Android.Graphics.Color.White, PorterDuff.Mode.SrcAtop);
                            }
                        else
                            {
                            buttonView.SetBackgroundColor(global::Android.Graphics.Color.Transparent);
                            buttonView.Drawable.SetColorFilter(global::Android.Graphics.Color.Black, PorterDuff.Mode.SrcAtop);
                            }
                        }
                    break;

                // Same highlight rule for the opacity row.
                case nameof(ViewModel.FixedBrushOpacityIndex):
                    LinearLayout brushOpacities = FindViewById<LinearLayout>(Resource.Id.brush_opacity_buttons);

                    for(int i = 0; i < brushOpacities.ChildCount; i++)
                        {
                        ImageButton buttonView = (ImageButton)brushOpacities.GetChildAt(i);

                        if(i == viewModel.FixedBrushOpacityIndex)
                            {
                            buttonView.SetBackgroundColor(global::Android.Graphics.Color.Black);
                            buttonView.Drawable.SetColorFilter(global::Android.Graphics.Color.White, PorterDuff.Mode.SrcAtop);
                            }
                        else
                            {
                            buttonView.SetBackgroundColor(global::Android.Graphics.Color.Transparent);
                            buttonView.Drawable.SetColorFilter(global::Android.Graphics.Color.Black, PorterDuff.Mode.SrcAtop);
                            }
                        }
                    break;

                // Same highlight rule for the softness row.
                case nameof(ViewModel.FixedBrushSoftnessIndex):

                    LinearLayout brushSoftnesses = FindViewById<LinearLayout>(Resource.Id.brush_softness_buttons);

                    for(int i = 0; i < brushSoftnesses.ChildCount; i++)
                        {
                        ImageButton buttonView = (ImageButton)brushSoftnesses.GetChildAt(i);

                        if(i == viewModel.FixedBrushSoftnessIndex)
                            {
                            buttonView.SetBackgroundColor(global::Android.Graphics.Color.Black);
                            buttonView.Drawable.SetColorFilter(global::Android.Graphics.Color.White, PorterDuff.Mode.SrcAtop);
                            }
                        else
                            {
                            buttonView.SetBackgroundColor(global::Android.Graphics.Color.Transparent);
                            buttonView.Drawable.SetColorFilter(global::Android.Graphics.Color.Black, PorterDuff.Mode.SrcAtop);
                            }
                        }
                    break;

                case nameof(ViewModel.UseSymmetry):

                    ImageView symmetryState = FindViewById<ImageView>(Resource.Id.symmetry_tool);

                    // The toolbar icon shows whether symmetry is on or off.
                    symmetryState.SetImageResource(viewModel.UseSymmetry ? Resource.Drawable.NFold128 : Resource.Drawable.NoSymmetry128);

                    break;

                case nameof(ViewModel.WindowMode):

                    // Draw, Erase and Fill show the tool row, and every other mode shows the
                    // accept/cancel row.
                    switch(viewModel.WindowMode)
                        {                        
                        case MainWindowMode.Draw:
                        case MainWindowMode.Erase:
                        case MainWindowMode.Fill:

                            // Passes the mode's offset from Draw as the tool_bar child index to
                            // highlight.
                            SetToolButtonStates((int)(viewModel.WindowMode - MainWindowMode.Draw));

                            FindViewById<LinearLayout>(Resource.Id.adjust_buttons).Visibility = ViewStates.Gone;
                            FindViewById<LinearLayout>(Resource.Id.tool_buttons).Visibility = ViewStates.Visible;
                            break;

                        default: // Adjust and Pick modes

                            FindViewById<LinearLayout>(Resource.Id.tool_buttons).Visibility = ViewStates.Gone;
                            FindViewById<LinearLayout>(Resource.Id.adjust_buttons).Visibility = ViewStates.Visible;
                            break;
                        }

                    // Second pass for the controls of each mode. Invisible keeps each control's
                    // space, so the toolbar does not shift when switching tools.
                    switch(viewModel.WindowMode)
                        {
                        case MainWindowMode.Draw:
                            FindViewById<LinearLayout>(Resource.Id.brush_size_buttons).Visibility = ViewStates.Visible;
                            FindViewById<LinearLayout>(Resource.Id.brush_softness_buttons).Visibility = ViewStates.Visible;

                            FindViewById<View>(Resource.Id.draw_tool_fg).Visibility = ViewStates.Visible;
                            break;

                        case MainWindowMode.Fill:
                            // Fill ignores size and softness, so those rows are hidden but the
                            // color swatch stays.
                            FindViewById<LinearLayout>(Resource.Id.brush_size_buttons).Visibility = ViewStates.Invisible;
                            FindViewById<LinearLayout>(Resource.Id.brush_softness_buttons).Visibility = ViewStates.Invisible;

                            FindViewById<View>(Resource.Id.draw_tool_fg).Visibility = ViewStates.Visible;
                            break;

                        case MainWindowMode.Erase:
                            FindViewById<LinearLayout>(Resource.Id.brush_size_buttons).Visibility = ViewStates.Visible;
                            FindViewById<LinearLayout>(Resource.Id.brush_softness_buttons).Visibility = ViewStates.Visible;

                            // Erase has no color of its own, so the swatch is hidden.
                            FindViewById<View>(Resource.Id.draw_tool_fg).Visibility = ViewStates.Invisible;
                            break;

                        case MainWindowMode.AdjustGrid:

                            FindViewById<TextView>(Resource.Id.adjust_message).SetText(Resource.String.AdjustModeMessage);
                            // The fold-count slider appears only for symmetries with rotation.
                            FindViewById<LinearLayout>(Resource.Id.adjust_nfold_layout).Visibility = (viewModel.ActiveSymmetryDescriptor.HasRotation ? ViewStates.Visible : ViewStates.Invisible);
                            break;

                        case MainWindowMode.PickColor:

                            // Pick mode reuses the adjust row with its own message and no fold
                            // slider.
                            FindViewById<TextView>(Resource.Id.adjust_message).SetText(Resource.String.PickModeMessage);
                            FindViewById<LinearLayout>(Resource.Id.adjust_nfold_layout).Visibility = ViewStates.Invisible;
                            break;

                        default:
                            break;
                        }
                    break;

                case nameof(ViewModel.AdjustNFoldRotation):

                    // The reverse of the slider mapping in OnCreate: 5 folds gives (5 − 2) × 10 =
                    // 30, which is read back as 30 / 10 + 2 = 5.
                    FindViewById<SeekBar>(Resource.Id.adjust_nfold).Progress = ((int)viewModel.AdjustNFoldRotation - 2) * AutoSaveHistoryCount;
                    FindViewById<TextView>(Resource.Id.adjust_nfold_value).Text = viewModel.AdjustNFoldRotation.ToString();
                    break;

                // "DrawBrushColor" comes from the manual call in OnCreate and "OpaqueColor" from
                // brush changes; both repaint the color swatch.
                case "DrawBrushColor":
                case "OpaqueColor":

                    View colorView = FindViewById<View>(Resource.Id.draw_tool_fg);

                    SetColorViewBackground(colorView, viewModel.DrawBrush.OpaqueColor.ToColor());
                    break;

                default:
                    break;
                }
            }

        #endregion
        /// <summary>
        /// Returns the parsed value when it is a whole number from 16 to 4096 inclusive, and -1
        /// otherwise: "800" gives 800, while "5000", "8" and "abc" give -1. A null argument throws
        /// at the ToString call.
        /// </summary>
        internal static int ParsedCropDimensionOrMinusOne(string text)
            {
            int dimension;
            if(!Int32.TryParse(text.ToString(), out dimension) || dimension < MinImageSize || dimension > MaxImageSize)
                {
                return -1;
                }
            return dimension;
            }

        void AutoSave()
            {
            gallery.SaveAsNew(viewModel, palette);
            }
        }
    }

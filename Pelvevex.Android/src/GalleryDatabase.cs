using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SQLite;
using Pelvevex;
using Android.Content;
using SkiaSharp;

namespace Pelvevex.Android
{
    public class GalleryDatabase
    {
        SQLiteConnection database;

        static GalleryDatabase instance;
        const int DatabaseVersion = 1;

        public class GalleryItem
        {
            /// <summary>
            /// Assigned by SQLite on insert; the same number names the drawing's image file.
            /// </summary>
            [PrimaryKey,AutoIncrement] public int ID { get; set; }

            public string ActiveSymmetry { get; set; }
            public int NFoldRotation { get; set; }
            public float ControlPoint0X { get; set; }
            public float ControlPoint0Y { get; set; }
            public float ControlPoint1X { get; set; }
            public float ControlPoint1Y { get; set; }
            public float ControlPoint2X { get; set; }
            public float ControlPoint2Y { get; set; }
            [Indexed]
            public DateTime Timestamp { get; set; }
            public string Palette { get; set; }

            // spare columns
            public string ReservedString1 { get; set; }
            public string ReservedString2 { get; set; }
            public string ReservedString3 { get; set; }
            public float ReservedFloat1 { get; set; }
            public float ReservedFloat2 { get; set; }
            public float ReservedFloat3 { get; set; }
            public float ReservedFloat4 { get; set; }
            public float ReservedFloat5 { get; set; }
            public float ReservedFloat6 { get; set; }

            public GalleryItem()
            {
            }
        }

        public class AdminInfo
        {
            [PrimaryKey] public int ID { get; set; }
            public string ViewModelProperties { get; set; }
            /// <summary>
            /// New rows get the current schema version; -1 in LastOpenedId means no drawing is
            /// open.
            /// </summary>
            public int DBVersion { get; set; } = DatabaseVersion;
            public int LastOpenedId { get; set; } = -1;

            public string ReservedString1 { get; set; }
            public string ReservedString2 { get; set; }
            public string ReservedString3 { get; set; }

            public AdminInfo()
            {
            }
        }

        string Name { get; set; }
        public string LastErrorMessage { get; private set; }

        AdminInfo adminInfo;

        public int OpenedItemId
        {
            get { return adminInfo.LastOpenedId; }
            set
            {
                adminInfo.LastOpenedId = value;
                // Every change is saved at once, so the open drawing is remembered across
                // restarts.
                UpdateAdminInfo();
            }
        }

        public string ViewModelProperties
        {
            get => adminInfo.ViewModelProperties;
            set
            {
                adminInfo.ViewModelProperties = value;
                // Writes through to the database on every set, the same as UpdateAdminInfo.
                database.Update(adminInfo);
            }
        }

        GalleryDatabase(string fileName)
        {
            Name = fileName;
        }

        public static GalleryDatabase Instance
        {
            get
            {
                string dbName = FileHelpers.GetDatabaseFileName();

                if (instance == null)
                {
                    instance = new GalleryDatabase(dbName);
                    // A failed Init deletes the database file and starts again with an empty one,
                    // losing all rows; the second Init's result is not checked.
                    if (!instance.Init())
                    {
                        instance.database?.Close();
                        File.Delete(dbName);
                        instance.Init();
                    }
                }

                return instance;
            }
        }

        bool Init()
        {
            try
            {
                database = new SQLiteConnection(Name, true);

                // required to correct rename DB version
                database.CreateTable<AdminInfo>();
                adminInfo = database.Table<AdminInfo>().FirstOrDefault();
                // A new database holds no AdminInfo row, so one is inserted with DBVersion set to
                // DatabaseVersion and LastOpenedId -1.
                if (adminInfo == null)
                {
                    adminInfo = new AdminInfo();
                    database.Insert(adminInfo);
                }

                database.CreateTable<GalleryItem>();

                // Ensure that OpenedItemId is valid
                if (FindItemById(OpenedItemId) == null)
                {
                    OpenedItemId = -1; // Reset as an unnamed open file
                }

                return true;
            }
            catch (SQLiteException exc)
            {
                LastErrorMessage = exc.ToString();
                return false;
            }
        }

        /// <summary>
        /// Saves the current state of the viewModel in the db, inserting a new item if none is open yet.
        /// </summary>
        /// <param name="viewModel"></param>
        public void Save(ViewModel viewModel, Palette palette)
        {
            var item = CreateItem(viewModel, palette);
            // -1 means the open drawing has no row yet; inserting fills item.ID with the
            // auto-increment key, which then names the image file.
            if (OpenedItemId < 0)
            {
                // Never saved before, do initial insert to generate new unique id
                InsertItem(item);
                OpenedItemId = item.ID; // Record that this is the container of the open image
            }
            else
            {
                // The new item object carries no ID of its own, so the open id is copied in to
                // make Update hit the existing row.
                item.ID = OpenedItemId; // Record which db item to update
                UpdateItem(item);
            }
            // The image file is written after the row, because its name comes from item.ID, which
            // only exists once the row is inserted.
            FileHelpers.ExportBitmapToFile(FileHelpers.GetInternalFileName(item.ID), viewModel.Drawing.Bitmap);
        }

        /// <summary>
        /// Explicitly SAVE under a new name. Set this as the open doc.
        /// </summary>
        /// <param name="viewModel"></param>
        public void SaveAsNew(ViewModel viewModel, Palette palette)
        {
            var item = CreateItem(viewModel, palette);
            InsertItem(item);
            OpenedItemId = item.ID; // Record that this is the container of the open image
            FileHelpers.ExportBitmapToFile(FileHelpers.GetInternalFileName(item.ID), viewModel.Drawing.Bitmap);
        }

        /// <summary>
        /// Explicitly LOAD, sets it as open doc
        /// </summary>
        /// <returns>true for success, false if not found</returns>
        public bool Load(int id, ViewModel viewModel, Palette palette)
        {
            var item = FindItemById(id);
            if (item == null)
                return false;

            // A row whose image or settings cannot be restored is removed together with its file,
            // so it drops out of the list.
            var drawing = viewModel.Drawing;
            if (!RestoreItem(item, viewModel, palette))
            {
                Delete(item.ID);
                // A drawing already set from the removed row belongs to no row, so the next Save
                // inserts it instead of overwriting the open one.
                if (viewModel.Drawing != drawing)
                {
                    OpenedItemId = -1;
                }
                return false;
            }

            OpenedItemId = item.ID; // Record that this is the container of the open image
            return true;
        }

        /// <summary>
        /// Delete the item from the database.
        /// </summary>
        /// <param name="id"></param>
        public void Delete(int id)
        {
            var item = FindItemById(id);
            if (item != null)
            {
                DeleteItem(item);
                // Deleting the open drawing sends the next Save to a fresh insert instead of
                // updating the removed row.
                if (id == OpenedItemId)
                {
                    OpenedItemId = -1;
                }
            }
        }

        public IReadOnlyList<GalleryItem> GetSortedList()
        {
            // Newest first; Timestamp is updated on every save, so recently edited drawings move
            // to the top.
            return database.Table<GalleryItem>().OrderByDescending(item => item.Timestamp).ToList();
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public void ListDatabase()
        {
            database.Table<GalleryItem>();
            database.Table<AdminInfo>();
        }


        protected void UpdateAdminInfo()
        {
            database.Update(adminInfo);
        }

        protected void InsertItem(GalleryItem item)
        {
            // The timestamp is set again at insert time, overwriting the one from CreateItem.
            item.Timestamp = DateTime.UtcNow; // All timestamps are UTC
            database.Insert(item);
        }

        protected void UpdateItem(GalleryItem item)
        {
            item.Timestamp = DateTime.UtcNow;
            database.Update(item);
        }

        /// <summary>
        /// Errors while deleting the image file are swallowed so the database row is still removed.
        /// </summary>
        protected void DeleteItem(GalleryItem item, bool deleteImageFile = true)
        {
            // Delete the image
            if (deleteImageFile)
            {
                try
                {
                    File.Delete(FileHelpers.GetInternalFileName(item.ID));
                }
                catch
                {
                }
            }

            // Delete the db item
            database.Delete(item);
        }

        protected GalleryItem FindItemById(int itemId)
        {
            return database.Table<GalleryItem>().Where(v => v.ID == itemId).FirstOrDefault();
        }


        protected static GalleryItem CreateItem(ViewModel viewModel, Palette palette)
        {
            var item = new GalleryItem
            {
                ActiveSymmetry = viewModel.UseSymmetry ? viewModel.ActiveSymmetryDescriptor.Title : "None",
                NFoldRotation = (int)viewModel.AdjustNFoldRotation
            };
            // Exactly three control points are stored; fewer than three makes this indexing throw.
            var controlPoints = viewModel.ActiveSymmetry.ControlPoints;
            item.ControlPoint0X = controlPoints[0].X;
            item.ControlPoint0Y = controlPoints[0].Y;
            item.ControlPoint1X = controlPoints[1].X;
            item.ControlPoint1Y = controlPoints[1].Y;
            item.ControlPoint2X = controlPoints[2].X;
            item.ControlPoint2Y = controlPoints[2].Y;

            item.Timestamp = DateTime.UtcNow; // All timestamps are UTC

            item.Palette = palette.ColorsString;

            return item;
        }

        /// <summary>
        /// Attempt to restore file content against the viewModel. Returns true for success
        /// </summary>
        protected static bool RestoreItem(GalleryItem item, ViewModel viewModel, Palette palette)
        {
            bool ok = false;
            // Setting the active symmetry in the ViewModel must succeed. If the symmetry bundle version
            // is different between app release versions , the state can become invalid and produce a mismatched
            // control points count error, etc.
            try
            {
                // Any exception while opening or parsing the image file, or while applying the
                // stored symmetry, makes this return false, and Load then deletes the item.
                using (var dataStream = new FileStream(FileHelpers.GetInternalFileName(item.ID), FileMode.Open, FileAccess.Read))
                {
                    var drawing = Drawing.FromStream(dataStream);
                    if (drawing != null)
                    {
                        // ok is set before the view model is touched; a throw in a later step
                        // still resets it to false in the catch.
                        ok = true;
                        viewModel.SetDrawing(drawing, null);
                        // An unknown symmetry title, such as "None" written by CreateItem when
                        // symmetry is off, matches nothing and leaves the current descriptor in
                        // place.
                        var desc = viewModel.Symmetries.FirstOrDefault(s => s.Title == item.ActiveSymmetry);
                        var controlPoints = new SKPoint[3] { new SKPoint(item.ControlPoint0X, item.ControlPoint0Y),
                            new SKPoint(item.ControlPoint1X, item.ControlPoint1Y), new SKPoint(item.ControlPoint2X, item.ControlPoint2Y) };
                        if (desc != null)
                            viewModel.ActiveSymmetryDescriptor = desc;
                            
                        // Rotation and control points are applied after the descriptor, so they
                        // act on the newly selected symmetry rather than the previous one.
                        viewModel.AdjustNFoldRotation = item.NFoldRotation;
                        viewModel.ActiveSymmetry.SetControlPoints(controlPoints);

                        palette.ColorsString = item.Palette;
                    }
                }
            }
            catch
            {
                ok = false;
            }
            return ok;
        }

    }
}

/*
 * Builds the gallery list in code from GalleryDatabase. Each row shows the stored image scaled to
 * a fixed height, the item's local time stamp and symmetry, and a delete button that removes both
 * the record and the row at once. Tapping the row hands the item's id back to the caller and
 * closes the activity.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;

namespace Pelvevex.Android
{
    /// <summary>
    /// The stored drawings, newest first. Choosing one finishes with its id in "SelectedID"; Back
    /// finishes with Canceled.
    /// </summary>
    [Activity(Label = "Gallery", Theme = "@style/Theme.Pelvevex.AppCompat")]
    public class GalleryActivity : AppCompatActivity
    {
        /// <summary>
        /// In density-independent units; it is multiplied by the display density before scaling.
        /// </summary>
        const int ThumbnailHeight = 96;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.Gallery);

            LinearLayout items = FindViewById<LinearLayout>(Resource.Id.gallery_items);
            foreach (GalleryDatabase.GalleryItem item in GalleryDatabase.Instance.GetSortedList())
            {
                items.AddView(CreateItemView(items, item));
            }
        }

        /// <summary>
        /// A row of the item's image, its date and symmetry, and a delete button.
        /// </summary>
        View CreateItemView(LinearLayout items, GalleryDatabase.GalleryItem item)
        {
            LinearLayout row = new LinearLayout(this) { Orientation = Orientation.Horizontal };

            ImageView image = new ImageView(this);
            Bitmap bitmap = BitmapFactory.DecodeFile(FileHelpers.GetInternalFileName(item.ID));
            // BitmapFactory.DecodeFile gives null when the file is missing or cannot be decoded;
            // the row then shows no image but keeps its text and buttons.
            if (bitmap != null)
            {
                int height = (int)(ThumbnailHeight * Resources.DisplayMetrics.Density);
                // The width keeps the aspect ratio, and multiplying before dividing keeps integer
                // precision; at density 2 the height is 192 px, so a 1280 x 800 image becomes 1280
                // * 192 / 800 = 307 px wide.
                image.SetImageBitmap(Bitmap.CreateScaledBitmap(bitmap, bitmap.Width * height / bitmap.Height, height, true));
            }
            row.AddView(image);

            row.AddView(new TextView(this) { Text = item.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "  " + item.ActiveSymmetry });

            ImageButton delete = new ImageButton(this);
            delete.SetImageResource(Resource.Drawable.Delete);
            delete.Click += (sender, args) =>
            {
                // The closure holds this row, so the list matches the database without being
                // rebuilt.
                GalleryDatabase.Instance.Delete(item.ID);
                items.RemoveView(row);
            };
            row.AddView(delete);

            row.Click += (sender, args) =>
            {
                Intent data = new Intent();
                data.PutExtra("SelectedID", item.ID);
                SetResult(Result.Ok, data);
                Finish();
            };
            return row;
        }
    }
}

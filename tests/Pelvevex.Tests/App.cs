using System;
using System.IO;
using System.Linq;

using Android.StandIn;

using Pelvevex.Android;

using SkiaSharp;

using Xunit;

// The stand-in keeps the device in static state, and GalleryDatabase.Instance is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelvevex.Tests
{
    /// <summary>
    /// Starts the app on the stand-in as its user does. Every start in the process uses one data
    /// folder, as GalleryDatabase.Instance keeps the database of the first.
    /// </summary>
    static class App
    {
        public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "pelvevex-tests-" + Environment.ProcessId);
        static bool started;

        /// <summary>
        /// A start with nothing stored yet: no drawings and no settings.
        /// </summary>
        public static Driver FirstStart()
        {
            if (started)
            {
                GalleryDatabase gallery = GalleryDatabase.Instance;
                foreach (GalleryDatabase.GalleryItem item in gallery.GetSortedList())
                {
                    gallery.Delete(item.ID);
                }
                gallery.ViewModelProperties = null;
            }
            else if (Directory.Exists(DataFolder))
            {
                Directory.Delete(DataFolder, true);
            }
            started = true;
            return Start();
        }

        /// <summary>
        /// A start on what earlier starts stored.
        /// </summary>
        public static Driver Start()
        {
            return Driver.Launch(typeof(MainActivity).Assembly, DataFolder, 1024, 768, 1);
        }

        /// <summary>
        /// What the topmost canvas shows.
        /// </summary>
        public static SKBitmap Frame(Driver driver)
        {
            string file = Path.Combine(DataFolder, "frame.png");
            driver.SaveFrame(file);
            return SKBitmap.Decode(file);
        }

        public static GalleryDatabase.GalleryItem[] Items => GalleryDatabase.Instance.GetSortedList().ToArray();

        /// <summary>
        /// The stored image of a gallery item.
        /// </summary>
        public static SKBitmap Image(GalleryDatabase.GalleryItem item)
        {
            return SKBitmap.Decode(FileHelpers.GetInternalFileName(item.ID));
        }

        /// <summary>
        /// The colour swatch's tint: the brush colour the user sees.
        /// </summary>
        public static SKColor Swatch(Driver driver)
        {
            string line = driver.DescribeScreen().Split('\n').Single(l => l.Contains("draw_tool_fg"));
            return SKColor.Parse(line.Substring(line.IndexOf("background-filter=") + 18).Trim());
        }

        /// <summary>
        /// Paint of the draw brush's grey within two pixels of (x, y), rather than the white
        /// background or the grid's thin lines.
        /// </summary>
        public static bool PaintedNear(SKBitmap bitmap, int x, int y)
        {
            for (int dy = -2; dy <= 2; dy++)
            {
                for (int dx = -2; dx <= 2; dx++)
                {
                    SKColor color = bitmap.GetPixel(x + dx, y + dy);
                    if (color.Alpha > 128 && color.Red < 120 && color.Green < 120)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}

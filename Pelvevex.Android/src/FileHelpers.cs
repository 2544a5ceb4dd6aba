using System;
using System.IO;
using System.Threading.Tasks;

using Android.Content;

using SkiaSharp;

namespace Pelvevex.Android
{
    /// <summary>
    /// Where the gallery keeps its database and images, and where exported images go.
    /// </summary>
    public static class FileHelpers
    {
        static string internalFolder;

        public static void Init(Context context)
        {
            internalFolder = context.FilesDir.AbsolutePath;
        }

        public static string GetDatabaseFileName()
        {
            return Path.Combine(internalFolder, "Gallery.db3");
        }

        /// <summary>
        /// One image per gallery item, PNG so that transparency survives.
        /// </summary>
        public static string GetInternalFileName(int id)
        {
            return Path.Combine(internalFolder, "Drawing" + id + ".png");
        }

        /// <summary>
        /// A new time-stamped name in the external pictures folder.
        /// </summary>
        public static string GetExternalStorageFileName(string extension)
        {
            string folder = global::Android.OS.Environment.GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryPictures).AbsolutePath;
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "Pelvevex_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "." + extension);
        }

        /// <summary>
        /// Encoded by the name's extension: JPEG for .jpg and .jpeg, PNG otherwise.
        /// </summary>
        public static void ExportBitmapToFile(string fileName, SKBitmap bitmap)
        {
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            SKEncodedImageFormat format = extension == ".jpg" || extension == ".jpeg" ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png;
            using (SKImage image = SKImage.FromBitmap(bitmap))
            using (SKData data = image.Encode(format, 95))
            using (FileStream stream = File.Create(fileName))
            {
                data.SaveTo(stream);
            }
        }

        /// <summary>
        /// The same off the UI thread; answers whether it worked.
        /// </summary>
        public static Task<bool> ExportBitmapToFileAsync(Context context, string fileName, SKBitmap bitmap)
        {
            return Task.Run(() =>
            {
                try
                {
                    ExportBitmapToFile(fileName, bitmap);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }
    }
}

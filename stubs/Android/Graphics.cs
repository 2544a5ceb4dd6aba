// Stands in for the Android platform: Android.Graphics and Android.Graphics.Drawables, as
// Mono.Android shapes them; bitmaps are SkiaSharp bitmaps.
using System;
using System.Globalization;
using System.IO;
using Android.Content.Res;
using Android.StandIn;
using SkiaSharp;

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b) : this(r, g, b, 255)
        {
        }

        public Color(int r, int g, int b, int a)
        {
            R = (byte)r;
            G = (byte)g;
            B = (byte)b;
            A = (byte)a;
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }

        public static Color Black => new Color(0, 0, 0);
        public static Color White => new Color(255, 255, 255);
        public static Color Gray => new Color(0x88, 0x88, 0x88);
        public static Color Transparent => new Color(0, 0, 0, 0);

        /// <summary>
        /// A colour written in a layout: #rrggbb or #aarrggbb.
        /// </summary>
        internal static Color Parse(string text)
        {
            uint argb = uint.Parse(text.TrimStart('#'), NumberStyles.HexNumber);
            return new Color((int)(argb >> 16) & 255, (int)(argb >> 8) & 255, (int)argb & 255, text.Length > 7 ? (int)(argb >> 24) : 255);
        }

        public override string ToString() => $"#{A:x2}{R:x2}{G:x2}{B:x2}";
    }

    public class PorterDuff : Java.Lang.Object
    {
        public enum Mode
        {
            Clear,
            Src,
            Dst,
            SrcOver,
            DstOver,
            SrcIn,
            DstIn,
            SrcOut,
            DstOut,
            SrcAtop,
            DstAtop,
            Xor,
        }
    }

    public class Bitmap : Java.Lang.Object
    {
        internal Bitmap(SKBitmap image)
        {
            Image = image;
        }

        internal SKBitmap Image { get; }

        /// <summary>
        /// The drawable it was decoded from, for the screen listing.
        /// </summary>
        internal string ResourceName { get; set; }

        public int Width => Image.Width;
        public int Height => Image.Height;

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            return new Bitmap(src.Image.Resize(new SKImageInfo(dstWidth, dstHeight), filter ? SKFilterQuality.Medium : SKFilterQuality.None));
        }
    }

    public static class BitmapFactory
    {
        public static Bitmap DecodeResource(Resources res, int id)
        {
            return new Bitmap(SKBitmap.Decode(Device.ResourceFile("drawable", id))) { ResourceName = Device.GetName(id) };
        }

        /// <summary>
        /// Null when the file is missing or no image.
        /// </summary>
        public static Bitmap DecodeFile(string pathName)
        {
            SKBitmap image = File.Exists(pathName) ? SKBitmap.Decode(pathName) : null;
            return image == null ? null : new Bitmap(image);
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        /// <summary>
        /// The tint set last, as the screen listing shows it.
        /// </summary>
        internal Color? ColorFilter { get; private set; }

        /// <summary>
        /// The mode is ignored in this stub and only the colour is kept for the screen listing,
        /// unlike Android, which builds a PorterDuff colour filter from both and uses it to tint
        /// what the drawable draws.
        /// </summary>
        public void SetColorFilter(Color color, PorterDuff.Mode mode)
        {
            ColorFilter = color;
        }
    }

    public class BitmapDrawable : Drawable
    {
        public BitmapDrawable()
        {
        }

        internal BitmapDrawable(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        internal Bitmap Bitmap { get; }
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color)
        {
            Color = color;
        }

        public Color Color { get; }
    }
}

using System.Collections.Generic;
using System.IO;
using System.Text;
using SkiaSharp;
using Xunit;

namespace Pelvevex.Tests
{
    /// <summary>
    /// Drawing.FloodFill: which pixels a fill reaches from its seeds; Drawing.FromStream on what is no image.
    /// </summary>
    public class DrawingTests
    {
        [Fact]
        public void FloodFillReachesConnectedPixelsWithinToleranceAndStopsAtBordersAndTheBitmapEdge()
        {
            // '#' opaque border, '=' a colour just beyond the tolerance, '~' one just within it,
            // 'o' transparent pixels the fill must reach, '.' transparent pixels it must not. The
            // top left pixel is closed off by a border that only touches the rest diagonally.
            string[] map =
            {
                "o#.#oooooooo#...",
                "#..#o######o#...",
                "...#o#~~~~#o#...",
                "...#o#o##o#o#...",
                "...#ooo#~o=oo#..",
                "...##########...",
                "=====...........",
                "oooo=....####...",
                "o=oo=....#oo#...",
                "oooo=....####...",
            };
            var drawing = new Drawing(map[0].Length, map.Length);
            for (int y = 0; y < map.Length; y++)
            {
                for (int x = 0; x < map[y].Length; x++)
                {
                    char c = map[y][x];
                    if (c != '.' && c != 'o')
                    {
                        byte alpha = c == '#' ? (byte)255 : c == '=' ? (byte)101 : (byte)100;
                        drawing.Bitmap.SetPixel(x, y, new SKColor(0, 0, 0, alpha));
                    }
                }
            }
            SKColor fill = new SKColor(200, 30, 40);

            drawing.FloodFill(new List<SKPoint>
            {
                new SKPoint(0.5f, 0.5f), new SKPoint(4.5f, 0.5f), new SKPoint(2.2f, 8.7f), new SKPoint(11.5f, 8.5f),
                // A seed on a pixel of another colour fills nothing, as do seeds off the bitmap.
                new SKPoint(4.5f, 7.5f), new SKPoint(-1, 1), new SKPoint(1, -0.5f), new SKPoint(16, 1), new SKPoint(1, 10),
            }, new SKColor(0, 0, 0, 0), fill, 100);

            for (int y = 0; y < map.Length; y++)
            {
                for (int x = 0; x < map[y].Length; x++)
                {
                    SKColor pixel = drawing.Bitmap.GetPixel(x, y);
                    bool filled = map[y][x] == 'o' || map[y][x] == '~';
                    Assert.True(filled == (pixel == fill), $"pixel ({x}, {y}) '{map[y][x]}' is {pixel}");
                }
            }
        }

        [Fact]
        public void FromStreamGivesNullForBytesThatAreNoImage()
        {
            using (var stream = new MemoryStream(Encoding.ASCII.GetBytes("not an image")))
            {
                Assert.Null(Drawing.FromStream(stream));
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using Xunit;

namespace Pelvevex.Tests
{
    /// <summary>
    /// Each symmetry maps a point to the copies its kind implies, worked out here from plain geometry.
    /// </summary>
    public class SymmetryTests
    {
        private static readonly SKPoint Size = new SKPoint(600, 500);
        private static readonly SKPoint[] ControlPoints = { new SKPoint(300, 250), new SKPoint(336, 235), new SKPoint(290, 200) };
        private static readonly SKPoint Point = new SKPoint(231, 318);

        [Theory]
        [InlineData(typeof(MirrorSymmetry), 1, true, null)]
        [InlineData(typeof(RotationSymmetry), 5, false, null)]
        [InlineData(typeof(Kaleidoscope2Symmetry), 5, true, null)]
        [InlineData(typeof(Kaleidoscope3Symmetry), 3, true, "hexagons")]
        [InlineData(typeof(HexagonsRotation6Symmetry), 6, false, "hexagons")]
        [InlineData(typeof(HexagonsRotation3Symmetry), 3, false, "hexagons")]
        [InlineData(typeof(HexagonsSymmetry), 1, false, "hexagons")]
        [InlineData(typeof(SquaresRotationSymmetry), 4, false, "squares")]
        [InlineData(typeof(SquaresKaleidoscopeSymmetry), 4, true, "squares")]
        [InlineData(typeof(TilesSymmetry), 1, false, "tiles")]
        public void PointIsCopiedByTheTurnsMirrorAndLatticeOfItsKind(Type type, int turns, bool mirror, string lattice)
        {
            SymmetryDescriptor descriptor = new ViewModel().Symmetries.Single(d => d.Type == type);
            Symmetry symmetry = descriptor.Create(Size);
            // Only Rotation and 2-Mirror Kaleidoscope follow NFoldRotation; the others keep their own fold.
            symmetry.NFoldRotation = 5;
            symmetry.SetControlPoints(ControlPoints.Take(descriptor.ControlPointsCount));
            List<SKPoint> copies = symmetry.ApplySymmetryToPoint(Point);

            // The turns about control point 0, of the point and (if mirrored) of its image across the
            // line through control points 0 and 1.
            SKPoint origin = ControlPoints[0];
            SKPoint v = ControlPoints[1] - origin;
            SKPoint r = Point - origin;
            double along = (r.X * v.X + r.Y * v.Y) / (v.X * v.X + v.Y * v.Y);
            var mirrored = new SKPoint((float)(2 * along * v.X - r.X), (float)(2 * along * v.Y - r.Y));
            var images = new List<SKPoint>();
            foreach (SKPoint start in mirror ? new[] { r, mirrored } : new[] { r })
            {
                for (int k = 0; k < turns; k++)
                {
                    images.Add(origin + Turn(start, 360.0 * k / turns, 1));
                }
            }

            if (lattice == null)
            {
                Assert.Equal(images.Count, copies.Count);
                foreach (SKPoint image in images)
                {
                    Assert.Contains(copies, c => Near(c, image));
                }
                return;
            }

            // The tilings also translate those by their lattice. Hexagon cells are spanned by two
            // vectors sqrt(3) times as long as the control vector, 30 degrees either side of it;
            // squares by the control vector and its quarter turn; tiles by the vectors to control
            // points 1 and 2.
            SKPoint b0 = lattice == "hexagons" ? Turn(v, 30, Math.Sqrt(3)) : v;
            SKPoint b1 = lattice == "hexagons" ? Turn(v, -30, Math.Sqrt(3))
                : lattice == "squares" ? Turn(v, 90, 1) : ControlPoints[2] - origin;
            // Every such copy inside the drawing is made, and none far outside it.
            var drawing = new SKRect(0, 0, Size.X, Size.Y);
            float cell = b0.Length + b1.Length;
            SKRect outer = SKRect.Inflate(drawing, 2 * cell, 2 * cell);
            foreach (SKPoint copy in copies)
            {
                Assert.True(outer.Contains(copy), $"{copy} lies far outside the drawing");
                Assert.Contains(images, image => IsLatticeVector(copy - image, b0, b1));
            }
            foreach (SKPoint image in images)
            {
                for (int i = -20; i <= 20; i++)
                {
                    for (int j = -20; j <= 20; j++)
                    {
                        SKPoint translated = image + b0.Multiply(i) + b1.Multiply(j);
                        if (drawing.Contains(translated))
                        {
                            Assert.Contains(copies, c => Near(c, translated));
                        }
                    }
                }
            }
        }

        private static SKPoint Turn(SKPoint vector, double degrees, double scale)
        {
            double a = degrees * Math.PI / 180;
            return new SKPoint((float)(scale * (vector.X * Math.Cos(a) - vector.Y * Math.Sin(a))),
                (float)(scale * (vector.X * Math.Sin(a) + vector.Y * Math.Cos(a))));
        }

        private static bool IsLatticeVector(SKPoint d, SKPoint b0, SKPoint b1)
        {
            double det = b0.X * b1.Y - b1.X * b0.Y;
            double i = Math.Round((d.X * b1.Y - b1.X * d.Y) / det);
            double j = Math.Round((b0.X * d.Y - d.X * b0.Y) / det);
            return Near(d, new SKPoint((float)(i * b0.X + j * b1.X), (float)(i * b0.Y + j * b1.Y)));
        }

        private static bool Near(SKPoint a, SKPoint b)
        {
            return (a - b).Length < 0.05f;
        }
    }
}

/*
 * Turns two points into a square lattice. The second base vector is the first rotated 90° about
 * points[0], so the two are equal in length and perpendicular; SOTranslation does the rest.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Pelvevex
{
    public class SOSquareTranslation : SOTranslation
    {
        public SOSquareTranslation(SKPoint size)
            : base(size)
        {
        }

        public override void Init(IReadOnlyList<SKPoint> points, int nFold = 0)
        {
            SKMatrix rot90 = SKMatrix.MakeRotation((float) (Math.PI / 2), points[0].X, points[0].Y);
            List<SKPoint> pts = new List<SKPoint>() {points[0], points[1], rot90.MapPoint(points[1])};
            base.Init(pts, 0);
        }
    }
}

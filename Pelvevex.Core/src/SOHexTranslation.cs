/*
 * Turns the parallelogram lattice of SOTranslation into a hexagonal one. From a centre point and a
 * second point it derives two equal base vectors 60° apart. It can then draw the hexagon edges
 * around every lattice point, or an inset of lines inside each cell. All lattice state (origin,
 * base vectors, visible cells) lives in the base class and is rebuilt by Init.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Pelvevex
{
    public class SOHexTranslation : SOTranslation
    {
        public enum GridType
        {
            Hexagons,
            Triangles,
            Parallelograms
        }

        public SOHexTranslation(SKPoint size)
            : base(size)
        {
        }

        public override void Init(IReadOnlyList<SKPoint> points, int nFold = 0)
        {
            // Each base vector is d plus d rotated by ±60°, where d = points[1] − points[0]. For
            // example, d = (1, 0) gives the base vectors (1.5, 0.866) and (1.5, −0.866), both of
            // length √3 and 60° apart. points[1] then becomes a hexagon vertex at distance |d|
            // from the centre points[0].
            List<SKPoint> points2 = new List<SKPoint>()
            {
                points[0]
            };

            SKMatrix m60 = SKMatrix.MakeRotation((float) (Math.PI / 3), points[0].X, points[0].Y);
            points2.Add(points[1] + m60.MapPoint(points[1]) - points[0]);
            SKMatrix m_60 = SKMatrix.MakeRotation(-(float) (Math.PI / 3), points[0].X, points[0].Y);
            points2.Add(points[1] + m_60.MapPoint(points[1]) - points[0]);
            base.Init(points2, 0);
        }

        /// <summary>
        /// Connects grid points with segments over the screen area.
        /// </summary>
        public override List<Tuple<SKPoint, SKPoint>> ComputeGridLines()
        {
            List<Tuple<SKPoint, SKPoint>> gridLines = new List<Tuple<SKPoint, SKPoint>>();

            // v3 = (b0 + b1)/3 and v32 = 2·v3 are the two hexagon vertices inside each cell. vm13
            // and vm31 are the other two neighbours of vertex v3. With the example base from Init:
            // v3 = (1, 0), v32 = (2, 0), vm13 = (0.5, −0.866) and vm31 = (0.5, 0.866), each at
            // distance 1 from v3.
            SKPoint v3 = Geometry.Divide(TranslationBase[0] + TranslationBase[1], 3);
            SKPoint v32 = Geometry.Multiply(v3, 2);
            SKPoint vm13 = TranslationBase[1] + Geometry.Multiply(v3, -1);
            SKPoint vm31 = TranslationBase[0] + Geometry.Multiply(v3, -1);

            var limits = GetTranslationLimits();

            for (int i = limits.Item1; i <= limits.Item2; i++)
                for (int j = limits.Item3; j <= limits.Item4; j++)
                {
                    // Every hexagon edge joins a v3-type vertex to a v32-type one, so drawing the
                    // three edges at each pt + v3 draws every edge in range once. The segments are
                    // not clipped to the view.
                    SKPoint pt = TranslationOrigin + Geometry.Multiply(TranslationBase[0], i) + Geometry.Multiply(TranslationBase[1], j);
                    gridLines.Add(Tuple.Create(pt + v3, pt + v32));
                    gridLines.Add(Tuple.Create(pt + v3, pt + vm13));
                    gridLines.Add(Tuple.Create(pt + v3, pt + vm31));
                }

            return gridLines;
        }

        /// <summary>
        /// Draws per-cell inset lines for the chosen grid type. GridType.Hexagons matches neither
        /// branch, so it returns an empty list.
        /// </summary>
        public List<Tuple<SKPoint, SKPoint>> ComputeGridLinesInset(GridType gridType)
        {
            List<Tuple<SKPoint, SKPoint>> gridLines = new List<Tuple<SKPoint, SKPoint>>();

            SKPoint v3 = Geometry.Divide(TranslationBase[0] + TranslationBase[1], 3);
            SKPoint v32 = Geometry.Multiply(v3, 2);


            // Mapping the origin gives one lattice point per cell kept by Init, because the origin
            // reduces to a zero offset.
            var gridPoints = ApplyToPoint(TranslationOrigin);
            foreach (var pt in gridPoints)
            {
                if (gridType == GridType.Triangles)
                {
                    // Joins each interior vertex to the three lattice points around it (v3 to pt,
                    // pt+b0 and pt+b1; v32 to pt+b0, pt+b1 and pt+b0+b1), which splits the
                    // hexagons into triangles.
                    gridLines.Add(Tuple.Create(pt, pt + v3));
                    gridLines.Add(Tuple.Create(pt + v3, pt + TranslationBase[0]));
                    gridLines.Add(Tuple.Create(pt + v3, pt + TranslationBase[1]));
                    gridLines.Add(Tuple.Create(pt + v32, pt + TranslationBase[0]));
                    gridLines.Add(Tuple.Create(pt + v32, pt + TranslationBase[1]));
                    gridLines.Add(Tuple.Create(pt + v32, pt + TranslationBase[1] + TranslationBase[0]));
                }
                else if (gridType == GridType.Parallelograms)
                {
                    // The Parallelograms type draws only the v32 half of the triangle set.
                    gridLines.Add(Tuple.Create(pt + v32, pt + TranslationBase[0]));
                    gridLines.Add(Tuple.Create(pt + v32, pt + TranslationBase[1]));
                    gridLines.Add(Tuple.Create(pt + v32, pt + TranslationBase[1] + TranslationBase[0]));
                }
            }


            return gridLines;
        }
    }
}

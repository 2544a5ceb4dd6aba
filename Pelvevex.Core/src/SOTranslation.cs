/*
 * Replicates a point over a parallelogram lattice limited to a view of the given size. Init fixes
 * the origin and two base vectors, builds the inverse matrix that converts screen offsets into
 * lattice coordinates, and records a translation for each cell whose corner rectangle touches the
 * view. ApplyToPoint folds a point into the base cell and then applies those translations.
 * ApplyToVector repeats the vector once per cell, and the grid methods draw lattice lines across
 * the view. Init must run first, because before it the cell list is empty and the base vectors are
 * zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace Pelvevex
{
    public class SOTranslation : SymmetryOperationBase
    {
        /// <summary>
        /// Returns the translation base vectors.
        /// </summary>
        public IReadOnlyList<SKPoint> TranslationBase
        {
            get => translationBase;
        }

        /// <summary>
        /// For each visible cell this holds its corner origin + i·b0 + j·b1, not its midpoint.
        /// </summary>
        public IReadOnlyList<SKPoint> CellCenters
        {
            get => cellCenters;
        }

        public SKPoint TranslationOrigin
        {
            get => translationsOrigin;
        }

        protected SKPoint[] translationBase = new SKPoint[2];
        protected SKPoint translationsOrigin = new SKPoint();
        /// <summary>
        /// Inverse of the base matrix: it maps an offset from the origin to (i, j) lattice
        /// coordinates, where whole numbers fall on cell corners.
        /// </summary>
        protected SKMatrix coordinateTransform = SKMatrix.MakeIdentity();
        List<SKPoint> cellCenters = new List<SKPoint>();
        /// <summary>
        /// Kept parallel to cellCenters: entry k translates the base cell onto cell k.
        /// </summary>
        List<SKMatrix> cellTranslations = new List<SKMatrix>();


        public SOTranslation(SKPoint size)
            : base(size)
        {
        }

        /// <summary>
        /// Initializes the translations. The points define a parallelogram with origin points[0] and the corners points[1] and points[2].
        /// </summary>
        public override void Init(IReadOnlyList<SKPoint> points, int nFold = 0)
        {
            cellCenters.Clear();
            cellTranslations.Clear();

            translationsOrigin = points[0];
            translationBase[0] = points[1] - points[0];
            translationBase[1] = points[2] - points[0];

            SKRect visibleRect = new SKRect(0, 0, size.X, size.Y);
            // The columns of m are the base vectors, so m maps lattice coordinates (u, v) to u·b0
            // + v·b1. Setting Persp2 = 1 and leaving the other perspective and translation terms
            // at zero keeps it affine. The inversion has to happen before GetTranslationLimits,
            // which reads coordinateTransform.
            SKMatrix m = new SKMatrix();
            m.ScaleX = translationBase[0].X;
            m.SkewY = translationBase[0].Y;
            m.SkewX = translationBase[1].X;
            m.ScaleY = translationBase[1].Y;
            m.Persp2 = 1;
            m.TryInvert(out coordinateTransform);

            var limits = GetTranslationLimits();

            for (int i = limits.Item1; i <= limits.Item2; i++)
                for (int j = limits.Item3; j <= limits.Item4; j++)
                {
                    SKPoint pt = points[0] + Geometry.Multiply(translationBase[0], i) + Geometry.Multiply(translationBase[1], j);
                    // A cell is kept only if the rectangle built from its four corners meets the
                    // view, so some indices in the range produce no translation.
                    if (visibleRect.IntersectsWith(Geometry.CreateRectFromPoints(pt, pt + translationBase[0], pt + translationBase[1], pt + translationBase[0] + translationBase[1])))
                    {
                        cellCenters.Add(pt);
                        // This equals pt − points[0]; for i = j = 0 it is the identity.
                        cellTranslations.Add(
                            SKMatrix.MakeTranslation(
                                i * translationBase[0].X + j * translationBase[1].X,
                                i * translationBase[0].Y + j * translationBase[1].Y));
                    }
                        
                }
        }

        /// <summary>
        /// Returns the range of cell indices that covers the view in the unit parallelogram basis.
        /// </summary>
        public Tuple<int, int, int, int> GetTranslationLimits()
        {
            // Maps the four view corners into lattice coordinates and floors them. Each returned
            // range runs inclusively from the lowest index to the highest plus one. For example,
            // with origin (0, 0), base (50, 0) and (0, 50), and a 100×100 view, the corner indices
            // are 0 and 2 on both axes, so both ranges are 0..3.
            List<int> x = new List<int>();
            List<int> y = new List<int>();
            SKPoint[] pt = new SKPoint[]
            {
                new SKPoint(0, 0), new SKPoint(0, size.Y), new SKPoint(size.X, 0),
                new SKPoint(size.X, size.Y),
            };

            foreach (var p in pt)
            {
                SKPoint ptrans = coordinateTransform.MapPoint(p - translationsOrigin);
                x.Add((int) (Math.Floor(ptrans.X)));
                y.Add((int) (Math.Floor(ptrans.Y)));
            }

            return Tuple.Create(x.Min(), x.Max() + 1, y.Min(), y.Max() + 1);
        }

        private int FindCellIndex(SKPoint point)
        {
            // Scans all stored corners for the nearest one by squared distance. On a tie the
            // earlier cell wins, and an empty list gives −1.
            int index = -1;
            float minDistance = float.MaxValue;
            for (int i = 0; i < cellCenters.Count(); i++)
            {
                float d = Geometry.LengthSquared(point - cellCenters[i]);
                if (d < minDistance)
                {
                    index = i;
                    minDistance = d;
                }
            }

            return index;
        }

        public override SKPoint GetReducedPoint(SKPoint point)
        {
            // Subtracts whole base vectors equal to the floored lattice coordinates, which leaves
            // an offset from the origin with coordinates in [0, 1). With the base from the limits
            // example, the point (120, −30) has coordinates (2.4, −0.6), floors to (2, −1), and
            // reduces to (20, 20).
            SKPoint reducedPoint = point - translationsOrigin;
            SKPoint transformedPoint = coordinateTransform.MapPoint(reducedPoint);
            return reducedPoint - Geometry.Multiply(translationBase[0], (int) (Math.Floor(transformedPoint.X)))
                - Geometry.Multiply(translationBase[1], (int) (Math.Floor(transformedPoint.Y)));
        }

        public override List<SKPoint> ApplyToPoint(SKPoint point)
        {
            List<SKPoint> points = new List<SKPoint>();

            SKPoint reducedPoint = GetReducedPoint(point);
            // The reduced offset is placed back at the origin and then moved by each kept cell's
            // translation. This gives one absolute copy per cell, in Init order.
            foreach (var ct in cellTranslations)
            {
                points.Add(ct.MapPoint(reducedPoint + translationsOrigin));
            }

            return points;
        }

        public override List<SKPoint> ApplyToVector(SKPoint vector)
        {
            List<SKPoint> vectors = new List<SKPoint>();
            // Translations do not change vectors; repeating the vector keeps the list the same
            // length as ApplyToPoint's, one entry per cell.
            vectors.AddRange(Enumerable.Repeat(vector, cellTranslations.Count));
            return vectors;
        }

        public override List<Tuple<SKPoint, SKPoint>> ComputeGridLines()
        {
            return ComputeGridLinesFromOriginAndBase(TranslationOrigin, TranslationBase);
        }

        /// <summary>
        /// Draws the two families of lattice lines across the view: lines parallel to base[1]
        /// through origin + i·base[0], then lines parallel to base[0] through origin + j·base[1].
        /// Each pair of points goes through Geometry.GridLineEndPoints, and the result is kept only
        /// if it crosses the view. The index ranges come from Geometry.GetTranslationLimits, not
        /// from the instance method.
        /// </summary>
        public List<Tuple<SKPoint, SKPoint>> ComputeGridLinesFromOriginAndBase(SKPoint origin, IReadOnlyList<SKPoint> translationBase)
        {
            List<Tuple<SKPoint, SKPoint>> gridLines = new List<Tuple<SKPoint, SKPoint>>();
            SKRect viewRect = new SKRect(0, 0, size.X, size.Y);

            SKPoint linesOrigin = origin;
            SKPoint translatedPoint = origin + translationBase[0];
            SKPoint translatedPoint2 = origin + translationBase[1];

            var limits = Geometry.GetTranslationLimits(translationBase[0], translationBase[1], origin, size);
            for (int i = limits.Item1; i <= limits.Item2; i++)
            {
                SKPoint p1 = new SKPoint(linesOrigin.X + i * translationBase[0].X, linesOrigin.Y + i * translationBase[0].Y);
                SKPoint p2 = new SKPoint(translatedPoint2.X + i * translationBase[0].X, translatedPoint2.Y + i * translationBase[0].Y);
                var ep = Geometry.GridLineEndPoints(p1, p2, size);
                if (Geometry.IntersectsSegment(viewRect, ep.Item1, ep.Item2))
                    gridLines.Add(ep);
            }
            for (int j = limits.Item3; j <= limits.Item4; j++)
            {
                SKPoint p1 = new SKPoint(linesOrigin.X + j * translationBase[1].X, linesOrigin.Y + j * translationBase[1].Y);
                SKPoint p2 = new SKPoint(translatedPoint.X + j * translationBase[1].X, translatedPoint.Y + j * translationBase[1].Y);
                var ep = Geometry.GridLineEndPoints(p1, p2, size);
                if (Geometry.IntersectsSegment(viewRect, ep.Item1, ep.Item2))
                    gridLines.Add(ep);
            }

            return gridLines;
        }
    }
}

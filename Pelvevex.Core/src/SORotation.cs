/*
 * Produces n-fold rotational copies about a centre point. Init takes the centre and a second
 * point, and the NFold setter rebuilds a single 2π/n rotation matrix that is applied repeatedly.
 * Points and vectors come back as lists that start with the input. Grid lines are segments from
 * the centre to each rotated copy of the second point.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Pelvevex
{
    public class SORotation : SymmetryOperationBase
    {
        public int NFold
        {
            get => nFold;
            // The matrix is built around the current rotationOrigin, so the origin must be set
            // before NFold; Init keeps that order.
            set
            {
                nFold = value;
                transformationMatrix
                    = SKMatrix.MakeRotation((float) (Math.PI * 2 / nFold), rotationOrigin.X, rotationOrigin.Y);
            }
        }

        protected SKPoint rotationBase = new SKPoint();
        protected SKPoint rotationOrigin = new SKPoint();
        /// <summary>
        /// Until NFold is set this stays 0 and the matrix stays the identity, so the apply methods
        /// return only their input.
        /// </summary>
        int nFold = 0;
        SKMatrix transformationMatrix = SKMatrix.MakeIdentity();

        public SORotation(SKPoint size)
            : base(size)
        {
            // Defaults to the middle of the view with a unit base; Init replaces both.
            rotationOrigin = Geometry.Divide(size, 2);
            rotationBase = new SKPoint(1.0f, 0);
        }

        public override void Init(IReadOnlyList<SKPoint> points, int nFold)
        {
            rotationOrigin = points[0];
            rotationBase = points[1] - points[0];
            NFold = nFold;
        }

        public override List<SKPoint> ApplyToPoint(SKPoint point)
        {
            List<SKPoint> points = new List<SKPoint>() {point};
            SKPoint current = point;
            // Each pass rotates the previous copy once more, so copy k is turned by k·2π/n; for
            // example, n = 4 gives 0°, 90°, 180° and 270°. When n ≤ 1 the list holds only the
            // input.
            for (int i = 1; i < nFold; i++)
            {
                current = transformationMatrix.MapPoint(current);
                points.Add(current);
            }

            return points;
        }

        public override List<SKPoint> ApplyToVector(SKPoint vector)
        {
            List<SKPoint> vectors = new List<SKPoint>() {vector};
            SKPoint current = vector;
            for (int i = 1; i < nFold; i++)
            {
                // MapVector applies only the linear part, so vectors turn without being shifted by
                // the centre.
                current = transformationMatrix.MapVector(current.X, current.Y);
                vectors.Add(current);
            }

            return vectors;
        }

        public override List<Tuple<SKPoint, SKPoint>> ComputeGridLines()
        {
            List<Tuple<SKPoint, SKPoint>> gridLines = new List<Tuple<SKPoint, SKPoint>>();

            var ptMapped = ApplyToPoint(rotationOrigin + rotationBase);
            foreach (var pt in ptMapped)
            {
                gridLines.Add(Tuple.Create(rotationOrigin, pt));
            }

            return gridLines;
        }

        public override List<SKPoint> GetRotationCenters()
        {
            return new List<SKPoint>() {rotationOrigin};
        }
    }
}

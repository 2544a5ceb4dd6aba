/*
 * Extends SORotation with a reflection across the line through the two Init points. For n = NFold
 * the result is n rotated copies of the input followed by n rotated copies of its mirror image.
 * ComputeGridLines calls this overridden ApplyToPoint, so the grid rays follow the same doubling.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Pelvevex
{
    public class SOMirrorRotation : SORotation
    {
        public SOMirrorRotation(SKPoint size)
            : base(size)
        {
        }

        SKMatrix reflectionMatrix = SKMatrix.MakeIdentity();

        public override void Init(IReadOnlyList<SKPoint> points, int nFold)
        {
            base.Init(points, nFold);
            // Set after base.Init. The mirror line passes through the rotation centre, so
            // reflection and rotation share that point.
            reflectionMatrix = Geometry.MakeReflectionMatrix(points[0], points[1]);
        }

        public override List<SKPoint> ApplyToPoint(SKPoint point)
        {
            List<SKPoint> points = base.ApplyToPoint(point);
            points.AddRange(base.ApplyToPoint(reflectionMatrix.MapPoint(point)));
            return points;
        }

        public override List<SKPoint> ApplyToVector(SKPoint vector)
        {
            List<SKPoint> vectors = base.ApplyToVector(vector);
            vectors.AddRange(base.ApplyToVector(reflectionMatrix.MapVector(vector.X, vector.Y)));
            return vectors;
        }

        public override List<Tuple<SKPoint, SKPoint>> ComputeGridLines()
        {
            List<Tuple<SKPoint, SKPoint>> gridLines = new List<Tuple<SKPoint, SKPoint>>();

            // This is half a rotation step, π/NFold. Together with the full-step images, the rays
            // land on every multiple of π/NFold from the base direction, for example every 45°
            // when NFold = 4.
            SKMatrix transformationMatrix =
                SKMatrix.MakeRotation((float) (Math.PI / NFold), rotationOrigin.X, rotationOrigin.Y);

            var ptMapped = ApplyToPoint(rotationOrigin + rotationBase);
            ptMapped.AddRange(ApplyToPoint(transformationMatrix.MapPoint(rotationOrigin + rotationBase)));

            foreach (var pt in ptMapped)
            {
                gridLines.Add(Tuple.Create(rotationOrigin, pt));
            }

            return gridLines;
        }
    }
}

/*
 * Combines NFoldRotation-fold rotation about the first control point with reflection across the
 * line through both control points. Each input therefore yields 2×NFoldRotation images: first the
 * rotated copies of the point, then the rotated copies of its mirror image. The grid is drawn as
 * rays from the centre and is rebuilt on every update.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Pelvevex
{
    public class Kaleidoscope2Symmetry : Symmetry
    {
        readonly SOMirrorRotation mirrorRotations;

        public Kaleidoscope2Symmetry(SKPoint size)
            : base(size)
        {
            this.mirrorRotations = new SOMirrorRotation(size);
        }

        public static SymmetryDescriptor Descriptor = new SymmetryDescriptor()
        {
            Type = typeof(Kaleidoscope2Symmetry),
            Category = SymmetryCategory.Basic,
            Title = "2-Mirror Kaleidoscope",
            IconName = "SymmetryKaleidoscope2",
            ControlPointsCount = 2,
            HasRotation = true
        };

        public override void UpdateGridAndTransformation()
        {
            mirrorRotations.Init(ControlPoints, NFoldRotation);
            ClearGridLines();
            // Each tuple is (centre, image point). AddGridRays keeps the centre and replaces the
            // end with Geometry.GridRayEndPoint of the pair.
            AddGridRays(mirrorRotations.ComputeGridLines());
        }

        public override List<SKPoint> ApplySymmetryToPoint(SKPoint point)
        {
            return mirrorRotations.ApplyToPoint(point);
        }

        public override List<SKPoint> ApplySymmetryToVector(SKPoint vector)
        {
            return mirrorRotations.ApplyToVector(vector);
        }
    }
}

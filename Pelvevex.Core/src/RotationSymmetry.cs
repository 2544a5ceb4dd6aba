/*
 * Rotates each point NFoldRotation times about the first control point using an SORotation. Each
 * update rebuilds it with the current fold count. It then draws a ray from the centre through
 * every rotated copy of the second control point and records the centre as the single rotation
 * centre.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Pelvevex
{
    public class RotationSymmetry : Symmetry
    {
        readonly SORotation rotations;

        public RotationSymmetry(SKPoint size)
            : base(size)
        {
            this.rotations = new SORotation(size);
        }

        public static SymmetryDescriptor Descriptor = new SymmetryDescriptor()
        {
            Type = typeof(RotationSymmetry),
            Category = SymmetryCategory.Basic,
            Title = "Rotation",
            IconName = "SymmetryRotation",
            ControlPointsCount = 2,
            HasRotation = true
        };

        public override void UpdateGridAndTransformation()
        {
            rotations.Init(ControlPoints, NFoldRotation);
            ClearGridLines();
            AddGridRays(rotations.ComputeGridLines());
            // This must come after ClearGridLines, which also empties the rotation centre list.
            AddRotationCenters(rotations.GetRotationCenters());
        }

        public override List<SKPoint> ApplySymmetryToPoint(SKPoint point)
        {
            return rotations.ApplyToPoint(point);
        }

        public override List<SKPoint> ApplySymmetryToVector(SKPoint vector)
        {
            return rotations.ApplyToVector(vector);
        }
    }
}

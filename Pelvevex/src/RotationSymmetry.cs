/*
 * N-fold rotation symmetry: SORotation is initialised with NFoldRotation and supplies the rays
 * drawn as the grid, the rotation centers, and every copy of a point or vector.
 */
using System.Collections.Generic;
using SkiaSharp;

namespace Pelvevex
{
    public class RotationSymmetry : Symmetry
    {
        readonly SORotation rotations;

        public RotationSymmetry(SKPoint size) : base(size)
        {
            rotations = new SORotation(size);
        }

        /// <summary>
        /// The NFoldRotation setter also calls this once control points exist, so a new fold count
        /// takes effect immediately.
        /// </summary>
        public override void UpdateGridAndTransformation()
        {
            rotations.Init(ControlPoints, NFoldRotation);
            ClearGridLines();
            AddGridRays(rotations.ComputeGridLines());
            // Added after ClearGridLines, which empties the centers as well.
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

        public static SymmetryDescriptor Descriptor = new SymmetryDescriptor
        {
            Type = typeof(RotationSymmetry),
            Category = SymmetryCategory.Basic,
            Title = "Rotation",
            IconName = "SymmetryRotation",
            ControlPointsCount = 2,
            HasRotation = true
        };
    }
}

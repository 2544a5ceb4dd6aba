/*
 * Two-mirror kaleidoscope: SOMirrorRotation is initialised with the base class's NFoldRotation,
 * supplies the rays drawn as the grid, and maps each point or vector to its mirrored and rotated
 * copies.
 */
using System.Collections.Generic;
using SkiaSharp;

namespace Pelvevex
{
    public class Kaleidoscope2Symmetry : Symmetry
    {
        readonly SOMirrorRotation mirrorRotations;

        public Kaleidoscope2Symmetry(SKPoint size) : base(size)
        {
            mirrorRotations = new SOMirrorRotation(size);
        }

        public override void UpdateGridAndTransformation()
        {
            // Init comes first so that the rays reflect the current control points and fold count.
            mirrorRotations.Init(ControlPoints, NFoldRotation);
            ClearGridLines();
            // Each pair becomes a ray from its first point, ended by GridRayEndPoint against the
            // canvas size.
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

        /// <summary>
        /// HasRotation marks that NFoldRotation applies to this symmetry.
        /// </summary>
        public static SymmetryDescriptor Descriptor = new SymmetryDescriptor
        {
            Type = typeof(Kaleidoscope2Symmetry),
            Category = SymmetryCategory.Basic,
            Title = "2-Mirror Kaleidoscope",
            IconName = "SymmetryKaleidoscope2",
            ControlPointsCount = 2,
            HasRotation = true
        };
    }
}

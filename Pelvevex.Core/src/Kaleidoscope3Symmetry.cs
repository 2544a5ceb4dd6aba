/*
 * Builds a kaleidoscope from a three-fold mirror-rotation group about the first control point,
 * repeated over a hexagonal lattice whose origin is that same point. A point is first folded into
 * the lattice's base cell and then mirrored and rotated there. The six resulting images are passed
 * to the translation's list variant. The grid shows the hexagon edges plus their triangle
 * subdivision.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Pelvevex
{
    public class Kaleidoscope3Symmetry : Symmetry
    {
        readonly SOHexTranslation hexTranslations;
        readonly SOMirrorRotation hexMirrorRotations;

        public Kaleidoscope3Symmetry(SKPoint size)
        : base(size)
        {
            this.hexMirrorRotations = new SOMirrorRotation(size);
            this.hexTranslations = new SOHexTranslation(size);
        }

        public static SymmetryDescriptor Descriptor = new SymmetryDescriptor()
        {
            Type = typeof(Kaleidoscope3Symmetry),
            Category = SymmetryCategory.Tiling,
            Title = "3-Mirror Kaleidoscope",
            IconName = "SymmetryKaleidoscope3",
            ControlPointsCount = 2
        };

        public override void UpdateGridAndTransformation()
        {
            // The fold count is fixed at 3, so NFoldRotation has no effect here and the
            // mirror-rotation step always gives six images.
            hexMirrorRotations.Init(ControlPoints, 3);
            hexTranslations.Init(ControlPoints);
            ClearGridLines();
            AddGridSegments(hexTranslations.ComputeGridLines());
            AddGridSegments(hexTranslations.ComputeGridLinesInset(SOHexTranslation.GridType.Triangles));
        }

        public override List<SKPoint> ApplySymmetryToPoint(SKPoint point)
        {
            // GetReducedPoint returns an offset from the lattice origin (ControlPoints[0]) that
            // lies inside the base parallelogram. Adding ControlPoints[0] turns it back into an
            // absolute position before it is rotated about that same point.
            var points = hexMirrorRotations.ApplyToPoint(hexTranslations.GetReducedPoint(point) + ControlPoints[0]);
            return hexTranslations.ApplyToPointList(points);
        }

        public override List<SKPoint> ApplySymmetryToVector(SKPoint vector)
        {
            // Vectors skip the reduction step because lattice translations leave vectors
            // unchanged.
            var vectors = hexMirrorRotations.ApplyToVector(vector);
            return hexTranslations.ApplyToVectorList(vectors);
        }
    }
}

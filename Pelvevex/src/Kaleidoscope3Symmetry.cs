/*
 * Three-mirror kaleidoscope tiled over a hexagonal lattice. A point is reduced by the hex
 * translation, offset by ControlPoints[0], mirrored and rotated threefold, and every result is
 * repeated across the lattice; vectors take the same path without the reduction. The grid is the
 * hex lattice plus a triangle inset, and unlike HexagonsRotation6Symmetry no rotation centers are
 * added.
 */
using System.Collections.Generic;
using SkiaSharp;

namespace Pelvevex
{
    public class Kaleidoscope3Symmetry : Symmetry
    {
        readonly SOHexTranslation hexTranslations;
        readonly SOMirrorRotation hexMirrorRotations;

        public Kaleidoscope3Symmetry(SKPoint size) : base(size)
        {
            hexMirrorRotations = new SOMirrorRotation(size);
            hexTranslations = new SOHexTranslation(size);
        }

        public override void UpdateGridAndTransformation()
        {
            // The fold count is fixed at 3, so setting NFoldRotation only re-runs this update with
            // the same value.
            hexMirrorRotations.Init(ControlPoints, 3);
            hexTranslations.Init(ControlPoints, 0);
            ClearGridLines();
            AddGridSegments(hexTranslations.ComputeGridLines());
            AddGridSegments(hexTranslations.ComputeGridLinesInset(SOHexTranslation.GridType.Triangles));
        }

        public override List<SKPoint> ApplySymmetryToPoint(SKPoint point)
        {
            var pointList = hexMirrorRotations.ApplyToPoint(hexTranslations.GetReducedPoint(point) + ControlPoints[0]);
            return hexTranslations.ApplyToPointList(pointList);
        }

        public override List<SKPoint> ApplySymmetryToVector(SKPoint vector)
        {
            var vectorList = hexMirrorRotations.ApplyToVector(vector);
            return hexTranslations.ApplyToVectorList(vectorList);
        }

        public static SymmetryDescriptor Descriptor = new SymmetryDescriptor
        {
            Type = typeof(Kaleidoscope3Symmetry),
            Category = SymmetryCategory.Tiling,
            Title = "3-Mirror Kaleidoscope",
            IconName = "SymmetryKaleidoscope3",
            ControlPointsCount = 2
        };
    }
}

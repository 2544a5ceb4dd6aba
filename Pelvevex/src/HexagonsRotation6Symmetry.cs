/*
 * Hexagonal tiling combined with n-fold rotation, 6 by default. An input point is reduced by the
 * hex translation, offset by ControlPoints[0], rotated into NRotations copies, and each copy is
 * then repeated across the lattice; vectors skip the reduction and offset.
 * UpdateGridAndTransformation must run before any mapping, so that both operations are initialised
 * from the current control points.
 */
using System.Collections.Generic;
using SkiaSharp;

namespace Pelvevex
{
    public class HexagonsRotation6Symmetry : Symmetry
    {
        protected readonly SOHexTranslation hexTranslations;
        protected readonly SORotation hexRotations;
        /// <summary>
        /// Subclasses change this in their constructor. It only takes effect when Init runs.
        /// </summary>
        protected int NRotations { get; set; } = 6;

        public HexagonsRotation6Symmetry(SKPoint size) : base(size)
        {
            hexRotations = new SORotation(size);
            hexTranslations = new SOHexTranslation(size);
        }

        public override void UpdateGridAndTransformation()
        {
            hexRotations.Init(ControlPoints, NRotations);
            hexTranslations.Init(ControlPoints, 0);

            // UpdateGrid calls ClearGridLines, which also empties the rotation centers, so the
            // centers must be added after it.
            UpdateGrid();

            AddRotationCenters(hexTranslations.CellCenters);
        }

        public virtual void UpdateGrid()
        {
            ClearGridLines();
            AddGridSegments(hexTranslations.ComputeGridLines());
            AddGridSegments(hexTranslations.ComputeGridLinesInset(SOHexTranslation.GridType.Triangles));
        }

        public override List<SKPoint> ApplySymmetryToPoint(SKPoint point)
        {
            var pointList = hexRotations.ApplyToPoint(hexTranslations.GetReducedPoint(point) + ControlPoints[0]);
            return hexTranslations.ApplyToPointList(pointList);
        }

        public override List<SKPoint> ApplySymmetryToVector(SKPoint vector)
        {
            var vectorList = hexRotations.ApplyToVector(vector);
            return hexTranslations.ApplyToVectorList(vectorList);
        }

        public static SymmetryDescriptor Descriptor = new SymmetryDescriptor
        {
            Type = typeof(HexagonsRotation6Symmetry),
            Category = SymmetryCategory.Tiling,
            Title = "Hexagons + Rotation (6)",
            IconName = "SymmetryHexagonsRotation6",
            ControlPointsCount = 2
        };
    }
}

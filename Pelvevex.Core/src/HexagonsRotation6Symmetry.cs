/*
 * Builds a hexagon tiling that has rotational symmetry inside each cell.
 * UpdateGridAndTransformation initializes both operations from the control points, then rebuilds
 * the grid and marks the cell centers as rotation centers. A point is reduced into the base cell
 * and shifted by the first control point. Each rotated copy is then spread over the tiling, so the
 * result holds every rotated copy in every translated cell.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Pelvevex
{
    public class HexagonsRotation6Symmetry : Symmetry
    {
        protected readonly SOHexTranslation hexTranslations;
        protected readonly SORotation hexRotations;
        
        /// <summary>
        /// Fold passed to hexRotations.Init; subclasses overwrite it in their constructor, and it
        /// is read only when UpdateGridAndTransformation runs.
        /// </summary>
        protected int NRotations { get; set; } = 6;

        public HexagonsRotation6Symmetry(SKPoint size): base(size)
        {
            hexRotations = new SORotation(size);
            hexTranslations = new SOHexTranslation(size);
        }

        public override void UpdateGridAndTransformation()
        {
            // Both operations must be initialized before UpdateGrid, which reads the translation
            // grid.
            hexRotations.Init(ControlPoints, NRotations);
            hexTranslations.Init(ControlPoints);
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
            // Apply rotation first
            List<SKPoint> points = hexRotations.ApplyToPoint(hexTranslations.GetReducedPoint(point) + ControlPoints[0]);
            // Then translation
            return hexTranslations.ApplyToPointList(points);
        }

        /// <summary>
        /// Vectors are neither reduced nor offset by ControlPoints[0], since they carry only a
        /// direction; the list is still ordered as rotation copies times translation copies.
        /// </summary>
        public override List<SKPoint> ApplySymmetryToVector(SKPoint vector)
        {
            // Apply rotation first
            List<SKPoint> vectors = hexRotations.ApplyToVector(vector);
            // Then translation
            return hexTranslations.ApplyToVectorList(vectors);
        }

        public static SymmetryDescriptor Descriptor = new SymmetryDescriptor()
        {
            Type = typeof(HexagonsRotation6Symmetry),
            Category = SymmetryCategory.Tiling,
            Title = "Hexagons + Rotation (6)",
            IconName = "SymmetryHexagonsRotation6",
            ControlPointsCount = 2
        };
    }
}

/*
 * Repeats a drawn point across a hexagonal lattice built from two control points, and hands every
 * geometric step to one SOHexTranslation. Symmetry.SetControlPoints calls
 * UpdateGridAndTransformation, which rebuilds the lattice before the grid is read. Until that
 * happens the translation holds no cells, so the apply methods return empty lists.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Pelvevex
{
    public class HexagonsSymmetry : Symmetry
    {
        readonly SOHexTranslation hexTranslations;

        public HexagonsSymmetry(SKPoint size)
            : base(size)
        {
            this.hexTranslations = new SOHexTranslation(size);
        }

        public static SymmetryDescriptor Descriptor = new SymmetryDescriptor()
        {
            Type = typeof(HexagonsSymmetry),
            Category = SymmetryCategory.Tiling,
            Title = "Hexagons",
            IconName = "SymmetryHexagons",
            ControlPointsCount = 2,
        };

        public override void UpdateGridAndTransformation()
        {
            ClearGridLines();
            hexTranslations.Init(ControlPoints);
            // These segments are appended without a view check. They come from the lattice cells
            // that cover the view.
            AddGridSegments(hexTranslations.ComputeGridLines());
        }

        public override List<SKPoint> ApplySymmetryToPoint(SKPoint point)
        {
            return hexTranslations.ApplyToPoint(point);
        }

        public override List<SKPoint> ApplySymmetryToVector(SKPoint vector)
        {
            return hexTranslations.ApplyToVector(vector);
        }
    }
}

/*
 * Pure hexagonal translation symmetry: SOHexTranslation is initialised from the control points on
 * each update and supplies both the grid and the copies of every point or vector.
 */
using System.Collections.Generic;
using SkiaSharp;

namespace Pelvevex
{
    public class HexagonsSymmetry : Symmetry
    {
        readonly SOHexTranslation hexTranslations;

        public HexagonsSymmetry(SKPoint size) : base(size)
        {
            hexTranslations = new SOHexTranslation(size);
        }

        public override void UpdateGridAndTransformation()
        {
            // The old lines are cleared before Init and the grid is rebuilt, so lines from the
            // previous control points do not remain.
            ClearGridLines();
            hexTranslations.Init(ControlPoints, 0);
            AddGridSegments(hexTranslations.ComputeGridLines());
        }

        public override List<SKPoint> ApplySymmetryToPoint(SKPoint point)
        {
            // Unlike the rotational hex tilings, the point goes to the translation without
            // reduction or offset.
            return hexTranslations.ApplyToPoint(point);
        }

        public override List<SKPoint> ApplySymmetryToVector(SKPoint vector)
        {
            return hexTranslations.ApplyToVector(vector);
        }

        public static SymmetryDescriptor Descriptor = new SymmetryDescriptor
        {
            Type = typeof(HexagonsSymmetry),
            Category = SymmetryCategory.Tiling,
            Title = "Hexagons",
            IconName = "SymmetryHexagons",
            ControlPointsCount = 2
        };
    }
}

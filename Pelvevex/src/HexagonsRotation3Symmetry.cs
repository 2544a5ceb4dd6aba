/*
 * Hexagonal tiling with threefold rotation: it reuses the sixfold parent's point and vector
 * mapping, but sets the rotation count to 3 and draws a parallelogram inset grid instead of
 * triangles.
 */
using SkiaSharp;

namespace Pelvevex
{
    public class HexagonsRotation3Symmetry : HexagonsRotation6Symmetry
    {
        public HexagonsRotation3Symmetry(SKPoint size) : base(size)
        {
            // Set after the base constructor has run; it is read only when
            // UpdateGridAndTransformation later calls Init on hexRotations.
            NRotations = 3;
        }

        public override void UpdateGrid()
        {
            ClearGridLines();
            AddGridSegments(hexTranslations.ComputeGridLines());
            AddGridSegments(hexTranslations.ComputeGridLinesInset(SOHexTranslation.GridType.Parallelograms));
        }

        public new static SymmetryDescriptor Descriptor = new SymmetryDescriptor
        {
            Type = typeof(HexagonsRotation3Symmetry),
            Category = SymmetryCategory.Tiling,
            Title = "Hexagons + Rotation (3)",
            IconName = "SymmetryHexagonsRotation3",
            ControlPointsCount = 2
        };
    }
}

/*
 * Reuses the hexagon tiling with rotations, but sets the rotation fold to three and draws
 * parallelogram inset lines where the six-fold version draws triangles.
 */
using SkiaSharp;

namespace Pelvevex
{
    public class HexagonsRotation3Symmetry : HexagonsRotation6Symmetry
    {
        public HexagonsRotation3Symmetry(SKPoint size) : base(size)
        {
            NRotations = 3;
        }

        public override void UpdateGrid()
        {
            ClearGridLines();
            AddGridSegments(hexTranslations.ComputeGridLines());
            AddGridSegments(hexTranslations.ComputeGridLinesInset(SOHexTranslation.GridType.Parallelograms));
        }

        /// <summary>
        /// Declared with new to hide the base class's static Descriptor, so each type exposes its
        /// own entry.
        /// </summary>
        public new static SymmetryDescriptor Descriptor = new SymmetryDescriptor()
        {
            Type = typeof(HexagonsRotation3Symmetry),
            Category = SymmetryCategory.Tiling,
            Title = "Hexagons + Rotation (3)",
            IconName = "SymmetryHexagonsRotation3",
            ControlPointsCount = 2
        };
    }
}

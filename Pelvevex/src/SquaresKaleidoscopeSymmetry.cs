/*
 * Square tiling with a fourfold mirror kaleidoscope: it keeps the parent's mapping, swaps in
 * SOMirrorRotation and adds diagonal grid lines. Its update adds no rotation centers.
 */
using SkiaSharp;

namespace Pelvevex
{
    public class SquaresKaleidoscopeSymmetry : SquaresRotationSymmetry
    {
        public SquaresKaleidoscopeSymmetry(SKPoint size) : base(size)
        {
            // Replaces the SORotation that the base constructor created; the field's
            // SymmetryOperationBase type allows this.
            rotations = new SOMirrorRotation(size);
        }

        public override void UpdateGridAndTransformation()
        {
            rotations.Init(ControlPoints, 4);
            translations.Init(ControlPoints, 0);

            UpdateGrid();
        }

        public override void UpdateGrid()
        {
            base.UpdateGrid();
            // Half-sum and half-difference of the base vectors. For bases (10,0) and (0,10), this
            // gives (5,5) and (5,-5), the square's diagonals.
            SKPoint[] tBase = 
                {
                    Geometry.Divide(translations.TranslationBase[0] + translations.TranslationBase[1], 2),
                    Geometry.Divide(translations.TranslationBase[0] - translations.TranslationBase[1], 2)
                };
            AddGridLines(translations.ComputeGridLinesFromOriginAndBase(translations.TranslationOrigin, tBase));
        }

        public new static SymmetryDescriptor Descriptor = new SymmetryDescriptor
        {
            Type = typeof(SquaresKaleidoscopeSymmetry),
            Category = SymmetryCategory.Tiling,
            Title = "Squares + Kaleidoscope",
            IconName = "SymmetrySquaresKaleidoscope",
            ControlPointsCount = 2
        };
    }
}

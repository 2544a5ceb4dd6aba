/*
 * Square tilings with four-fold symmetry in each cell. The rotation class initializes a rotation
 * and a square translation from the control points, then draws the main grid plus a second grid
 * shifted to the cell centers. The kaleidoscope subclass swaps in a mirror rotation, adds diagonal
 * grid lines and marks no rotation centers. Points are reduced into the base cell, offset by the
 * first control point, transformed by the cell operation, and each result is copied across the
 * tiling.
 */
using System.Collections.Generic;
using SkiaSharp;

namespace Pelvevex
{
    /// <summary>
    /// Square tiling + rotation by 90 degrees.
    /// </summary>
    public class SquaresRotationSymmetry : Symmetry
    {
        /// <summary>
        /// Supplies the tiling grid, cell centers, translation origin and base vectors that both
        /// grid methods read after Init.
        /// </summary>
        protected readonly SOSquareTranslation translations;

        // Rotations
        protected SymmetryOperationBase rotations;
        
        /// <summary>
        /// rotations starts as a plain rotation; a subclass may replace it after this constructor
        /// returns, which is why that field is not readonly.
        /// </summary>
        public SquaresRotationSymmetry(SKPoint size): base(size)
        {
            translations = new SOSquareTranslation(size);
            rotations = new SORotation(size);
        }

        /// <summary>
        /// The order matters: translations.Init sets TranslationOrigin and TranslationBase, which
        /// UpdateGrid reads.
        /// </summary>
        public override void UpdateGridAndTransformation()
        {
            rotations.Init(ControlPoints, 4);
            translations.Init(ControlPoints);
            UpdateGrid();
            AddRotationCenters(translations.CellCenters);
        }

        public virtual void UpdateGrid()
        {
            ClearGridLines();
            AddGridLines(translations.ComputeGridLines());

            // Add secondary grid
            SKPoint origin = translations.TranslationOrigin + Geometry.Divide(translations.TranslationBase[0] + translations.TranslationBase[1], 2f);
            // The origin moves by half the sum of the two base vectors, to the cell center. With
            // origin (0,0) and bases (100,0) and (0,100), the second grid starts at (50,50).
            AddGridLines(translations.ComputeGridLinesFromOriginAndBase(origin, translations.TranslationBase));
        }

        /// <summary>
        /// Output holds each rotated copy followed across every translation, as ApplyToPointList
        /// concatenates per input point.
        /// </summary>
        public override List<SKPoint> ApplySymmetryToPoint(SKPoint point)
        {
            // Apply rotation first
            List<SKPoint> points = rotations.ApplyToPoint(translations.GetReducedPoint(point) + ControlPoints[0]);
            // Then translation
            return translations.ApplyToPointList(points);
        }

        public override List<SKPoint> ApplySymmetryToVector(SKPoint vector)
        {
            // Apply rotation first
            List<SKPoint> vectors = rotations.ApplyToVector(vector);
            // Then translation
            return translations.ApplyToVectorList(vectors);
        }

        public static SymmetryDescriptor Descriptor = new SymmetryDescriptor()
        {
            Type = typeof(SquaresRotationSymmetry),
            Category = SymmetryCategory.Tiling,
            Title = "Squares + Rotation",
            IconName = "SymmetrySquaresRotation",
            ControlPointsCount = 2
        };
    }

    public class SquaresKaleidoscopeSymmetry : SquaresRotationSymmetry
    {
        public SquaresKaleidoscopeSymmetry(SKPoint size) : base(size)
        {
            // Replaces the SORotation assigned by the base constructor; Init still receives fold
            // 4.
            rotations = new SOMirrorRotation(size);
        }

        /// <summary>
        /// Same steps as the base method but without AddRotationCenters, so no rotation centers are
        /// marked.
        /// </summary>
        public override void UpdateGridAndTransformation()
        {
            rotations.Init(ControlPoints, 4);
            translations.Init(ControlPoints);
            UpdateGrid();
        }

        public override void UpdateGrid()
        {
            base.UpdateGrid();

            // Half-sum and half-difference of the base vectors give the diagonals: bases (100,0)
            // and (0,100) yield (50,50) and (50,-50), drawn from the translation origin.
            SKPoint[] bases =
            {
                Geometry.Divide(translations.TranslationBase[0] + translations.TranslationBase[1], 2f),
                Geometry.Divide(translations.TranslationBase[0] - translations.TranslationBase[1], 2f)
            };
            AddGridLines(translations.ComputeGridLinesFromOriginAndBase(translations.TranslationOrigin,  bases));
        }

        public new static SymmetryDescriptor Descriptor = new SymmetryDescriptor()
        {
            Type = typeof(SquaresKaleidoscopeSymmetry),
            Category = SymmetryCategory.Tiling,
            Title = "Squares + Kaleidoscope",
            IconName = "SymmetrySquaresKaleidoscope",
            ControlPointsCount = 2
        };
    }
}

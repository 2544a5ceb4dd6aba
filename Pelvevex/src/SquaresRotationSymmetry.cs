/*
 * Square tiling combined with fourfold rotation. A point is reduced by the square translation,
 * offset by ControlPoints[0], rotated into four copies, and each copy is repeated across the
 * lattice; vectors are only rotated and translated. The grid is the lattice plus a copy shifted by
 * half a cell diagonal, and the cell centers become rotation centers. Subclasses may replace both
 * the rotation operation and UpdateGrid.
 */
using System.Collections.Generic;
using SkiaSharp;

namespace Pelvevex
{
    public class SquaresRotationSymmetry : Symmetry
    {
        protected readonly SOSquareTranslation translations;
        /// <summary>
        /// Not readonly, so a subclass constructor can assign a different operation.
        /// </summary>
        protected SymmetryOperationBase rotations;

        public SquaresRotationSymmetry(SKPoint size) : base(size)
        {
            translations = new SOSquareTranslation(size);
            rotations = new SORotation(size);
        }

        public override void UpdateGridAndTransformation()
        {
            rotations.Init(ControlPoints, 4);
            translations.Init(ControlPoints, 0);

            UpdateGrid();

            AddRotationCenters(translations.CellCenters);
        }

        public virtual void UpdateGrid()
        {
            ClearGridLines();
            AddGridLines(translations.ComputeGridLines());
            // Origin plus half of both base vectors. With origin (0,0) and bases (10,0) and
            // (0,10), this gives (5,5), the first cell's centre.
            var point3 = translations.TranslationOrigin + Geometry.Divide(translations.TranslationBase[0] + translations.TranslationBase[1], 2);
            AddGridLines(translations.ComputeGridLinesFromOriginAndBase(point3, translations.TranslationBase));
        }

        public override List<SKPoint> ApplySymmetryToPoint(SKPoint point)
        {
            var pointList = rotations.ApplyToPoint(translations.GetReducedPoint(point) + ControlPoints[0]);
            return translations.ApplyToPointList(pointList);
        }

        public override List<SKPoint> ApplySymmetryToVector(SKPoint vector)
        {
            var vectorList = rotations.ApplyToVector(vector);
            return translations.ApplyToVectorList(vectorList);
        }

        public static SymmetryDescriptor Descriptor = new SymmetryDescriptor
        {
            Type = typeof(SquaresRotationSymmetry),
            Category = SymmetryCategory.Tiling,
            Title = "Squares + Rotation",
            IconName = "SymmetrySquaresRotation",
            ControlPointsCount = 2
        };
    }
}

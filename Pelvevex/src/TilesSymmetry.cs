/*
 * Plain translation tiling defined by three control points: SOTranslation is initialised on each
 * update and supplies both the grid segments and the translated copies of each point or vector.
 */
using System.Collections.Generic;
using SkiaSharp;

namespace Pelvevex
{
    public class TilesSymmetry : Symmetry
    {
        readonly SOTranslation translations;

        public TilesSymmetry(SKPoint size) : base(size)
        {
            translations = new SOTranslation(size);
        }

        public override void UpdateGridAndTransformation()
        {
            ClearGridLines();
            translations.Init(ControlPoints, 0);
            // Segments are added as ComputeGridLines returns them, with no canvas test.
            AddGridSegments(translations.ComputeGridLines());
        }

        public override List<SKPoint> ApplySymmetryToPoint(SKPoint point)
        {
            // Unlike the hexagon and square tilings, no reduction or offset is applied first.
            return translations.ApplyToPoint(point);
        }

        public override List<SKPoint> ApplySymmetryToVector(SKPoint vector)
        {
            return translations.ApplyToVector(vector);
        }

        public static SymmetryDescriptor Descriptor = new SymmetryDescriptor
        {
            Type = typeof(TilesSymmetry),
            Category = SymmetryCategory.Tiling,
            Title = "Tiles",
            IconName = "SymmetryTiles",
            ControlPointsCount = 3
        };
    }
}

/*
 * Repeats a point over a general parallelogram lattice defined by three control points: the origin
 * and two corners that set the base vectors. Each update rebuilds the SOTranslation and its
 * lattice lines, which the translation clips itself. The apply methods return one copy per visible
 * cell.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Pelvevex
{
    public class TilesSymmetry : Symmetry
    {
        readonly SOTranslation translations;

        public TilesSymmetry(SKPoint size)
            : base(size)
        {
            this.translations = new SOTranslation(size);
        }

        public static SymmetryDescriptor Descriptor = new SymmetryDescriptor()
        {
            Type = typeof(TilesSymmetry),
            Category = SymmetryCategory.Tiling,
            Title = "Tiles",
            IconName = "SymmetryTiles",
            ControlPointsCount = 3,
        };

        public override void UpdateGridAndTransformation()
        {
            ClearGridLines();
            translations.Init(ControlPoints);
            // ComputeGridLines already drops lines that miss the view, so they are appended
            // directly.
            AddGridSegments(translations.ComputeGridLines());
        }

        public override List<SKPoint> ApplySymmetryToPoint(SKPoint point)
        {
            return translations.ApplyToPoint(point);
        }

        public override List<SKPoint> ApplySymmetryToVector(SKPoint vector)
        {
            return translations.ApplyToVector(vector);
        }
    }
}

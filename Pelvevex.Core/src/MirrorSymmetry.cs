/*
 * Mirrors each point across the infinite line through the two control points, and the grid is that
 * line extended across the view. Results always have two entries: the input first and its image
 * second.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Pelvevex
{
    public class MirrorSymmetry : Symmetry
    {
        public MirrorSymmetry(SKPoint size)
            : base(size)
        {
        }

        /// <summary>
        /// This stays the identity until the first update, so before then both entries equal the
        /// input.
        /// </summary>
        SKMatrix transformationMatrix = SKMatrix.MakeIdentity();

        public static SymmetryDescriptor Descriptor = new SymmetryDescriptor()
        {
            Type = typeof(MirrorSymmetry),
            Category = SymmetryCategory.Basic,
            Title = "Mirror",
            IconName = "SymmetryMirror",
            ControlPointsCount = 2
        };

        public override void UpdateGridAndTransformation()
        {
            ClearGridLines();

            AddGridLine(ControlPoints[0], ControlPoints[1]);
            // Recomputed on each update, so the grid line and the matrix always come from the same
            // two points.
            transformationMatrix = Geometry.MakeReflectionMatrix(ControlPoints[0], ControlPoints[1]);
        }

        public override List<SKPoint> ApplySymmetryToPoint(SKPoint point)
        {
            return new List<SKPoint>() {point, transformationMatrix.MapPoint(point)};
        }

        public override List<SKPoint> ApplySymmetryToVector(SKPoint vector)
        {
            // MapVector uses only the linear part of the matrix, so a vector's direction is
            // reflected without the line's offset.
            return new List<SKPoint>() {vector, transformationMatrix.MapVector(vector.X, vector.Y)};
        }
    }
}

/*
 * Single-mirror symmetry across the line through the two control points: each point or vector
 * yields itself plus its reflection, computed with one matrix that is rebuilt on every update.
 */
using System.Collections.Generic;
using SkiaSharp;

namespace Pelvevex
{
    public class MirrorSymmetry : Symmetry
    {
        /// <summary>
        /// Identity until the first update, so mapping before control points are set returns two
        /// identical copies.
        /// </summary>
        SKMatrix transformationMatrix = SKMatrix.MakeIdentity();

        public MirrorSymmetry(SKPoint size) : base(size)
        {
        }

        public override void UpdateGridAndTransformation()
        {
            ClearGridLines();
            // Drawn as a full line extended to the canvas, not as the segment between the two
            // points.
            AddGridLine(ControlPoints[0], ControlPoints[1]);
            transformationMatrix = Geometry.MakeReflectionMatrix(ControlPoints[0], ControlPoints[1]);
        }

        public override List<SKPoint> ApplySymmetryToPoint(SKPoint point)
        {
            var pointList = new List<SKPoint>();
            pointList.Add(point);
            pointList.Add(transformationMatrix.MapPoint(point));
            return pointList;
        }

        public override List<SKPoint> ApplySymmetryToVector(SKPoint vector)
        {
            var vectorList = new List<SKPoint>();
            vectorList.Add(vector);
            // MapVector ignores the matrix's translation, so the vector gets only the reflection's
            // linear part.
            vectorList.Add(transformationMatrix.MapVector(vector.X, vector.Y));
            return vectorList;
        }

        public static SymmetryDescriptor Descriptor = new SymmetryDescriptor
        {
            Type = typeof(MirrorSymmetry),
            Category = SymmetryCategory.Basic,
            Title = "Mirror",
            IconName = "SymmetryMirror",
            ControlPointsCount = 2
        };
    }
}

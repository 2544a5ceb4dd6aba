/*
 * Base class for every symmetry. It holds the canvas size, the control points, the fold count, and
 * the grid lines and rotation centers shown to the user. Setting control points, or setting the
 * fold count once points exist, calls UpdateGridAndTransformation. Subclasses override that method
 * to initialise their operations and rebuild the grid through the protected helpers. Without
 * overrides, a point or vector maps only to itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace Pelvevex
{
    public abstract class Symmetry
    {
        SKPoint size;

        readonly List<SKPoint> controlPoints = new List<SKPoint>();
        public IReadOnlyList<SKPoint> ControlPoints => controlPoints;

        /// <summary>
        /// Defaults to 10 for subclasses that pass NFoldRotation to Init.
        /// </summary>
        int nFoldRotation = 10;

        readonly List<Tuple<SKPoint, SKPoint>> gridLines = new List<Tuple<SKPoint, SKPoint>>();
        public IReadOnlyList<Tuple<SKPoint, SKPoint>> GridLines => gridLines;

        readonly List<SKPoint> rotationCenters = new List<SKPoint>();
        public IReadOnlyList<SKPoint> RotationCenters => rotationCenters;

        public int NFoldRotation
        {
            get
            {
                return nFoldRotation;
            }

            set
            {
                nFoldRotation = value;
                // Without control points, overrides would index ControlPoints[0] on an empty list,
                // so the update waits for SetControlPoints.
                if (ControlPoints.Count > 0)
                {
                    UpdateGridAndTransformation();
                }
            }
        }

        protected Symmetry(SKPoint size)
        {
            this.size = size;
        }

        public void SetControlPoints(params SKPoint[] points)
        {
            SetControlPoints(points.AsEnumerable());
        }

        public void SetControlPoints(IEnumerable<SKPoint> points)
        {
            // The whole list is replaced before the update, so overrides see only the new points.
            controlPoints.Clear();
            controlPoints.AddRange(points);
            UpdateGridAndTransformation();
        }

        public virtual void UpdateGridAndTransformation()
        {
        }

        public virtual List<SKPoint> ApplySymmetryToPoint(SKPoint point)
        {
            var pointList = new List<SKPoint>();
            pointList.Add(point);
            return pointList;
        }

        public virtual List<SKPoint> ApplySymmetryToVector(SKPoint vector)
        {
            var vectorList = new List<SKPoint>();
            vectorList.Add(vector);
            return vectorList;
        }

        /// <summary>
        /// Also clears the rotation centers, so overrides must add centers after calling this.
        /// </summary>
        protected void ClearGridLines()
        {
            gridLines.Clear();
            rotationCenters.Clear();
        }

        /// <summary>
        /// The segment is kept only if it meets the canvas rectangle from (0,0) to size.
        /// </summary>
        protected void AddGridSegment(SKPoint point1, SKPoint point2)
        {
            var size = new SKRect(0, 0, this.size.X, this.size.Y);
            if (Geometry.IntersectsSegment(size, point1, point2))
            {
                gridLines.Add(Tuple.Create(point1, point2));
            }
        }

        protected void AddGridLine(SKPoint point1, SKPoint point2)
        {
            var size = new SKRect(0, 0, this.size.X, this.size.Y);
            // Extends the two points to endpoints based on the canvas size, then keeps the line
            // only if it crosses the canvas.
            var points = Geometry.GridLineEndPoints(point1, point2, this.size);
            if (Geometry.IntersectsSegment(size, points.Item1, points.Item2))
            {
                gridLines.Add(points);
            }
        }

        protected void AddGridRay(SKPoint point1, SKPoint point2)
        {
            // Rays are added without the canvas test that segments and lines get.
            gridLines.Add(Tuple.Create(point1, Geometry.GridRayEndPoint(point1, point2, size)));
        }

        protected void AddGridSegments(List<Tuple<SKPoint, SKPoint>> gridLines)
        {
            // Added as given, with no canvas test.
            this.gridLines.AddRange(gridLines);
        }

        protected void AddGridLines(List<Tuple<SKPoint, SKPoint>> gridLines)
        {
            foreach (var points in gridLines)
            {
                AddGridLine(points.Item1, points.Item2);
            }
        }

        protected void AddGridRays(List<Tuple<SKPoint, SKPoint>> gridLines)
        {
            foreach (var points in gridLines)
            {
                AddGridRay(points.Item1, points.Item2);
            }
        }

        protected void AddRotationCenters(IReadOnlyList<SKPoint> rotationCenters)
        {
            this.rotationCenters.AddRange(rotationCenters);
        }
    }
}

/*
 * Base for all drawing symmetries. It stores the control points, the fold count and the grid to
 * display, and subclasses turn these into point and vector images. Setting the control points, or
 * changing NFoldRotation once points exist, calls UpdateGridAndTransformation, where subclasses
 * clear and rebuild their grid and transforms. By default a point or vector maps only to itself.
 * The grid helpers clip differently: single segments and lines are checked against the view, while
 * rays and AddGridSegments lists are not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace Pelvevex
{
    public abstract class Symmetry
    {
        private readonly List<SKPoint> controlPoints = new List<SKPoint>();
        /// <summary>
        /// Default fold count that rotating subclasses read through NFoldRotation until it is
        /// changed.
        /// </summary>
        int nFoldRotation = 10;
        readonly List<Tuple<SKPoint, SKPoint>> gridLines = new List<Tuple<SKPoint, SKPoint>>();
        readonly List<SKPoint> rotationCenters = new List<SKPoint>();
        private SKPoint size;

        protected Symmetry(SKPoint size)
        {
            this.size = size;
        }

        /// <summary>
        /// Returns the set control points. 
        /// </summary>
        public IReadOnlyList<SKPoint> ControlPoints
        {
            get => controlPoints;
        }

        public IReadOnlyList<Tuple<SKPoint, SKPoint>> GridLines
        {
            get => gridLines;
        }

        public IReadOnlyList<SKPoint> RotationCenters
        {
            get => rotationCenters;
        }

        /// <summary>
        /// Sets control points and updates grid and transformation matrix.
        /// </summary>
        /// <param name="points"></param>
        public void SetControlPoints(params SKPoint[] points)
        {
            SetControlPoints(points.ToList());
        }

        public void SetControlPoints(IEnumerable<SKPoint> points)
        {
            // The list is replaced, not merged. Subclass updates index ControlPoints[0], [1] (and
            // [2] for tiles) directly, so passing fewer points than a symmetry needs makes the
            // update throw.
            controlPoints.Clear();
            controlPoints.AddRange(points);
            UpdateGridAndTransformation();
        }

        public int NFoldRotation
        {
            get => nFoldRotation;
            set
            {
                nFoldRotation = value;
                // Skipped while there are no control points, because the updates read
                // ControlPoints by index.
                if (ControlPoints.Count > 0)
                    UpdateGridAndTransformation();
            }
        }

        public virtual void UpdateGridAndTransformation()
        {
        }

        public virtual List<SKPoint> ApplySymmetryToPoint(SKPoint point)
        {
            return new List<SKPoint>() {point};
        }

        public virtual List<SKPoint> ApplySymmetryToVector(SKPoint vector)
        {
            return new List<SKPoint>() {vector};
        }

        protected void ClearGridLines()
        {
            // Also empties the rotation centres, so an update that clears must add its centres
            // again afterwards.
            gridLines.Clear();
            rotationCenters.Clear();
        }

        protected void AddGridSegment(SKPoint point1, SKPoint point2)
        {
            // Kept only if it crosses the view rectangle from (0, 0) to size.
            if (Geometry.IntersectsSegment(new SKRect(0, 0, size.X, size.Y), point1, point2))
                gridLines.Add(Tuple.Create(point1, point2));
        }

        protected void AddGridLine(SKPoint point1, SKPoint point2)
        {
            // Stores the end points that Geometry.GridLineEndPoints returns for the two points,
            // not the points themselves, and only if they cross the view.
            var gridPoints = Geometry.GridLineEndPoints(point1, point2, size);
            if (Geometry.IntersectsSegment(new SKRect(0, 0, size.X, size.Y), gridPoints.Item1, gridPoints.Item2))
                gridLines.Add(gridPoints);
        }

        protected void AddGridRay(SKPoint point1, SKPoint point2)
        {
            // No view check here; the end point comes from Geometry.GridRayEndPoint.
            gridLines.Add(Tuple.Create(point1, Geometry.GridRayEndPoint(point1, point2, size)));
        }

        protected void AddGridSegments(List<Tuple<SKPoint, SKPoint>> gridLines)
        {
            // Appended as given, with no view check.
            this.gridLines.AddRange(gridLines);
        }

        protected void AddGridLines(List<Tuple<SKPoint, SKPoint>> gridLines)
        {
            foreach (var gridLine in gridLines)
                AddGridLine(gridLine.Item1, gridLine.Item2);
        }

        protected void AddGridRays(List<Tuple<SKPoint, SKPoint>> gridLines)
        {
            foreach (var gridRay in gridLines)
                AddGridRay(gridRay.Item1, gridRay.Item2);
        }

        protected void AddRotationCenters(IReadOnlyList<SKPoint> rotationCenters)
        {
            this.rotationCenters.AddRange(rotationCenters);
        }
    }
}

/*
 * Base for a single symmetry operation, with identity defaults that subclasses override. The list
 * helpers pass each input through the virtual ApplyToPoint or ApplyToVector and join the results.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Pelvevex
{
    public class SymmetryOperationBase
    {
        protected SKPoint size;

        public SymmetryOperationBase(SKPoint size)
        {
            this.size = size;
        }

        /// <summary>
        /// Does nothing here; nFold defaults to 0 for operations that take no fold.
        /// </summary>
        public virtual void Init(IReadOnlyList<SKPoint> points, int nFold=0)
        {
        }

        public virtual SKPoint GetReducedPoint(SKPoint point)
        {
            return point;
        }

        public virtual List<SKPoint> ApplyToPoint(SKPoint point)
        {
            return new List<SKPoint> {point};
        }

        public virtual List<SKPoint> ApplyToVector(SKPoint vector)
        {
            return new List<SKPoint> { vector };
        }

        /// <summary>
        /// Output length is the sum of each point's result count. With the identity default it
        /// copies the input, and an empty list gives an empty result.
        /// </summary>
        public List<SKPoint> ApplyToPointList(List<SKPoint> pointList)
        {
            List<SKPoint> outPoints = new List<SKPoint>();
            foreach (SKPoint point in pointList)
            {
                outPoints.AddRange(ApplyToPoint(point));
            }
            return outPoints;
        }

        public List<SKPoint> ApplyToVectorList(List<SKPoint> vectorList)
        {
            List<SKPoint> outVectors = new List<SKPoint>();
            foreach (SKPoint vector in vectorList)
            {
                outVectors.AddRange(ApplyToVector(vector));
            }
            return outVectors;
        }

        /// <summary>
        /// Default operation draws no grid lines and has no rotation centers.
        /// </summary>
        public virtual List<Tuple<SKPoint, SKPoint>> ComputeGridLines()
        {
            return new List<Tuple<SKPoint, SKPoint>>();
        }

        public virtual List<SKPoint> GetRotationCenters()
        {
            return new List<SKPoint>();
        }
    }
}

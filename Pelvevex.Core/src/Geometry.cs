using System;
using System.Linq;
using SkiaSharp;

namespace Pelvevex
{
	/// <summary>
	/// Geometry helpers and extensions.
	/// </summary>
	public static class Geometry
	{
		/// <summary>
		/// Multiply all components of the SKPoint by <paramref name="factor"/>.
		/// </summary>
		public static SKPoint Multiply (this SKPoint point, float factor)
		{
			return new SKPoint (point.X * factor, point.Y * factor);
		}

		/// <summary>
		/// Divide all components of the SKPoint by <paramref name="factor"/>.
		/// </summary>
		public static SKPoint Divide (this SKPoint point, float factor)
		{
		    return Multiply(point, 1.0f/factor);
		}

		/// <summary>
		/// Adds <paramref name="factor"/> to all components of the SKPoint.
		/// </summary>
		public static SKPoint Add (this SKPoint point, float factor)
		{
			return new SKPoint (point.X + factor, point.Y + factor);
		}

		/// <summary>
		/// Multiplies the x components and y components of the SKPoints.
		/// </summary>
		public static SKPoint ComponentMultiply (this SKPoint pointA, SKPoint pointB)
		{
			return new SKPoint (pointA.X * pointB.X, pointA.Y * pointB.Y);
		}

		/// <summary>
		/// Returns the dot product (scalar product) of the SKPoint.
		/// </summary>
		public static float DotProduct (this SKPoint pointA, SKPoint pointB)
		{
		    return pointA.X*pointB.X + pointA.Y*pointB.Y;
		}

		/// <summary>
		/// Gives the z component of the vector product.
		/// </summary>
		/// <returns>The z component.</returns>
		public static float VectorProductZ (this SKPoint a, SKPoint b)
		{
		    return a.X*b.Y - a.Y*b.X;
		}

		/// <summary>
		/// Returns the squared distance of the point vector from the origin, for speed.
		/// </summary>
		public static float LengthSquared (this SKPoint point)
		{
			return point.DotProduct (point);
		}

		/// <summary>
		/// The distance from origin.
		/// </summary>
		public static float Length (this SKPoint point)
		{
			return (float)Math.Sqrt (point.LengthSquared ());
		}

		/// <summary>
		/// Returns a new SKPoint with absolute coordinates.
		/// </summary>
		public static SKPoint Abs (this SKPoint point)
		{
			return new SKPoint (Math.Abs (point.X), Math.Abs (point.Y));
		}

		/// <summary>
		/// Gets the distance to another SKPoint, as a point vector.
		/// </summary>
		public static float GetDistanceTo (this SKPoint point, SKPoint point2)
		{
			return Length (point - point2);
		}

		/// <summary>
		/// Gets the squared distance to another SKPoint, for speed.
		/// </summary>
		public static float GetSquaredDistanceTo (this SKPoint point, SKPoint point2)
		{
			return LengthSquared (point - point2);
		}

		/// <summary>
		/// Gets the angle with another SKPoint, relative to the X axis.
		/// </summary>
		public static float GetAngle (this SKPoint point, SKPoint point2)
		{
			// Atan only covers -pi/2 to pi/2, so this gives the angle of the line rather than a
			// direction: (0,0)-(1,1) and (0,0)-(-1,-1) both give pi/4. Equal X is treated as
			// vertical to avoid dividing by zero.
			return point.X == point2.X ? (float)Math.PI/2 : (float)Math.Atan ((point.Y-point2.Y)/(point.X-point2.X));
		}

		/// <summary>
		/// Gets the slope of a line defined by two points.
		/// </summary>
		/// <remarks>
		/// <c>float.PositiveInfinity</c> is returned for vertical and nearly vertical lines.
		/// </remarks>
		public static float GetSlope (this SKPoint point1, SKPoint point2)
		{
		    var slope = (point1.Y - point2.Y)/(point1.X - point2.X);
		    // Slopes steeper than 1e4 in either direction collapse to PositiveInfinity, so callers
		    // test a single sentinel for vertical lines.
		    return Math.Abs (slope) > 1e4 ? float.PositiveInfinity : slope;
		}

		/// <summary>
		/// Rounds an SKPoint to the nearest half-pixel coordinates.
		/// </summary>
        public static SKPoint Round (this SKPoint point)
		{
			// Shifts to pixel centres: 3.2 becomes 3.5 and 2.9 becomes 2.5.
			return new SKPoint ((float)Math.Round (point.X + 0.5f) - 0.5f, (float)Math.Round (point.Y + 0.5f) - 0.5f);
		}

		/// <summary>
		/// Get a matrix producing a reflection w.r.t. a line defined by two SKPoints.
		/// </summary>
		public static SKMatrix MakeReflectionMatrix (SKPoint point1, SKPoint point2)
		{
		    var angle = Geometry.GetAngle(point1, point2);
		    // Rotate the line onto the X axis about point1, mirror in Y, then rotate back.
		    // PostConcat applies each step after the previous one, so this order is required.
		    var matrix = SKMatrix.MakeRotation(-angle, point1.X, point1.Y);
		    SKMatrix.PostConcat(ref matrix, SKMatrix.MakeScale (1, -1, point1.X, point1.Y));
		    SKMatrix.PostConcat(ref matrix, SKMatrix.MakeRotation(angle, point1.X, point1.Y));
		    return matrix;
		}

		/// <summary>
		/// Gets the smallest bounding rectangle of two SKPoints.
		/// </summary>
		public static SKRect CreateRectFromPoints (SKPoint p1, SKPoint p2)
		{
			return new SKRect (Math.Min (p1.X, p2.X), Math.Min (p1.Y, p2.Y), Math.Max (p1.X, p2.X),
			                  Math.Max (p1.Y, p2.Y));
		}

		/// <summary>
		/// Gets the smallest bounding rectangle of a number of SKPoints.
		/// </summary>
		public static SKRect CreateRectFromPoints (SKPoint p1, SKPoint p2, params SKPoint[] points)
		{
			var rect = CreateRectFromPoints (p1, p2);
			foreach (var point in points)
				rect.Union (CreateRectFromPoints (p1, point));
			return rect;
		}

		/// <summary>
		/// Checks whether this rectangle intersects the bounding rectangle of a line given by two points.
		/// </summary>
		/// <param name="box">This rectangle.</param>
		/// <param name="p1">One point of the line.</param>
		/// <param name="p2">Another point of the line.</param>
		/// <returns><value>true</value> if this rectangle intersects the bounding rectangle of the line; otherwise, <value>false</value>.</returns>
		public static bool IntersectsRectangle (this SKRect box, SKPoint p1, SKPoint p2)
		{
			var rect = Geometry.CreateRectFromPoints (p1, p2);
			return box.IntersectsWith (rect);
		}

		/// <summary>
		/// Checks whether a line segment given by two points intersects this rectangle.
		/// </summary>
		/// <remarks>
		/// This routine calculates the relative orientations of the given line segment and the corners
		/// of this rectangle. If either no points of the rectangle lie on one side of the line and all
		/// on the other, or line and rectangle intersect; if points lie on both sides of the line, they
		/// may still not intersect.
		/// </remarks>
		/// <param name="box">This rectangle.</param>
		/// <param name="p1">One end of the line segment.</param>
		/// <param name="p2">Another end of the line segment.</param>
		/// <returns><value>true</value> if the line segment defined by the points intersects this rectangle; otherwise, <value>false</value>.</returns>
		public static bool IntersectsSegment (this SKRect box, SKPoint p1, SKPoint p2)
		{
		    // If both ends lie beyond the same edge, the segment cannot reach the box, whatever
		    // the side test says.
		    if (p1.X < box.Left && p2.X < box.Left ||
		        p1.Y < box.Top && p2.Y < box.Top ||
		        p1.X > box.Right && p2.X > box.Right ||
		        p1.Y > box.Bottom && p2.Y > box.Bottom)
				return false;
            
			var d = p2 - p1;
		    // Any corner lying exactly on the line, or on a different side from the top-left
		    // corner, means the segment's line crosses the box. box.Location is the (Left, Top)
		    // corner.
		    var sign = Math.Sign (d.VectorProductZ (box.Location - p1));
		    return sign == 0 ||
		        Math.Sign (d.VectorProductZ (new SKPoint(box.Left, box.Bottom) - p1)) != sign ||
		        Math.Sign (d.VectorProductZ (new SKPoint(box.Right, box.Top) - p1)) != sign ||
		        Math.Sign (d.VectorProductZ (new SKPoint(box.Right, box.Bottom) - p1)) != sign;
		}

		/// <summary>
		/// Calculate the end points of a line of infinite length within a box.
		/// </summary>
		/// <param name="slope">Slope of the line.</param>
		/// <param name="intercept">Y intercept of the line.</param>
		/// <param name="size">Size of the box.</param>
		public static Tuple<SKPoint, SKPoint> GridLineEndPoints (float slope, float intercept, SKPoint size)
		{
		    // The vertical sentinel from GetSlope lands here, where intercept is the line's X.
		    if(Math.Abs(slope) > 1e5)
		    	return Tuple.Create(new SKPoint(intercept, 0), new SKPoint(intercept, size.Y));
			var aspectRatio = size.Y / size.X;
			var r1 = new SKPoint ();
			var r2 = new SKPoint ();
			// A line steeper than the box diagonal is clipped at the top and bottom edges,
			// otherwise at the left and right. For example, size (100, 50) has ratio 0.5, so slope
			// 1 and intercept 0 give (0, 0) and (50, 50).
			if (Math.Abs (slope) > aspectRatio) {
				r1.Y = 0;
				r2.Y = size.Y;
				r1.X = -intercept / slope;
				r2.X = (size.Y - intercept) / slope;
			} else {
				r1.X = 0;
				r2.X = size.X;
				r1.Y = intercept;
				r2.Y = size.X * slope + intercept;
			}
			return Tuple.Create (r1, r2);
		}

		/// <summary>
		/// Calculate the end points of a line of infinite length within a box.
		/// </summary>
		/// <param name="point1">A point along the line.</param>
		/// <param name="point2">Another point along the line.</param>
		/// <param name="size">Size of the box.</param>
		public static Tuple<SKPoint, SKPoint> GridLineEndPoints (SKPoint point1, SKPoint point2, SKPoint size)
		{
		    var slope = point1.GetSlope(point2);
		    // For vertical lines the intercept carries the X coordinate, which the vertical branch
		    // of the other overload expects.
		    var intercept = float.IsInfinity(slope) ? point1.X : point1.Y - slope * point1.X;
		    return GridLineEndPoints(slope, intercept, size);
		}

		/// <summary>
		/// Calculate the end point of a ray defined by two points within a box.
		/// </summary>
		/// <param name="point1">The ray origin.</param>
		/// <param name="point2">Another point lying along the ray.</param>
		/// <param name="size">The box size.</param>
		public static SKPoint GridRayEndPoint (SKPoint point1, SKPoint point2, SKPoint size)
		{
		    var d = point2 - point1;

		    var max = Math.Max (Math.Abs (d.X), Math.Abs (d.Y));
		    // Stretches d so its larger component equals the larger box side, capped at that side.
		    // For size (200, 100) and d (4, 2) the scale is 50 and the end is point1 + (200, 100).
		    // Coincident points scale a zero vector, so point1 is returned.
		    var scale = Math.Min (Math.Max (size.X, size.Y) / max, Math.Max (size.X, size.Y));
		    return point1 + d.Multiply (scale);
		}

		/// <summary>
		/// Indicates whether the given <paramref name="value"/> is close to zero.
		/// </summary>
		public static bool IsAlmostZero (this float value)
		{
			// The threshold is absolute, 1e-5, whatever the magnitude of the inputs.
			return Math.Abs (value) < 1e-5;
		}

		/// <summary>
		/// Clips a point to a rectangle.
		/// </summary>
		public static SKPoint ClipToRect (this SKPoint point, SKRect rect)
		{
			return new SKPoint {
				X = point.X > rect.Left ? point.X < rect.Right ? point.X : rect.Right : rect.Left,
				Y = point.Y > rect.Top ? point.Y < rect.Bottom ? point.Y : rect.Bottom : rect.Top
			};
		}

		/// <summary>
		/// Determines the minimum and maximum grid indices of a canvas defined by its origin and two basis base vectors.
		/// </summary>
		public static Tuple<int, int, int, int> GetTranslationLimits (SKPoint translationBase1, SKPoint translationBase2, SKPoint translationOrigin, SKPoint size)
		{
			// The columns are the two base vectors, so grid index (i, j) maps to i * base1 + j *
			// base2; the inverse maps a canvas offset back to fractional grid indices.
			var forward = new SKMatrix {
				ScaleX = translationBase1.X,
				SkewY = translationBase1.Y,
				SkewX = translationBase2.X,
				ScaleY = translationBase2.Y,
				Persp2 = 1
			};
			// Parallel or zero base vectors cannot be inverted, so a fixed range of one step each
			// way is returned instead.
			if (!forward.TryInvert(out var backward))
				return Tuple.Create (-1, 1, -1, 1);

			var xs = new System.Collections.Generic.List<int> ();
			var ys = new System.Collections.Generic.List<int> ();
			foreach (var corner in new [] {
				new SKPoint (0, 0),
				new SKPoint (0, size.Y),
				new SKPoint (size.X, 0),
				new SKPoint (size.X, size.Y)
			}) {
				var transformed = backward.MapPoint (corner - translationOrigin);
				// The int cast truncates toward zero, which is why the result widens every limit
				// by one grid step.
				xs.Add ((int)transformed.X);
				ys.Add ((int)transformed.Y);
			}

			// add a margin of one grid step
			return Tuple.Create (xs.Min () - 1, xs.Max () + 1, ys.Min () - 1, ys.Max () + 1);
		}

		/// <summary>
		/// Subtract the components of two SKColors.
		/// </summary>
		public static SKColor Subtract (this SKColor a, SKColor b)
		{
			// The byte cast wraps negative differences modulo 256 (10 - 20 gives 246). The result
			// is always opaque.
			return new SKColor ((byte)(a.Red - b.Red), (byte)(a.Green - b.Green), (byte)(a.Blue - b.Blue));
		}

		/// <summary>
		/// Returns the greatest component of the SKColor as a norm
		/// </summary>
		public static byte GetMaxElement (this SKColor color)
		{
			return Math.Max(color.Red, Math.Max(color.Green, color.Blue));
		}

		/// <summary>
		/// Gives the sum of the absolute differences between this SKColor and being the target SKColor.
		/// </summary>
		public static int GetDelta (this SKColor color, SKColor targetColor)
		{
			// Alpha is included here, unlike Subtract, so the result ranges from 0 to 1020.
			return 
				Math.Abs (targetColor.Red - color.Red) + 
				Math.Abs (targetColor.Green - color.Green) + 
				Math.Abs (targetColor.Blue - color.Blue) + 
				Math.Abs (targetColor.Alpha - color.Alpha);
		}

		/// <summary>
		/// Interpolates between two SKColors linearly.
		/// </summary>
		/// <returns>this * <paramref name="t"/> + <paramref name="b"/> * (1-<paramref name="t"/>)</returns>
		public static SKColor Interpolate (this SKColor a, SKColor b, float t)
		{
			// t weights this colour, so t = 1 returns a; with a.Red 200, b.Red 0 and t 0.25 the
			// red is 50. Fractions truncate and alpha is always 255.
			return new SKColor ((byte)(a.Red * t + b.Red * (1 - t)), (byte)(a.Green * t + b.Green * (1 - t)),
			                   (byte)(a.Blue * t + b.Blue * (1 - t)));
		}

		/// <summary>
		/// Alpha-blends two SKColors, as <paramref name="foreground"/> * alpha of <paramref name="foreground"/> + <paramref name="background"/> * (1 - alpha of <paramref name="foreground"/>.
		/// </summary>
		public static SKColor MixOver (this SKColor foreground, SKColor background)
		{
			// The background's own alpha is ignored and the result is always opaque.
			var alphaF = foreground.Alpha / 255.0f;
			return new SKColor ((byte)(foreground.Red * alphaF + background.Red * (1 - alphaF)), (byte)(
				foreground.Green * alphaF + background.Green * (1 - alphaF)), (byte)(
				foreground.Blue * alphaF + background.Blue * (1 - alphaF)));
		}
	}
}

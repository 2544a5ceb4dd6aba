/*
 * Wraps one SKBitmap as a drawing surface that can be made blank or decoded from a stream, stroked
 * with a Brush, flood filled, erased, restored from a snapshot and exported over a background.
 * Flood fill runs in two passes: a scanline search marks matching pixels in a per-pixel buffer,
 * then each marked horizontal run is painted in the fill color.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;

namespace Pelvevex
{
	public class Drawing
	{
		static readonly SKColorType DefaultColorType;

		static Drawing()
		{
			// new bitmap may have other than in GTK native format, so we create a temporary one
			using (SKBitmap temp = new SKBitmap(10, 10, false))
				DefaultColorType = temp.ColorType;
		}

		public Drawing(int width, int height)
		{
			Bitmap = new SKBitmap(width, height, false);
			Erase();
		}

		public Drawing(SKBitmap bitmap)
		{
			Bitmap = bitmap;
		}

		public static Drawing FromStream(Stream stream)
		{
			using (SKManagedStream wstream = new SKManagedStream(stream))
			using (SKCodec codec = SKCodec.Create(wstream))
			{
				// Bytes of no known image format give no codec.
				if (codec == null)
					return null;
				var info = codec.Info;
				// Decodes into the default color type with premultiplied alpha, so the result
				// matches bitmaps made by the other constructor.
				info.ColorType = DefaultColorType;
				info.AlphaType = SKAlphaType.Premul;
				SKBitmap nativeBitmap = new SKBitmap(info);
				// Returns null when decoding fails, and frees the bitmap it decoded into.
				if (codec.GetPixels(nativeBitmap.Info, nativeBitmap.GetPixels()) == SKCodecResult.Success)
					return new Drawing(nativeBitmap);
				nativeBitmap.Dispose();
				return null;
			}
		}

		public SKBitmap Bitmap { get; private set; }
		public SKPoint Size { get { return new SKPoint(Bitmap.Width, Bitmap.Height); } }
		public SKRect Bounds { get { return new SKRect(0, 0, Bitmap.Width - 1, Bitmap.Height - 1); } }
		public int Width { get { return Bitmap.Width; } }
		public int Height { get { return Bitmap.Height; } }

		public float DrawLines(Brush brush, IReadOnlyList<SKPoint> fromPoints, IReadOnlyList<SKPoint> offsets,
			float lenOffset, int totalNumberOfSteps, float patternPhase = 0.0f, float startPressure = 1.0f,
			float endPressure = 1.0f)
		{
			using (SKCanvas canvas = new SKCanvas(Bitmap))
			{
				// The clip is grown by the brush radius so that lines just outside it still draw
				// stamps that reach in; lines missing the grown area are skipped.
				SKRect bounds = SKRect.Inflate(canvas.DeviceClipBounds, brush.Radius, brush.Radius);
				float oldPhase = patternPhase;
				// Every line starts from the same input phase, so parallel copies dash in step;
				// the result is the phase of the last line drawn, or the input phase when none
				// intersect.
				for (int i = 0; i < fromPoints.Count; i++)
				{
					if (bounds.IntersectsSegment(fromPoints[i], fromPoints[i] + offsets[i]))
						patternPhase = brush.DrawLine(canvas, fromPoints[i], offsets[i],
							lenOffset, totalNumberOfSteps, oldPhase, startPressure, endPressure);
				}
			}
			return patternPhase;
		}

		public void FloodFill(IReadOnlyList<SKPoint> points, SKColor targetColor, SKColor fillColor, int tolerance)
		{
			// The buffer tests each pixel at most once, matching it when GetDelta from targetColor
			// is at most tolerance.
			FloodFillBuffer buffer = new FloodFillBuffer(Bitmap, color => color.GetDelta(targetColor) <= tolerance);

			// we use our own modified version of scanline floodfill algorithm.
			var candidates = new Stack<Tuple<FloodFillSegment, FloodFillSegment>>();
			foreach (var point in points)
			{
				// Seeds outside the bitmap are dropped.
				if (!(point.X < 0.0f || point.X >= Width || point.Y < 0.0f || point.Y >= Height)) // bounds check
				{
					var seg = new FloodFillSegment { Y = (int)point.Y, Left = (int)point.X, Right = (int)point.X };
					candidates.Push(new Tuple<FloodFillSegment, FloodFillSegment>(seg, seg));
				}
			}

			// optimization: we track the segment we just filled. This improves performance noticeably and avoid stack overflow
			Action<int, int, int, FloodFillSegment, FloodFillSegment> candidateSend = (left, right, y, parent, previousParent) =>
			{
				if (y >= 0 && y < Height)
				{
					// On the parent's own row only the parts beyond the parent's span are queued,
					// because that span was already scanned; e.g. parent 10..20 and span 5..25
					// queue 5..10 and 20..25.
					if (previousParent.Y != y)
					{
						var candidate = new FloodFillSegment { Left = left, Right = right, Y = y };
						candidates.Push(new Tuple<FloodFillSegment, FloodFillSegment>(candidate, parent));
					}
					else
					{
						if (left < previousParent.Left)
						{
							var candidate = new FloodFillSegment { Left = left, Right = Math.Min(right, previousParent.Left), Y = y };
							candidates.Push(new Tuple<FloodFillSegment, FloodFillSegment>(candidate, parent));
						}

						if (right > previousParent.Right)
						{
							var candidate = new FloodFillSegment { Left = Math.Max(left, previousParent.Right), Right = right, Y = y };
							candidates.Push(new Tuple<FloodFillSegment, FloodFillSegment>(candidate, parent));
						}
					}
				}
			};

			while (candidates.Count > 0)
			{
				var filling = candidates.Pop();
				var segment = filling.Item1;
				var parent = filling.Item2;
				var left = segment.Left;

				// Extends left while pixels match and are unvisited; the start pixel itself is
				// visited here.
				while (left >= 0 && buffer.Visit(left, segment.Y))
					--left;

				++left;
				// Extends right from just past the start; a start pixel that was already visited
				// leaves left equal to right, which is an empty run.
				var right = segment.Left + 1;

				while (true)
				{
					while (left < right && right < Width && buffer.Visit(right, segment.Y))
						++right;

					if (left < right) // it is possible to have an empty segment.
					{
						// Segment Right is inclusive; the run's neighbors above and below are
						// queued.
						var leftRightSegment = new FloodFillSegment { Left = left, Right = right - 1, Y = segment.Y };
						// y-1 and y+1
						candidateSend(left, right - 1, segment.Y + 1, leftRightSegment, parent);
						candidateSend(left, right - 1, segment.Y - 1, leftRightSegment, parent);
					}

					// Skips ahead to the next matching pixel within the original span and starts a
					// new run there, so one candidate can yield several runs.
					while (right <= segment.Right && !buffer.Visit(right, segment.Y)) // skip non-colored
						++right;
					if (right > segment.Right)
						break;
					left = right;
					++right;
				}
			}

			using (SKCanvas canvas = new SKCanvas(Bitmap))
			using (SKPaint paint = new SKPaint { Color = fillColor })
			{
				// The second pass paints each maximal run of Fill pixels in every row as a
				// one-pixel line.
				for (int y = 0; y < Height; ++y)
				{
					int x = 0;
					do
					{
						while (x < Width && !buffer.NeedsFill(x, y))
							++x;
						int left = x;
						while (x < Width && buffer.NeedsFill(x, y))
							++x;
						if (left < x)
							canvas.DrawLine(left, y, x, y, paint);
					} while (x < Width);
				}
			}
		}

		public void Erase()
		{
			Bitmap.Erase(new SKColor(0, 0, 0, 0));
		}

		public void RestoreFromData(SKBitmap data)
		{
			// The bitmap is replaced with a copy, so later strokes leave the passed snapshot
			// unchanged.
			Bitmap = data.Copy();
		}

		public SKBitmap GetWithBackground(SKPaint backgroundPaint)
		{
			// The new bitmap belongs to the caller and holds the drawing composited over the
			// background paint.
			SKBitmap bitmapForSaving = new SKBitmap(Width, Height, true);
			using (SKCanvas canvas = new SKCanvas(bitmapForSaving))
			{
				canvas.DrawRect(new SKRect(0.0f, 0.0f, Width, Height), backgroundPaint);
				canvas.DrawBitmap(Bitmap, 0, 0);
			}
			return bitmapForSaving;
		}

		/// <summary>
		/// Segment in a linear time flood-fill algorithm.
		/// </summary>
		private struct FloodFillSegment
		{
			public int Y { get; set; }
			public int Left { get; set; }
			public int Right { get; set; }

			public override string ToString()
			{
				return string.Format("{0}: {1} - {2}", Y, Left, Right);
			}
		}

		/// <summary>
		/// Stores visiting state of each pixel of the image.
		/// </summary>
		private class FloodFillBuffer
		{
			const byte NotVisited = 0;
			const byte Fill = 1;
			const byte Skip = 2;

			/// <summary>
			/// Indexed [y, x]: 0 means untested, 1 means matched and to be filled, 2 means tested
			/// and rejected.
			/// </summary>
			readonly byte[,] buffer;
			readonly SKBitmap bitmap;
			readonly Func<SKColor, bool> colorSelector;

			public FloodFillBuffer(SKBitmap bitmap, Func<SKColor, bool> colorSelector)
			{
				this.bitmap = bitmap;
				this.colorSelector = colorSelector;
				buffer = new byte[bitmap.Height, bitmap.Width];
			}

			public bool NeedsFill(int x, int y)
			{
				return buffer[y, x] == Fill;
			}

			/// <summary>
			/// Returns true only on the first visit to a matching pixel, so scans stop at pixels
			/// already claimed and no pixel is queued twice.
			/// </summary>
			public bool Visit(int x, int y)
			{
				// non-colored check is expensive because of getPixels
				if (buffer[y, x] != NotVisited)
					return false;
				bool result = colorSelector(bitmap.GetPixel(x, y));
				buffer[y, x] = result ? Fill : Skip;
				return result;
			}
		}
	}
}

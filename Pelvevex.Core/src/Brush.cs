/*
 * Draws brush strokes by stamping prebuilt circle images along a line on a Skia canvas. Each
 * change to radius, softness, color, eraser mode or pressure settings runs Update, which rebuilds
 * the blur filter, the paint and the stamp images before the next draw. DrawLine chooses a stamp
 * for each step by pressure and advances a pattern phase, which callers feed back in so dashes
 * carry on across joined segments. Static tables, built once, turn a wanted stroke opacity into a
 * per-stamp alpha so that overlapping stamps add up to it. Eraser mode stores the color alpha
 * inverted and uses stamps that scale down the destination alpha.
 */
using SkiaSharp;
using System;

namespace Pelvevex
{
	public class Brush : PropertyChangedImpl
	{
		/// <summary>
		/// Stamps are placed every radius/8 pixels, so about 2 * 8 = 16 stamps overlap any point on
		/// a line's axis; the cumulative tables below depend on this count.
		/// </summary>
		public static readonly int StampsPerRadius = 8;

		private static readonly SKPaint PreviewBackgroundPaint;

		private const int AlphaLevels = 256;
		private const double MaxAlpha = AlphaLevels - 1;

		/// <summary>
		/// Dash periods as multiples of Size, indexed by PatternIndex; a period of 0 gives a solid
		/// line.
		/// </summary>
		private static readonly float[] LinePatterns = { 0, 7, 3 };

		/// <summary>
		/// Indexed [stamp alpha, pixel alpha]. The plain table multiplies the two, e.g. [128, 255]
		/// gives 128. The eraser table moves the pixel alpha between the stamp alpha and 1, so a
		/// zero-alpha pixel inside the circle becomes the stamp alpha and an opaque pixel outside
		/// stays 255.
		/// </summary>
		private static readonly byte[,] ApplyOpacityTable = new byte[AlphaLevels, AlphaLevels];
		private static readonly byte[,] ApplyOpacityTableEraser = new byte[AlphaLevels, AlphaLevels];
		private static readonly byte[] AlphaToCumulativeTable = new byte[AlphaLevels];
		private static readonly byte[] AlphaToCumulativeTableEraser = new byte[AlphaLevels];

		static Brush()
		{
			PreviewBackgroundPaint = CreateCheckerPaint(new SKColor(240, 240, 240), SKColors.LightGray, 12);

			for (int i = 0; i < AlphaLevels; ++i)
			{
				double stopAlpha = i / MaxAlpha;
				for (int j = 0; j < AlphaLevels; ++j)
				{
					double drawAlpha = j / MaxAlpha;
					ApplyOpacityTable[i, j] = AlphaToByte(drawAlpha * stopAlpha);
					ApplyOpacityTableEraser[i, j] = AlphaToByte(drawAlpha * (1 - stopAlpha) + stopAlpha);
				}
			}

			for (int i = 0; i < AlphaLevels; ++i)
			{
				// Per-stamp alpha a' is chosen so that 16 overlapping stamps combine to the wanted
				// alpha a: 1 - (1 - a')^16 = a for normal painting. Eraser stamps multiply the
				// destination alpha, so there a'^16 = a.
				AlphaToCumulativeTable[i] = AlphaToByte(1 - Math.Pow(1 - i / MaxAlpha, 1d / 2 / StampsPerRadius));
				AlphaToCumulativeTableEraser[i] = AlphaToByte(Math.Pow(i / MaxAlpha, 1d / 2 / StampsPerRadius));
			}
		}

		private float radius;
		private float softness;
		private int patternIndex;
		private SKMaskFilter softnessMaskFilter;
		private bool isEraser;
		private SKPaint paint;
		private BrushPressureMode pressureMode;
		private SKColor color = SKColors.White;
		/// <summary>
		/// Entries [0] and [1] are the raw pressure range that is rescaled to 0..1, and [2] is the
		/// size or opacity multiplier of the lowest stamp.
		/// </summary>
		private float[] pressureParams = { 0.0f, 1.0f, 0.2f };

		private const int StampCount = 32;
		/// <summary>
		/// One stamp per pressure level; in pressure mode None only slot 0 is rebuilt and read.
		/// </summary>
		private SKImage[] stamps = new SKImage[StampCount];

		public Brush()
		{
			// Moving radius from 0 to 1 passes the change check and runs Update, so the stamps and
			// the paint exist before the first draw.
			Radius = 1.0f;
		}

		public float Size
		{
			get { return radius * 2; }

			set { Radius = value / 2; }
		}

		public float Radius
		{
			get { return radius; }
			set
			{
				// Changes of 0.01 or less are ignored and don't rebuild stamps; the stored radius
				// is at least 0.2.
				if (Math.Abs(radius - value) > 0.01f)
				{
					radius = Math.Max(value, 0.2f);
					Update();
					FirePropertyChanged(nameof(Radius));
					FirePropertyChanged(nameof(Size));
				}
			}
		}

		public SKColor Color
		{
			get { return color; }

			set
			{
				// There is no equality check: every set rebuilds the stamps and notifies the
				// opacity properties, because opacity is stored in the color's alpha.
				color = value;
				Update();
				FirePropertyChanged(nameof(Color));
				FirePropertyChanged(nameof(Opacity));
				FirePropertyChanged(nameof(OpacityFloat));
				FirePropertyChanged(nameof(OpaqueColor));
			}
		}

		public SKColor OpaqueColor
		{
			get { return color.WithAlpha(255); }
			set { Color = value.WithAlpha(color.Alpha); }
		}

		public byte Opacity
		{
			// In eraser mode the alpha holds 255 minus the opacity, e.g. Opacity 200 is stored as
			// alpha 55.
			get { return isEraser ? (byte)(255 - color.Alpha) : color.Alpha; }

			set
			{
				var colorAlpha = (byte)(isEraser ? 255 - value : value);
				if (colorAlpha != color.Alpha)
					Color = color.WithAlpha(colorAlpha);
			}
		}

		public float OpacityFloat
		{
			get { return Opacity; }
			set { Opacity = (byte)value; }
		}

		public bool IsEraser
		{
			get { return isEraser; }
			set
			{
				if (isEraser != value)
				{
					isEraser = value;
					// Inverting the alpha keeps the visible Opacity value the same across the mode
					// switch, and the Color setter then rebuilds the stamps for the new mode.
					Color = color.WithAlpha((byte)(255 - color.Alpha));
				}
			}
		}

		public float Softness
		{
			get { return softness; }
			set
			{
				// Clamped to 0..1 before the stamps are rebuilt.
				softness = Math.Min(Math.Max(value, 0.0f), 1.0f);
				Update();
				FirePropertyChanged(nameof(Softness));
				FirePropertyChanged(nameof(SoftnessPercent));
			}
		}

		public int SoftnessPercent
		{
			get { return (int)(Softness * 100); }
			set { Softness = value / 100.0f; }
		}

		public int PatternIndex
		{
			get { return patternIndex; }
			set
			{
				if (value != patternIndex)
				{
					patternIndex = value;
					FirePropertyChanged(nameof(PatternIndex));
				}
			}
		}

		public BrushPressureMode PressureMode
		{
			get { return pressureMode; }
			set
			{
				if (value != pressureMode)
				{
					pressureMode = value;
					Update();
					FirePropertyChanged(nameof(PressureMode));
				}
			}
		}

		public float PressureSensitivity
		{
			// Sensitivity 1 gives a lowest-stamp multiplier of 0; sensitivity 0 sets it to 1, so
			// every pressure level gets the full stamp.
			get { return 1.0f - pressureParams[2]; }

			set
			{
				if (value != 1.0f - pressureParams[2])
				{
					pressureParams[2] = 1.0f - value;
					Update();
					FirePropertyChanged(nameof(PressureSensitivity));
				}
			}
		}

		public int PressureSensitivityPercent
		{
			get { return (int)(PressureSensitivity * 100); }
			set { PressureSensitivity = value / 100.0f; }
		}

		private float RescalePressure(float pressure)
		{
			// Maps pressure linearly from [params[0], params[1]] to [0, 1], clamped at both ends;
			// with the defaults 0 and 1, a pressure of 0.5 stays 0.5.
			return Math.Min((Math.Max(pressure, pressureParams[0]) - pressureParams[0])
				/ (pressureParams[1] - pressureParams[0]), 1.0f);
		}

		public SKImage GetStamp(float pressure = 1.0f)
		{
			if (PressureMode == BrushPressureMode.None)
				return stamps[0];

			// Scales to 32 slots and clamps, e.g. pressure 0.5 picks slot 16, and pressure 1 gives
			// 32, which is clamped to 31.
			return stamps[Math.Min(Math.Max((int)(RescalePressure(pressure) * StampCount), 0), StampCount - 1)];
		}

		public static SKPaint CreateCheckerPaint(SKColor color1, SKColor color2, int squareSize)
		{
			// Builds a tile of 2x2 squares in color1, with color2 in the top-right and bottom-left
			// squares, and repeats it through the shader; the returned paint belongs to the
			// caller.
			using (var checkerPattern = new SKBitmap(squareSize * 2, squareSize * 2, true))
			{
				checkerPattern.Erase(color1);
				using (var checkerPatternCanvas = new SKCanvas(checkerPattern))
				using (var fillPaint = new SKPaint { Color = color2 })
				{
					checkerPatternCanvas.DrawRect(new SKRect(squareSize, 0, 2 * squareSize, squareSize), fillPaint);
					checkerPatternCanvas.DrawRect(new SKRect(0, squareSize, squareSize, 2 * squareSize), fillPaint);
				}
				return new SKPaint
				{
					Shader = SKShader.CreateBitmap(checkerPattern, SKShaderTileMode.Repeat, SKShaderTileMode.Repeat)
				};
			}
		}

		public int GetNumberOfSteps(float strokeLength)
		{
			// E.g. length 10 with radius 2 gives 10 / 2 * 8 = 40 steps.
			return (int)Math.Truncate(strokeLength / radius * StampsPerRadius);
		}

		public float DrawLine(SKCanvas canvas, SKPoint fromPoint, SKPoint toPoint, float patternPhase = 0.0f,
			float startPressure = 1.0f, float endPressure = 1.0f)
		{
			var delta = toPoint - fromPoint;
			var len = Geometry.Length(delta);
			int numberOfSteps = GetNumberOfSteps(len);
			return DrawLine(canvas, fromPoint, delta, len, numberOfSteps, patternPhase, startPressure, endPressure);
		}

		public float DrawLine(SKCanvas canvas, SKPoint fromPoint, SKPoint offset, float lenOffset, int totalNumberOfSteps,
			float patternPhase = 0.0f, float startPressure = 1.0f, float endPressure = 1.0f)
		{
			SKImage image = GetStamp(startPressure);
			// Images are drawn by their top-left corner, so the start is moved back by half the
			// stamp size to center the stamp on the line.
			var point = fromPoint - Geometry.Divide(new SKPoint(image.Width, image.Height), 2);
			var stepOffset = Geometry.Divide(offset, totalNumberOfSteps);

			var stepOffsetX = Math.Abs(stepOffset.X);
			var stepOffsetY = Math.Abs(stepOffset.Y);
			// When a step is under one pixel on both axes, it is widened so the longer axis moves
			// exactly one pixel, and the step count becomes that axis span rounded up. E.g. radius
			// 1 and offset (3, 1) give 25 steps of (0.12, 0.04), which become 3 steps of (1,
			// 0.33).
			if (stepOffsetX < 1.0f && stepOffsetY < 1.0f)
			{
				if (stepOffsetX < stepOffsetY)
				{
					stepOffset = Geometry.Multiply(stepOffset, 1.0f / stepOffsetY);
					totalNumberOfSteps = (int)Math.Ceiling(Math.Abs(offset.Y));
				}
				else
				{
					stepOffset = Geometry.Multiply(stepOffset, 1.0f / stepOffsetX);
					totalNumberOfSteps = (int)Math.Ceiling(Math.Abs(offset.X));
				}
			}
			var stepLength = Geometry.Length(stepOffset);

			var patternPeriod = LinePatterns[patternIndex] * Size;
			// For dashes, when the period is over twice the Size, stamps are drawn while the phase
			// is below period/2 - Size, then skipped for one more period; e.g. pattern 7 with Size
			// 4 draws for 10 px and skips 28. Pattern 0 gives threshold 1 and phase period 1, so
			// the phase always stays below 1 and every step draws.
			var drawThreshold = patternPeriod > Size * 2 ? patternPeriod / 2 - Size : 1.0f;
			var phasePeriod = drawThreshold + patternPeriod;
			for (int stepIndex = 0; stepIndex < totalNumberOfSteps; stepIndex++)
			{
				// Pressure is interpolated linearly per step; the last step stops one step short
				// of endPressure, which the next segment starts from.
				var currentPressure = (float)stepIndex / totalNumberOfSteps * (endPressure - startPressure) + startPressure;
				if (patternPhase < drawThreshold)
				{
					canvas.DrawImage(GetStamp(currentPressure), point.X, point.Y, paint);
				}
				point += stepOffset;
				patternPhase += stepLength;

				while (patternPhase >= phasePeriod)
					patternPhase -= phasePeriod;
			}

			// Callers pass this back as patternPhase for the next segment so the dash pattern
			// continues across joined lines.
			return patternPhase;
		}

		public void DrawPreview(SKCanvas canvas, SKColor frontColorForEraseBrush)
		{
			// The 21 points trace one sine period across 80% of the width and half of the height,
			// centered on the clip bounds.
			SKPoint[] points = new SKPoint[21];
			int halfCount = (points.Length - 1) / 2;
			var bounds = canvas.DeviceClipBounds;
			for (int i = 0; i < points.Length; i++)
			{
				float relative = (float)(i - halfCount) / halfCount;
				points[i] = new SKPoint(relative * bounds.Width * 0.4f,
					(float)Math.Sin(Math.PI * relative) * bounds.Height * 0.25f);
			}
			canvas.DrawRect(bounds, PreviewBackgroundPaint);
			using (var saveCanvasRestore = new SKAutoCanvasRestore(canvas, true))
			{
				var offset = new SKPoint(bounds.MidX, bounds.MidY);

				// The eraser preview draws into a layer filled with the given color, so the erased
				// path shows the checker background beneath it; the auto-restore composites the
				// layer back onto the canvas.
				if (IsEraser)
				{
					canvas.SaveLayer(null);
					canvas.Clear(frontColorForEraseBrush);
				}
				float patternPhase = 0.0f;
				// Pressure rises from 0 to 1 along the preview, so it shows the whole range of
				// pressure stamps.
				float pressureStep = 1.0f / (points.Length - 1);
				for (int i = 1; i < points.Length; i++)
				{
					patternPhase = DrawLine(canvas, offset + points[i - 1], offset + points[i], patternPhase,
						(i - 1) * pressureStep, i * pressureStep);
				}
			}
		}

		public void ProfileUpdate()
		{
			Update();
		}

		private void Update()
		{
			// The blur radius is softness times radius, and there is no blur when softness is 0.01
			// or less.
			var blurRadius = softness > 0.01f ? softness * radius : 0.0f;
			softnessMaskFilter?.Dispose();
			softnessMaskFilter = softness > 0.01f ? SKMaskFilter.CreateBlur(SKBlurStyle.Normal,
				SKMaskFilter.ConvertRadiusToSigma(blurRadius)) : null;

			paint?.Dispose();
			// Stamps are rendered with this paint. A normal brush uses an opaque color. The eraser
			// uses Src blending with alpha 0, so the circle cuts a transparent hole into the white
			// stamp background.
			SKPaint newPaint = new SKPaint
			{
				IsAntialias = softness > 0.0f,
				Color = color.WithAlpha((byte)(isEraser ? 0 : 255)),
				MaskFilter = softnessMaskFilter,
				BlendMode = IsEraser ? SKBlendMode.Src : SKBlendMode.SrcOver,
			};
			try
			{
				// +2 is to guarantee that we will get at least one point inside in the case of eraser
				int stampSize = (int)Math.Ceiling(2 * (radius + blurRadius + 2));
				UpdateStamps(stampSize, radius, newPaint);

				// In eraser mode the kept paint draws stamps with DstIn, which multiplies the
				// destination alpha by the stamp alpha. Its ownership moves to the field, so the
				// finally block doesn't dispose it.
				if (isEraser)
				{
					newPaint.BlendMode = SKBlendMode.DstIn;
					newPaint.Color = SKColors.White;
					paint = newPaint;
					newPaint = null;
				}
			}
			finally
			{
				newPaint?.Dispose();
			}
		}

		private static byte AlphaToByte(double alpha)
		{
			// Values of 1 or more map to 255; lower values are truncated, e.g. 0.5 gives 127.
			if (alpha >= 1)
				return 255;
			return (byte)(alpha * MaxAlpha);
		}

		/// <summary>
		/// Renders the circle, then rewrites every pixel's alpha through the opacity tables, using
		/// a per-stamp alpha taken from the cumulative tables; opacity is the pressure multiplier
		/// in the range 0..1.
		/// </summary>
		private SKImage CreateStamp(int stampSize, float radius, float opacity, SKPaint newPaint)
		{
			using (var newBitmap = new SKBitmap(stampSize, stampSize, false))
			{
				newBitmap.Erase(isEraser ? SKColors.White : SKColors.Transparent);
				using (var newBitmapCanvas = new SKCanvas(newBitmap))
				using (var circlePath = new SKPath())
				{
					circlePath.AddCircle(0, 0, radius);

					newBitmapCanvas.Translate(stampSize / 2.0f, stampSize / 2.0f);
					newBitmapCanvas.DrawPath(circlePath, newPaint);
				}
				// For the eraser, the table index moves from 255 (nothing erased) at opacity 0 to
				// the stored alpha at opacity 1.
				var alpha = IsEraser ? AlphaToCumulativeTableEraser[(byte)(MaxAlpha * (1 - opacity) + opacity * color.Alpha)] : AlphaToCumulativeTable[(byte)(opacity * color.Alpha)];
				SKColor TransformPixel(SKColor pixel)
				{
					if (isEraser)
						return pixel.WithAlpha(ApplyOpacityTableEraser[alpha, pixel.Alpha]);
					else
						return pixel.WithAlpha(ApplyOpacityTable[alpha, pixel.Alpha]);
				}

				// Each result in the top-left quadrant is mirrored into the other three quadrants;
				// for an even size such as 6, half is 3, and the quadrants cover all 36 pixels.
				int stampHalfSize = stampSize / 2;
				for (int halfStampY = 0; halfStampY < stampHalfSize; halfStampY++)
				{
					for (int halfStampX = 0; halfStampX < stampHalfSize; halfStampX++)
					{
						SKColor pixel = newBitmap.GetPixel(halfStampX, halfStampY);
						SKColor result = TransformPixel(pixel);

						// for performance, we exploit radial symmetry.
						newBitmap.SetPixel(halfStampX, halfStampY, result);
						newBitmap.SetPixel(stampSize - 1 - halfStampX, halfStampY, result);
						newBitmap.SetPixel(halfStampX, stampSize - 1 - halfStampY, result);
						newBitmap.SetPixel(stampSize - 1 - halfStampX, stampSize - 1 - halfStampY, result);
					}
				}
				if (stampSize % 2 == 1) // fill axes.
				{
					// For an odd size such as 7, half is 3, so the quadrant loop misses row 3 and
					// column 3; this loop fills them from their left and top halves.
					for (int halfStampY = 0; halfStampY < stampHalfSize; halfStampY++)
					{
						SKColor pixel = newBitmap.GetPixel(halfStampY, stampHalfSize);
						SKColor result = TransformPixel(pixel);

						// for performance, we exploit radial symmetry.
						newBitmap.SetPixel(halfStampY, stampHalfSize, result);
						newBitmap.SetPixel(stampSize - 1 - halfStampY, stampHalfSize, result);
						newBitmap.SetPixel(stampHalfSize, halfStampY, result);
						newBitmap.SetPixel(stampHalfSize, stampSize - 1 - halfStampY, result);
					}

					// centre pixel
					newBitmap.SetPixel(stampHalfSize, stampHalfSize,
						TransformPixel(newBitmap.GetPixel(stampHalfSize, stampHalfSize)));
				}

				return SKImage.FromBitmap(newBitmap);
			}
		}

		private void UpdateStamps(int stampSize, float radius, SKPaint newPaint)
		{
			// All existing stamps are disposed before they are rebuilt.
			for (int i = 0; i < StampCount; i++)
				stamps[i]?.Dispose();

			switch (pressureMode)
			{
				case BrushPressureMode.None:
					stamps[0] = CreateStamp(stampSize, radius, 1.0f, newPaint);
					break;

				case BrushPressureMode.Width:
					for (int i = 0; i < StampCount; i++)
					{
						// The last index gives a multiplier just below 1.
						var rel = (float)i / StampCount;
						// The multiplier rises linearly from pressureParams[2] towards 1; with
						// 0.2, slot 0 gives 0.2 and slot 31 gives 0.975.
						var mult = pressureParams[2] + rel * (1.0f - pressureParams[2]);
						stamps[i] = CreateStamp(stampSize, mult * radius, 1.0f, newPaint);
					}
					break;

				case BrushPressureMode.Opacity:
					for (int i = 0; i < StampCount; i++)
					{
						var rel = (float)i / StampCount;
						var mult = pressureParams[2] + rel * (1.0f - pressureParams[2]);
						// Cubing makes opacity fall off faster at low pressure: 0.2 becomes 0.008.
						mult = (float)Math.Pow(mult, 3);
						stamps[i] = CreateStamp(stampSize, radius, mult, newPaint);
					}
					break;

				case BrushPressureMode.Mixed:
					for (int i = 0; i < StampCount; i++)
					{
						// Size follows pressure as in Width, opacity as in Opacity.
						var rel = (float)i / StampCount;
						var mult = pressureParams[2] + rel * (1.0f - pressureParams[2]);
						stamps[i] = CreateStamp(stampSize, mult * radius, (float)Math.Pow(mult, 3), newPaint);
					}
					break;
			}
		}
	}
}

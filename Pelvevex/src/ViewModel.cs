/*
 * Holds the state behind a symmetric painting view and turns pointer input into drawing, panning,
 * pinch-zooming, filling, grid adjustment and colour picking. Two matrices, one kept as the
 * inverse of the other, map between drawing and window coordinates; the Scale and Offset setters
 * rewrite the forward matrix, clamp it so the drawing stays in view, and re-invert it. Pointer
 * events feed a list of active pointers: one pointer acts by the current window mode, two pointers
 * pan and zoom, and a finished stroke is committed to History when its pointer goes up. The active
 * symmetry's control points are shared with DrawOnScreen under a lock, and change notifications
 * plus RepaintCallback tell the UI what to refresh.
 */
using Pelvevex.Symmetries;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Pelvevex
{
	/// <summary>
	/// Implements IPointerHandler so a host view can forward pointer down, move and up events;
	/// PropertyChangedImpl supplies the FirePropertyChanged used by the bindable properties below.
	/// </summary>
	public sealed class ViewModel : PropertyChangedImpl, IPointerHandler
	{
		#region Constants

		// The minimum zoom applies only if it doesn't make the drawing smaller than the window.
		const float MinimumZoom = 1;
		/// <summary>
		/// Upper clamp applied by the Scale setter: at 10, one drawing pixel covers at most ten
		/// window pixels.
		/// </summary>
		const float MaximumZoom = 10;

		/// <summary>
		/// Length in view pixels of each dash and each gap in grid lines; the density setter
		/// multiplies it into raw pixels.
		/// </summary>
		const float GridLineDashLength = 5;
		#endregion

		#region Scale-dependent state

		// Pixels per viewport pixel correspond to the physical size of viewport pixels.
		// If we target a 96 DPI system, they correspond to the size of default size logical pixels,
		// which are 1/96 inch. Otherwise, we need to adjust them.
		public float RawPixelsPerViewPixel
		{
			get { return rawPixelsPerViewPixel; }
			// Rebuilds the sizes that depend on display density: the pin bitmap, the grid centre
			// radius, the grid stroke widths and dash patterns, and the fixed brush sizes. It then
			// asks for a repaint.
			set
			{
				rawPixelsPerViewPixel = value;

				// At 2 raw pixels per view pixel the pins are 100 pixels square; GetPinBitmap
				// reads GridPinSize, so the size has to be set before the bitmap is rebuilt.
				GridPinSize = (int)(50 * rawPixelsPerViewPixel);
				pinBitmap?.Dispose();
				pinBitmap = GetPinBitmap();

				GridCenterRadius = 6 * rawPixelsPerViewPixel;
				gridCenterPaint.StrokeWidth = 0.8f * rawPixelsPerViewPixel;

				float dashSize = GridLineDashLength * rawPixelsPerViewPixel;
				gridLinePaintBlack.StrokeWidth = 0.4f * rawPixelsPerViewPixel;
				// Both dash patterns use the same on and off lengths, but the black one is shifted
				// by a full dash, so white dashes fall in the black pattern's gaps and the line
				// shows on both light and dark pixels.
				gridLinePaintBlack.PathEffect = SKPathEffect.CreateDash(new float[] { dashSize, dashSize }, dashSize);
				gridLinePaintWhite.StrokeWidth = 0.4f * rawPixelsPerViewPixel;
				gridLinePaintWhite.PathEffect = SKPathEffect.CreateDash(new float[] { dashSize, dashSize }, 0);

				// In general, we should make sure that brushes painted at 100% are pixel-precise.
				var fixedBrushSizes = new List<float>();
				// Flooring keeps each preset a whole number of raw pixels; at 1.5 raw pixels per
				// view pixel the presets become 1, 4, 12 and 24.
				fixedBrushSizes.Add((float)Math.Floor(rawPixelsPerViewPixel));
				fixedBrushSizes.Add((float)Math.Floor(rawPixelsPerViewPixel * 3));
				fixedBrushSizes.Add((float)Math.Floor(rawPixelsPerViewPixel * 8));
				fixedBrushSizes.Add((float)Math.Floor(rawPixelsPerViewPixel * 16));
				FixedBrushSizes = fixedBrushSizes;

				RepaintCallback?.Invoke();
			}
		}

		/// <summary>
		/// Recomputed each time RawPixelsPerViewPixel is set; FixedBrushSizeIndex looks up the
		/// current brush size in this list.
		/// </summary>
		public IReadOnlyList<float> FixedBrushSizes { get; private set; }
		#endregion

		#region Scale-independent state

		/// <summary>
		/// Always invoked through ?., so leaving it null only skips repaint requests.
		/// </summary>
		public Action RepaintCallback { get; set; }
		public Action<string> LogCallback { get; set; }
		/// <summary>
		/// Factor used by StepZoom: magnifying multiplies Scale by it and shrinking divides by it,
		/// so with 1.25 one step in and one step out return to the same scale unless a clamp
		/// intervened.
		/// </summary>
		public float ZoomStep { get; set; }
		public Drawing Drawing { get; private set; }
		/// <summary>
		/// Serialises access to the active symmetry's control points and rotation count between the
		/// pointer handlers, the rotation setter, EndAdjustMode and DrawOnScreen.
		/// </summary>
		readonly object viewModelLock = new object();
		public object File
		{
			set
			{
				// The notification is raised on every write, even when the value is unchanged.
				file = value;
				FirePropertyChanged(nameof(File));
			}
			get { return file; }
		}
		public SKPaint BackgroundPaint { get; }
		public History History { get; }
		public SymmetryDescriptor[] Symmetries { get; }
		public Brush DrawBrush { get; }
		public Brush EraseBrush { get; }
		/// <summary>
		/// The opacity and softness presets are compared exactly with the current brush by the
		/// index properties below.
		/// </summary>
		public readonly IReadOnlyList<byte> FixedBrushOpacities;
		public readonly IReadOnlyList<float> FixedBrushSoftness;

		public Brush CurrentBrush
		{
			get { return currentBrush; }
			// Switching brush changes what the index and pressure properties read, so all five are
			// announced again; later changes of the brush itself arrive through
			// Brush_PropertyChanged.
			private set
			{
				if (value != currentBrush)
				{
					currentBrush = value;
					FirePropertyChanged(nameof(FixedBrushSizeIndex));
					FirePropertyChanged(nameof(FixedBrushOpacityIndex));
					FirePropertyChanged(nameof(FixedBrushSoftnessIndex));
					FirePropertyChanged(nameof(PressureMode));
					FirePropertyChanged(nameof(PressureSensitivity));
				}
			}
		}

		/// <summary>
		/// Returns the preset position of the current brush size, or -1 when none matches; sizes
		/// count as equal within 0.1 because presets are floats derived from the density.
		/// </summary>
		public int FixedBrushSizeIndex
		{
			get
			{
				for (int i = 0; i < FixedBrushSizes.Count; i++)
				{
					if (Math.Abs(FixedBrushSizes[i] - currentBrush.Size) < 0.1f) { return i; }
				}
				return -1;
			}
			set
			{
				// Out-of-range values, including -1, are ignored with no notification.
				if (value >= 0 && value < FixedBrushSizes.Count)
				{
					currentBrush.Size = FixedBrushSizes[value];
					FirePropertyChanged(nameof(FixedBrushSizeIndex));
				}
			}
		}

		/// <summary>
		/// Works like FixedBrushSizeIndex but compares the byte opacity exactly.
		/// </summary>
		public int FixedBrushOpacityIndex
		{
			get
			{
				for (int i = 0; i < FixedBrushOpacities.Count; i++)
				{
					if (FixedBrushOpacities[i] == currentBrush.Opacity) { return i; }
				}
				return -1;
			}
			set
			{
				if (value >= 0 && value < FixedBrushOpacities.Count)
				{
					currentBrush.Opacity = FixedBrushOpacities[value];
					FirePropertyChanged(nameof(FixedBrushOpacityIndex));
				}
			}
		}

		/// <summary>
		/// Softness uses exact float equality, so only a value taken from the list itself matches.
		/// </summary>
		public int FixedBrushSoftnessIndex
		{
			get
			{
				for (int i = 0; i < FixedBrushSoftness.Count; i++)
				{
					if (FixedBrushSoftness[i] == currentBrush.Softness) { return i; }
				}
				return -1;
			}
			set
			{
				if (value >= 0 && value < FixedBrushSoftness.Count)
				{
					currentBrush.Softness = FixedBrushSoftness[value];
					FirePropertyChanged(nameof(FixedBrushSoftnessIndex));
				}
			}
		}

		/// <summary>
		/// Reads and writes go straight to the current brush, so the value follows whichever brush
		/// CurrentBrush holds.
		/// </summary>
		public BrushPressureMode PressureMode
		{
			get { return currentBrush.PressureMode; }
			set
			{
				if (value != currentBrush.PressureMode)
				{
					currentBrush.PressureMode = value;
					FirePropertyChanged(nameof(PressureMode));
				}
			}
		}

		public float PressureSensitivity
		{
			get { return currentBrush.PressureSensitivity; }
			set
			{
				// Values outside 0 to 1 are dropped silently and the brush keeps its old
				// sensitivity.
				if (value != currentBrush.PressureSensitivity && value >= 0 && value <= 1)
				{
					currentBrush.PressureSensitivity = value;
					FirePropertyChanged(nameof(PressureSensitivity));
				}
			}
		}

		public SymmetryDescriptor ActiveSymmetryDescriptor
		{
			get { return activeSymmetryDescriptor; }
			set
			{
				// Selecting the same descriptor again does nothing, so the existing control points
				// are not rebuilt.
				if (activeSymmetryDescriptor != value)
				{
					SetActiveSymmetry(value);
				}
			}
		}

		public Symmetry ActiveSymmetry => activeSymmetry;

		/// <summary>
		/// Read by DrawLines and DrawFill to choose between symmetric and single application, and
		/// by DrawOnScreen for the grid.
		/// </summary>
		public bool UseSymmetry
		{
			get { return useSymmetry; }
			set
			{
				useSymmetry = value;
				FirePropertyChanged(nameof(UseSymmetry));
				RepaintCallback?.Invoke();
			}
		}

		/// <summary>
		/// The grid is drawn only when this and UseSymmetry are both true, or whenever the window
		/// is in AdjustGrid mode.
		/// </summary>
		public bool DisplayGrid
		{
			get { return displayGrid; }
			set
			{
				displayGrid = value;
				FirePropertyChanged(nameof(DisplayGrid));
				RepaintCallback?.Invoke();
			}
		}

		public float Scale
		{
			get { return matrixDrawingToWindow.ScaleX; }
			set
			{
				// The lower bound is the scale that fits the whole drawing in the window, capped
				// at 1: a 2000x1000 drawing in a 1000x800 window gives min(1, 0.5, 0.8) = 0.5,
				// while a drawing smaller than the window gives 1.
				float minScale = Math.Min(1, Math.Min((float)windowWidth / Drawing.Width, (float)windowHeight / Drawing.Height));
				matrixDrawingToWindow.ScaleX = matrixDrawingToWindow.ScaleY = Math.Min(Math.Max(value, minScale), MaximumZoom);
				// Both axes share one factor, which is why ScaleX alone stands for the zoom; the
				// inverse is refreshed so WindowToDrawing agrees.
				matrixDrawingToWindow.TryInvert(out matrixWindowToDrawing);
			}
		}

		public SKPoint Offset
		{
			get { return new SKPoint(matrixDrawingToWindow.TransX, matrixDrawingToWindow.TransY); }
			set
			{
				matrixDrawingToWindow.TransX = value.X;
				matrixDrawingToWindow.TransY = value.Y;

				// These read Scale, so Scale has to be set before Offset for the clamp to use the
				// new zoom.
				float scaledDrawingWidth = Drawing.Width * Scale;
				float scaledDrawingHeight = Drawing.Height * Scale;

				// When the scaled drawing is at least as wide as the window, its left edge may not
				// pass right of 0 nor its right edge left of the window edge; otherwise it is
				// centred, so a 500 pixel wide drawing in an 800 pixel window always gets TransX
				// 150.
				if (scaledDrawingWidth >= windowWidth)
				{
					if (matrixDrawingToWindow.TransX > 0) { matrixDrawingToWindow.TransX = 0; }
					if (matrixDrawingToWindow.TransX + scaledDrawingWidth < windowWidth) { matrixDrawingToWindow.TransX = windowWidth - scaledDrawingWidth; }
				}
				else
				{
					matrixDrawingToWindow.TransX = (windowWidth - scaledDrawingWidth) / 2;
				}
				if (scaledDrawingHeight >= windowHeight)
				{
					if (matrixDrawingToWindow.TransY > 0) { matrixDrawingToWindow.TransY = 0; }
					if (matrixDrawingToWindow.TransY + scaledDrawingHeight < windowHeight) { matrixDrawingToWindow.TransY = windowHeight - scaledDrawingHeight; }
				}
				else
				{
					matrixDrawingToWindow.TransY = (windowHeight - scaledDrawingHeight) / 2;
				}

				matrixDrawingToWindow.TryInvert(out matrixWindowToDrawing);
			}
		}

		public MainWindowMode WindowMode
		{
			get { return windowMode; }
			private set
			{
				if (windowMode != value)
				{
					windowMode = value;
					FirePropertyChanged(nameof(WindowMode));
					RepaintCallback?.Invoke();
				}
			}
		}

		public SKColor ColorPickerColor { get; private set; }

		public double MaximumRotations { get; } 

		public double AdjustNFoldRotation
		{
			get { return activeSymmetry?.NFoldRotation ?? 0; }
			set
			{
				// The value is truncated on write, so 3.7 passes the checks and stores 3; values
				// below 2, above MaximumRotations or equal to the current count are ignored.
				if (activeSymmetry != null && activeSymmetry.NFoldRotation != value && value >= 2 && value <= MaximumRotations)
				{
					// Holding the lock keeps DrawOnScreen from reading the symmetry while its
					// rotation count changes.
					lock (viewModelLock)
					{
						activeSymmetry.NFoldRotation = (int)value;
						FirePropertyChanged(nameof(AdjustNFoldRotation));
						RepaintCallback?.Invoke();
					}
				}
			}
		}
		#endregion

		public void SetDrawing(Drawing drawing, object file)
		{
			// The old size decides whether the symmetry must be rebuilt; before any drawing it is
			// (0,0), which differs from any real size.
			var oldDrawingSize = Drawing?.Size ?? default(SKPoint);
			Drawing = drawing;

			// If a descriptor was chosen while no drawing existed, only the descriptor was stored,
			// and the size change below creates its symmetry.
			if (ActiveSymmetryDescriptor == null)
			{
				// Kaleidoscope3 is the default when no symmetry was chosen yet.
				SetActiveSymmetry(Kaleidoscope3Symmetry.Descriptor);
			}
			else if (oldDrawingSize != Drawing.Size)
			{
				// Control points are reset to the default layout, since old positions were placed
				// for the old drawing size.
				SetActiveSymmetry(activeSymmetryDescriptor, true);
			}
			File = file;
			// History is cleared, seeded with the new bitmap, and that state is marked as saved.
			History.Clear();
			History.Store(drawing.Bitmap);
			History.OnSavedToFile();

			// Scale 0 is clamped up to the fit-to-window minimum; the offset is then clamped and
			// centred for that scale.
			Scale = 0;
			Offset = new SKPoint(0, 0);
			Center(false);

			FirePropertyChanged(nameof(Drawing));
			RepaintCallback?.Invoke();
		}

		public void WindowSizeChanged(int width, int height, bool fitDrawingToWindow = false)
		{
			windowWidth = width;
			windowHeight = height;

			// Window is created before the Drawing.
			if (Drawing == null)
			{
				// The first size report creates a blank drawing of exactly the window's size, and
				// SetDrawing fits and centres it.
				SetDrawing(new Drawing(width, height), file);
				return;
			}

			if (fitDrawingToWindow)
			{
				// Scale 0 resolves to the fit-to-window scale as in SetDrawing; without the flag
				// the zoom is kept and only the offset is adjusted through Center.
				Scale = 0;
			}
			Center(false);
		}

		public void PointerDown(int pointerId, SKPoint position, MouseButton mouseButton, bool isEraser, float pressure)
		{
			// A stroke still open from an earlier pointer is rolled back rather than stored, for
			// example when a second finger lands mid-stroke.
			EndDrawing(false);

			if (activePoints.Any(ps => ps.PointerId == pointerId))
			{
				return;
			}
			var dwpos = WindowToDrawing(position);
			// Presses outside the drawing are not tracked, so later moves and ups of that pointer
			// are ignored.
			if (!Drawing.Bounds.Contains(dwpos))
			{
				return;
			}

			activePoints.Add(new PointerState
			{
				PointerId = pointerId,
				Position = position,
				MouseButton = mouseButton,
				IsEraser = isEraser,
				Pressure = pressure,
			});
			// Remembers the most pointers seen in this gesture; once a pinch has happened, a
			// single remaining finger neither draws nor fills until all pointers are lifted.
			maxActivePoints = Math.Max(activePoints.Count, maxActivePoints);
			// Both are in drawing coordinates: startPointD anchors pin dragging and previousPointD
			// is where the next stroke segment starts.
			previousPointD = startPointD = dwpos;
			if (activePoints.Count == 1)
			{
				previousPoint = position;

				// Each gesture starts the brush pattern afresh and with no pin held.
				patternPhase = 0;
				grabbedControlPointIndex = -1;
				switch (windowMode)
				{
					case MainWindowMode.AdjustGrid:
						lock (viewModelLock)
						{
							// The first pin whose enlarged bounds contain the press is grabbed, so
							// with overlapping pins the lower index wins.
							for (int i = 0; i < activeSymmetryDescriptor.ControlPointsCount; i++)
							{
								// Pins are drawn in window pixels, so they are hit there too.
								var rect = GetPinBounds(DrawingToWindow(activeSymmetry.ControlPoints[i]));
								// Three view pixels of slack on each side make the pin easier to
								// hit.
								rect.Inflate(3 * RawPixelsPerViewPixel, 3 * RawPixelsPerViewPixel);
								if (rect.Contains(position))
								{
									grabbedControlPointIndex = i;
									grabbedOriginalControlPoint = activeSymmetry.ControlPoints[i];
									return;
								}
							}
						}
						break;
				}
			}
			else if (activePoints.Count == 2)
			{
				// For a pinch, previousPoint becomes the midpoint of the two fingers and
				// previousLength their distance, the baselines PointerMove compares against.
				previousPoint = Geometry.Divide(activePoints[0].Position + activePoints[1].Position, 2);
				previousLength = Geometry.Length(activePoints[0].Position - activePoints[1].Position);
			}
		}

		public void PointerUp(int pointerId, bool accepted = true)
		{
			int pos = activePoints.FindIndex(ps => ps.PointerId == pointerId);
			if (pos < 0)
			{
				return;
			}

			// A fill happens only on release of the sole pointer of a gesture that never had more
			// than one, at the last position PointerMove recorded.
			if (activePoints.Count == 1 && windowMode == MainWindowMode.Fill && maxActivePoints == 1)
			{
				DrawFill(WindowToDrawing(activePoints[pos].Position), DrawBrush.Color);
				RepaintCallback?.Invoke();
			}

			activePoints.RemoveAt(pos);
			// Accepted ends store any painted stroke in History; with accepted false the last
			// stored state is copied back, discarding it.
			EndDrawing(accepted);
			if (activePoints.Count == 0)
			{
				maxActivePoints = 0;
			}
		}

		public void PointerMove(int pointerId, SKPoint position, float pressure)
		{
			var ps = activePoints.FirstOrDefault(a => a.PointerId == pointerId);
			if (ps == null)
			{
				return;
			}
			if (ps.Position == position)
			{
				// Ignore duplicate events.
				return;
			}
			if (activePoints.Count == 2)
			{
				// The moving finger is updated first so the midpoint and distance use its new
				// position.
				ps.Position = position;
				var newMediatrix = Geometry.Divide(activePoints[0].Position + activePoints[1].Position, 2);
				var newLength = Geometry.Length(activePoints[0].Position - activePoints[1].Position);
				// Panning by the midpoint's movement comes before zooming about the new midpoint;
				// fingers moving from 100 to 150 pixels apart zoom by 1.5.
				Offset += newMediatrix - previousPoint;
				ZoomRelative(newMediatrix, newLength / previousLength);
				previousPoint = newMediatrix;
				previousLength = newLength;
			}
			else if (activePoints.Count == 1 && maxActivePoints == 1)
			{
				// The middle button pans by the pointer's movement in window pixels, whatever the
				// mode.
				if (activePoints[0].MouseButton == MouseButton.Middle)
				{
					Offset += position - activePoints[0].Position;
					RepaintCallback?.Invoke();
				}
				else
				{

					var dwpos = WindowToDrawing(position);
					switch (windowMode)
					{
						case MainWindowMode.Draw:
						case MainWindowMode.Erase:
							var offset = dwpos - previousPointD;
							float lenOffset = Geometry.Length(offset);
							// A pen eraser or the right button always erases; otherwise the
							// current brush is used, which is EraseBrush in Erase mode.
							var currentBrush = activePoints[0].IsEraser || activePoints[0].MouseButton == MouseButton.Right ? EraseBrush : this.currentBrush;
							int numberOfSteps = currentBrush.GetNumberOfSteps(lenOffset);
							// A move too short for one step leaves previousPointD alone, so the
							// distance accumulates over later moves instead of being lost.
							if (numberOfSteps >= 1)
							{
								isDrawing = true;
								// The previous event's pressure and this one's are passed as the
								// segment's start and end pressures.
								DrawLines(currentBrush, previousPointD, offset, lenOffset, numberOfSteps, ps.Pressure, pressure);
								previousPointD = dwpos;
								RepaintCallback?.Invoke();
							}
							break;

						case MainWindowMode.AdjustGrid:
							lock (viewModelLock)
							{
								if (grabbedControlPointIndex >= 0)
								{
									// The pin follows the pointer's total movement since the
									// press, added to where the pin started, so rejected moves do
									// not build up drift.
									var newpoint = grabbedOriginalControlPoint + dwpos - startPointD;
									bool invalidSymmetry = false;
									var newControl = activeSymmetry.ControlPoints.ToList();
									// Against each other control point, a distance under 50
									// drawing pixels rejects the move, and a gap under 4 pixels on
									// either axis snaps the candidate to that point's coordinate.
									for (int i = 0; i < activeSymmetryDescriptor.ControlPointsCount; i++)
									{
										if (i != grabbedControlPointIndex)
										{
											// Prevent the control points from collapsing too much,
											// because scale factors that are very small (1e-18) 
											// or very large (1e34) often seem to cause crashes on Windows,
											// especially when drawing with the mirror symmetry. Avoid it.
											if (Geometry.GetDistanceTo(newControl[i], newpoint) < 50)
											{
												invalidSymmetry = true;
											}
											// Magnetic edges when the points are aligned
											if (Math.Abs(newControl[i].X - newpoint.X) < 4)
											{
												newpoint.X = newControl[i].X;
											}
											if (Math.Abs(newControl[i].Y - newpoint.Y) < 4)
											{
												newpoint.Y = newControl[i].Y;
											}
										}
									}

									// Prevent the control points from leaving the Drawing area.
									// It's the same issue as above: it can cause epic crashes on Windows.
									// Try symmetries 10.00, 3.iva, 5.iv and 6.i.
									newControl[grabbedControlPointIndex] = newpoint;
									// A cosine above 0.99 between the two edges from point 0 means
									// the three points lie within about 8 degrees of one line,
									// which rejects the move.
									if (activeSymmetryDescriptor.ControlPointsCount == 3)
									{
										var diff1 = newControl[1] - newControl[0];
										var diff2 = newControl[2] - newControl[0];
										var cosine = Math.Abs(Geometry.DotProduct(diff1, diff2)) / Geometry.Length(diff1) / Geometry.Length(diff2);
										if (cosine > 0.99)
										{
											invalidSymmetry = true;
										}
									}
									if (!Drawing.Bounds.Contains(newpoint))
									{
										invalidSymmetry = true;
									}
									// A rejected move changes nothing, so the pin stays at its
									// last valid place.
									if (!invalidSymmetry)
									{
										activeSymmetry.SetControlPoints(newControl);
										RepaintCallback?.Invoke();
									}
								}
							}
							break;

						case MainWindowMode.PickColor:
							// Clamping to the last pixel row and column keeps the picker reading
							// an edge pixel when dragged past the drawing.
							var pickingPos = Geometry.ClipToRect(
								dwpos,
								new SKRect(0, 0, Drawing.Width - 1, Drawing.Height - 1));
							ColorPickerColor = Drawing.Bitmap.GetPixel((int)pickingPos.X, (int)pickingPos.Y);
							if (ColorPickerColor.Alpha == 0) { ColorPickerColor = BackgroundPaint.Color; }
							// The picker is shown at the clamped position, not under the raw
							// pointer.
							previousPoint = DrawingToWindow(pickingPos);
							previousPointD = pickingPos;
							RepaintCallback?.Invoke();
							break;
					}
				}
				// Stored after handling, so the next move measures from here and duplicate
				// detection compares against this position.
				ps.Position = position;
				ps.Pressure = pressure;
			}
		}

		public void StepZoom(SKPoint centerW, bool magnify)
		{
			ZoomRelative(centerW, magnify ? ZoomStep : 1 / ZoomStep);
		}

		public void ZoomRelative(SKPoint centerW, float factor)
		{
			ZoomToScale(centerW, Scale * factor);
		}

		public void ZoomToScale(SKPoint centerW, float newScale)
		{
			// The drawing point under centerW is taken before the scale changes, then the offset
			// is solved so that point maps back to centerW: centerD (10,10) at scale 2 under
			// centerW (100,100) gives offset (80,80), which the Offset clamp may still move.
			var centerD = WindowToDrawing(centerW);
			Scale = newScale;
			Offset = centerW - Geometry.Multiply(centerD, Scale);
			RepaintCallback?.Invoke();
		}

		public void Center(bool repaint = true)
		{
			var newOffset = Offset;
			// Axes where the window exceeds the drawing get a centring offset; the Offset setter
			// then clamps both axes.
			if (windowWidth > Drawing.Width)
			{
				newOffset = new SKPoint((windowWidth - Drawing.Width) / 2, newOffset.Y);
			}
			if (windowHeight > Drawing.Height)
			{
				newOffset = new SKPoint(newOffset.X, (windowHeight - Drawing.Height) / 2);
			}
			Offset = newOffset;

			if (repaint) { RepaintCallback?.Invoke(); }
		}

		public void SetToolMode(MainWindowMode newMode)
		{
			// Only the three tool modes are handled; any other value is ignored here, and the
			// adjust modes are entered through StartAdjustMode.
			switch (newMode)
			{
				case MainWindowMode.Draw:
				case MainWindowMode.Erase:
				case MainWindowMode.Fill:
					WindowMode = newMode;
					// Draw and Fill share DrawBrush; Fill takes its colour from it in PointerUp.
					if (newMode == MainWindowMode.Draw || newMode == MainWindowMode.Fill)
					{
						CurrentBrush = DrawBrush;
					}
					else if (newMode == MainWindowMode.Erase)
					{
						CurrentBrush = EraseBrush;
					}
					break;
			}
		}

		public void StartAdjustMode(MainWindowMode newMode)
		{
			// The mode to return to is recorded for EndAdjustMode.
			lastToolMode = windowMode;

			if (newMode == MainWindowMode.AdjustGrid)
			{
				// A copy of the control points and the rotation count is saved so a cancel can
				// restore them.
				controlPointsBeforeAdjust = activeSymmetry.ControlPoints.ToList();
				AdjustNFoldRotation = nfoldBeforeAdjust = activeSymmetry.NFoldRotation;
			}

			if (newMode == MainWindowMode.PickColor)
			{
				// The picker starts at the drawing's centre, wherever the view shows it.
				previousPointD = new SKPoint(Drawing.Width / 2f, Drawing.Height / 2f);
				previousPoint = DrawingToWindow(previousPointD);
				// The int cast floors the centre to a real pixel, column 50 for a 101 pixel wide
				// drawing.
				ColorPickerColor = Drawing.Bitmap.GetPixel((int)previousPointD.X, (int)previousPointD.Y);
				// Transparent pixels show the background, as when the picker moves.
				if (ColorPickerColor.Alpha == 0) { ColorPickerColor = BackgroundPaint.Color; }
			}

			WindowMode = newMode;
		}

		public void EndAdjustMode(bool accept)
		{
			// Cancelling a grid adjustment restores the saved points and count under the lock;
			// accepting keeps the edited ones.
			if (windowMode == MainWindowMode.AdjustGrid && !accept)
			{
				lock (viewModelLock)
				{
					activeSymmetry.SetControlPoints(controlPointsBeforeAdjust);
					activeSymmetry.NFoldRotation = nfoldBeforeAdjust;
				}
			}

			// Accepting the picker gives DrawBrush the picked colour as its opaque colour.
			if (windowMode == MainWindowMode.PickColor && accept)
			{
				DrawBrush.OpaqueColor = ColorPickerColor;
				FirePropertyChanged("DrawBrushColor");
			}

			// Either way the mode that was active before StartAdjustMode returns.
			WindowMode = lastToolMode;
		}

		public void DrawOnScreen(SKCanvas canvas)
		{
			// The gray fill shows around the drawing where the drawing is smaller than the window.
			canvas.Clear(SKColors.Gray);
			if (Drawing == null || ActiveSymmetryDescriptor == null)
			{
				return;
			}

			// Background and bitmap are drawn through the drawing-to-window matrix, which the
			// restore then removes, because the overlays below are placed in window pixels.
			using (new SKAutoCanvasRestore(canvas))
			{
				canvas.SetMatrix(matrixDrawingToWindow);

				// Background.
				canvas.DrawRect(new SKRect(0, 0, Drawing.Width, Drawing.Height), BackgroundPaint);

				// Bitmap.
				canvas.DrawBitmap(Drawing.Bitmap, 0, 0);
			}

			// Grid.
			if (displayGrid && useSymmetry || WindowMode == MainWindowMode.AdjustGrid)
			{
				using (new SKAutoCanvasRestore(canvas))
				{
					// Grid lines are clipped to the drawing's rectangle on screen.
					var from = DrawingToWindow(SKPoint.Empty);
					var to = DrawingToWindow(Drawing.Size);
					canvas.ClipRect(new SKRect(from.X, from.Y, to.X, to.Y),
						SKClipOperation.Intersect, false);

					// Somehow we crash with null here, on mobile.
					// Set a lock here to force new instances of the lists and points.
					lock (viewModelLock)
					{

						foreach (var segment in activeSymmetry.GridLines)
						{
							DrawGridLine(canvas, DrawingToWindow(segment.Item1), DrawingToWindow(segment.Item2));
						}

						foreach (var center in activeSymmetry.RotationCenters)
						{
							DrawRotationCenter(canvas, DrawingToWindow(center));
						}

						var drawingCenter = DrawingToWindow((Geometry.Divide(Drawing.Size, 2)));
						canvas.DrawLine(drawingCenter.X, drawingCenter.Y, drawingCenter.X, drawingCenter.Y, BackgroundPaint);
					}
				}
			}

			// Pins.
			if (WindowMode == MainWindowMode.AdjustGrid)
			{
				// Somehow we crash with null here, on mobile.
				// Set a lock here to force new instances of the lists and points.
				lock (viewModelLock)
				{
					for (var i = 0; i < activeSymmetryDescriptor.ControlPointsCount; i++)
					{
						var controlPoint = DrawingToWindow(activeSymmetry.ControlPoints[i]);
						// The origin of the pin bitmap is in the bottom middle
						// but we supply the top left point as coordinates.
						canvas.DrawBitmap(pinBitmap,
							controlPoint.X - GridPinSize / 2f,
							controlPoint.Y - GridPinSize);
					}
				}
			}

			// Color picker
			if (WindowMode == MainWindowMode.PickColor)
			{
				using (new SKAutoCanvasRestore(canvas))
				{
					// The picker paths are built around the origin, so this translation centres
					// them on previousPoint: a 100 pixel white square holding a circle 12 pixels
					// across in the picked colour.
					canvas.SetMatrix(SKMatrix.MakeTranslation(previousPoint.X, previousPoint.Y));
					canvas.DrawPath(colorPickerBackgroundPath, colorPickerBackgroundPaint);
					using (var boundsPaint = new SKPaint { Color = SKColors.White })
					using (var colorPaint = new SKPaint { Color = ColorPickerColor })
					{
						canvas.DrawPath(colorPickerPath, boundsPaint);
						canvas.DrawPath(colorPickerPath, colorPaint);
					}
				}
			}
		}

		#region Coordinate and drawing space conversions
		/// <summary>
		/// Uses the inverse matrix that the Scale and Offset setters keep in step.
		/// </summary>
		public SKPoint WindowToDrawing(SKPoint p)
		{
			return matrixWindowToDrawing.MapPoint(p);
		}

		public SKPoint DrawingToWindow(SKPoint p)
		{
			return matrixDrawingToWindow.MapPoint(p);
		}
		#endregion

		/// <summary>
		/// Moves History back one state and copies that state into the drawing's bitmap.
		/// </summary>
		public void Undo()
		{
			if (History.IsUndoEnabled)
			{
				History.Position--;
				History.CopyCurrentToDrawing(Drawing);
				RepaintCallback?.Invoke();
			}
		}

		public void Redo()
		{
			if (History.IsRedoEnabled)
			{
				History.Position++;
				History.CopyCurrentToDrawing(Drawing);
				RepaintCallback?.Invoke();
			}
		}

		/// <summary>
		/// The erased canvas is stored as a new history state, so the clear can itself be undone.
		/// </summary>
		public void Clear()
		{
			Drawing.Erase();
			History.Store(Drawing.Bitmap);
			RepaintCallback?.Invoke();
		}

		/// <summary>
		/// Matches by the symmetry's runtime type; First throws when no descriptor has that type.
		/// </summary>
		public SymmetryDescriptor GetDescriptor(Symmetry symmetry)
		{
			return Symmetries.First(s => s.Type == symmetry.GetType());
		}

		public SKBitmap GetDrawingWithBackground()
		{
			return Drawing.GetWithBackground(BackgroundPaint);
		}

		public static readonly SKColor BackgroundColor = SKColors.White;

		private void SetActiveSymmetry(SymmetryDescriptor newSymmetryDesc, bool resetControlPoints = false)
		{
			// Before a drawing exists only the choice is remembered, and SetDrawing later builds
			// the symmetry.
			if (Drawing == null)
			{
				activeSymmetryDescriptor = newSymmetryDesc;
				return;
			}

			// The new symmetry takes over the old rotation count, and the old control points too
			// when all of them lie within the drawing.
			var newSymmetry = newSymmetryDesc.Create(Drawing.Size);
			List<SKPoint> oldControlPoints = null;
			if (activeSymmetry != null)
			{
				newSymmetry.NFoldRotation = activeSymmetry.NFoldRotation;
				if (activeSymmetry.ControlPoints.All(p => Drawing.Bounds.Contains(p)))
				{
					oldControlPoints = activeSymmetry.ControlPoints.ToList();
				}
			}
			if (oldControlPoints == null || resetControlPoints)
			{
				// Default layout from the drawing width: for a 2100 pixel wide drawing the unit is
				// 100, giving the centre, a point 300 pixels right of it, and one 100 right and
				// 200 up.
				var drawingCenter = Geometry.Divide(Drawing.Size, 2);
				float unit = Drawing.Size.X / 21;
				var diagonalVector = new SKPoint(3 * unit, 0);
				var errorVector = new SKPoint(unit, -2 * unit);
				oldControlPoints = new List<SKPoint>
				{
					drawingCenter,
					drawingCenter + Geometry.Round(diagonalVector),
					drawingCenter + Geometry.Round(errorVector),
				};
			}
			newSymmetry.SetControlPoints(oldControlPoints);

			// Both the old and new descriptor announce IsSelected, so each refreshes its own
			// selection state.
			var oldSymmetryDesc = activeSymmetryDescriptor;
			activeSymmetryDescriptor = newSymmetryDesc;
			activeSymmetry = newSymmetry;

			oldSymmetryDesc?.FirePropertyChanged(nameof(activeSymmetryDescriptor.IsSelected));
			activeSymmetryDescriptor.FirePropertyChanged(nameof(activeSymmetryDescriptor.IsSelected));
			FirePropertyChanged(nameof(ActiveSymmetryDescriptor));

			FirePropertyChanged(nameof(AdjustNFoldRotation));
			RepaintCallback?.Invoke();
		}

		/// <summary>
		/// The point sits at the bottom middle of the rectangle, matching where DrawOnScreen places
		/// the pin bitmap.
		/// </summary>
		private SKRect GetPinBounds(SKPoint position)
		{
			return new SKRect(
					position.X - GridPinSize / 2f,
					position.Y - GridPinSize,
					position.X + GridPinSize / 2f,
					position.Y);
		}

		/// <summary>
		/// Decodes the embedded pin image and stretches it onto a transparent GridPinSize square;
		/// the density setter disposes the previous result when it builds a new one.
		/// </summary>
		private SKBitmap GetPinBitmap()
		{
			using (var svg = GetType().GetTypeInfo().Assembly.GetManifestResourceStream("Pelvevex.PinOrange.png"))
			using (var stream = new SKManagedStream(svg))
			using (var sourcePinBitmap = SKBitmap.Decode(stream))
			{
				var pinSurface = new SKBitmap(GridPinSize, GridPinSize, false);
				pinSurface.Erase(new SKColor(0, 0, 0, 0));
				using (var pincanvas = new SKCanvas(pinSurface))
				{
					pincanvas.DrawBitmap(sourcePinBitmap, pincanvas.DeviceClipBounds, null);
				}

				return pinSurface;
			}
		}

		/// <summary>
		/// Does nothing unless a stroke has painted since the last store, so a tap without movement
		/// adds no history state.
		/// </summary>
		private void EndDrawing(bool accept)
		{
			if (!isDrawing)
			{
				return;
			}
			isDrawing = false;
			if (accept)
			{
				History.Store(Drawing.Bitmap);
			}
			else
			{
				History.CopyCurrentToDrawing(Drawing);
			}
		}

		/// <summary>
		/// With symmetry on, the start point and movement are expanded into one copy per symmetric
		/// image and all are painted; the returned patternPhase carries into the next segment of
		/// the stroke and PointerDown resets it to 0.
		/// </summary>
		private void DrawLines(Brush brush, SKPoint fromPoint, SKPoint offset, float lenOffset, int totalNumberOfSteps, float startPressure = 1, float endPressure = 1)
		{
			if (useSymmetry)
			{
				var fromPointSymmetric = activeSymmetry.ApplySymmetryToPoint(fromPoint);
				var offsetSymmetric = activeSymmetry.ApplySymmetryToVector(offset);
				patternPhase = Drawing.DrawLines(brush, fromPointSymmetric, offsetSymmetric, lenOffset, totalNumberOfSteps, patternPhase, startPressure, endPressure);
			}
			else
			{
				patternPhase = Drawing.DrawLines(brush, new SKPoint[] { fromPoint }, new SKPoint[] { offset }, lenOffset, totalNumberOfSteps, patternPhase, startPressure, endPressure);
			}
		}

		/// <summary>
		/// Endpoints are rounded to whole pixels before the black and then the white dash pass.
		/// </summary>
		private void DrawGridLine(SKCanvas canvas, SKPoint from, SKPoint to)
		{
			from = Geometry.Round(from);
			to = Geometry.Round(to);
			canvas.DrawLine(from.X, from.Y, to.X, to.Y, gridLinePaintBlack);
			canvas.DrawLine(from.X, from.Y, to.X, to.Y, gridLinePaintWhite);
		}

		private void DrawRotationCenter(SKCanvas canvas, SKPoint center)
		{
			center = Geometry.Round(center);
			canvas.DrawCircle(center.X, center.Y, GridCenterRadius, gridCenterPaint);
		}

		private void DrawFill(SKPoint fromPoint, SKColor fillColor)
		{
			// A release dragged off the drawing has no pixel to fill from.
			if (!Drawing.Bounds.Contains(fromPoint))
				return;
			// The colour at the press is the one to replace; each symmetric image of the point
			// starts its own flood fill with that colour and the tolerance constant.
			var colorToFill = Drawing.Bitmap.GetPixel((int)fromPoint.X, (int)fromPoint.Y);
			if (useSymmetry)
			{
				var fromPointSymmetric = activeSymmetry.ApplySymmetryToPoint(fromPoint);
				Drawing.FloodFill(fromPointSymmetric, colorToFill, fillColor, FillColorTolerance);
			}
			else
			{
				Drawing.FloodFill(new SKPoint[] { fromPoint }, colorToFill, fillColor, FillColorTolerance);
			}
			// A fill is committed to History at once, unlike strokes, which wait for EndDrawing.
			History.Store(Drawing.Bitmap);
			RepaintCallback?.Invoke();
		}

		/// <summary>
		/// Changes from a brush that is not current are dropped, since the forwarded properties
		/// describe only the current brush.
		/// </summary>
		private void Brush_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (sender != currentBrush) { return; }
			switch (e.PropertyName)
			{
				case nameof(Brush.Size):
					FirePropertyChanged(nameof(FixedBrushSizeIndex));
					break;
				case nameof(Brush.Opacity):
					FirePropertyChanged(nameof(FixedBrushOpacityIndex));
					break;
				case nameof(Brush.Softness):
					FirePropertyChanged(nameof(FixedBrushSoftnessIndex));
					break;
				case nameof(Brush.OpaqueColor):
					FirePropertyChanged(nameof(Brush.OpaqueColor));
					break;
				case nameof(Brush.PressureMode):
					FirePropertyChanged(nameof(PressureMode));
					break;
				case nameof(Brush.PressureSensitivity):
					FirePropertyChanged(nameof(PressureSensitivity));
					break;
			}
		}

		/// <summary>
		/// Half the side of the picker's square, in window pixels.
		/// </summary>
		private const int ColorPickerSize = 50;
		private readonly SKPath colorPickerBackgroundPath = SKPath.ParseSvgPathData(
			$"M {-ColorPickerSize} {-ColorPickerSize}" +
			$"v {ColorPickerSize * 2}" +
			$"h {ColorPickerSize * 2}" +
			$"v {-ColorPickerSize * 2}z");
		private readonly SKPaint colorPickerBackgroundPaint = new SKPaint
		{
			Style = SKPaintStyle.StrokeAndFill,
			StrokeWidth = 2,
			Color = SKColors.White,
		};
		private readonly SKPath colorPickerPath = SKPath.ParseSvgPathData(
			$"M {-6} {0} " +
			$"a {6} {6} 0 1 0 {12} 0 " +
			$"a {6} {6} 0 1 0 {-12} 0 ");

		private const int FillColorTolerance = 100;
		#region Coordinates

		float GridCenterRadius;
		int GridPinSize;

		float rawPixelsPerViewPixel;

		/// <summary>
		/// Window position with three uses: the pinch midpoint, the start of a single-pointer
		/// gesture, and where the picker is drawn.
		/// </summary>
		SKPoint previousPoint;
		/// <summary>
		/// Finger distance at the previous pinch event, the denominator of the zoom factor.
		/// </summary>
		float previousLength;
		/// <summary>
		/// Only the scale and translation parts are written, by the Scale and Offset setters.
		/// </summary>
		SKMatrix matrixDrawingToWindow;
		/// <summary>
		/// Recomputed after each write to the forward matrix.
		/// </summary>
		SKMatrix matrixWindowToDrawing;
		SKPoint startPointD;
		SKPoint previousPointD;
		SKPaint gridLinePaintBlack;
		SKPaint gridLinePaintWhite;
		SKPaint gridCenterPaint;

		/// <summary>
		/// Pointers pressed inside the drawing and not yet released, in press order; the pinch code
		/// reads the first two.
		/// </summary>
		readonly List<PointerState> activePoints = new List<PointerState>();
		int maxActivePoints;
		SKBitmap pinBitmap;
		#endregion

		float patternPhase;
		int windowWidth;
		int windowHeight;
		bool isDrawing;
		object file;
		bool useSymmetry;
		bool displayGrid;
		SymmetryDescriptor activeSymmetryDescriptor;
		Symmetry activeSymmetry;
		MainWindowMode windowMode;
		MainWindowMode lastToolMode;

		Brush currentBrush;
		List<SKPoint> controlPointsBeforeAdjust;
		int nfoldBeforeAdjust;

		/// <summary>
		/// Holds -1 when no pin is held.
		/// </summary>
		int grabbedControlPointIndex;
		SKPoint grabbedOriginalControlPoint;
	}
}

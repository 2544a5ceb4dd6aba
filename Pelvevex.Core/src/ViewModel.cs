/*
 * Turns pointer, mouse and pen events into edits of a Drawing bitmap, and paints that bitmap with
 * a zoomable, pannable view. Pressed pointers are kept in a list. With one pointer, the current
 * window mode decides whether it draws, erases, fills, drags a symmetry control point or moves the
 * colour picker. With two pointers, it pans and pinch-zooms through the Offset and Scale setters,
 * which keep the forward and inverse view matrices paired. Strokes and fills are repeated through
 * the active Symmetry when symmetry is on, and accepted edits are stored in History for undo and
 * redo. SetDrawing, or a first WindowSizeChanged, must run before the pointer and painting
 * methods, which dereference Drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Reflection;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Timers;
using SkiaSharp;

namespace Pelvevex
{
	/// <summary>
	/// The input state machine to map device interaction to an adapter pattern class. Main responsibilities are handling multi-touch,
	/// mouse input, undo/redo, symmetry patterns, NFold rotations, zooming and panning and different tools.
	/// </summary>
	public sealed class ViewModel : PropertyChangedImpl, IPointerHandler
	{
		private const float MinimumZoom = 1.0f;
		/// <summary>
		/// Upper bound for Scale. The Scale setter clamps to it, so zooming past 10x has no further
		/// effect.
		/// </summary>
		private const float MaximumZoom = 10;

		/// <summary>
		/// Dash and gap length for grid lines in view pixels. The RawPixelsPerViewPixel setter
		/// converts it to raw pixels.
		/// </summary>
		private const float GridLineDashLength = 5;

		#region Public members and properties

		public const int Version = 2;

		/// <summary>
		/// Raised after any change that alters what DrawOnScreen would paint. It may be null, and
		/// every call site invokes it with ?.
		/// </summary>
		public Action RepaintCallback { get; set; }
		public Action<string> LogCallback { get; set; }

		public Drawing Drawing { get; private set; }

		/// <summary>
		/// The file the currently loaded drawing has been loaded from or was last saved to.
		/// Null if there is no active file.
		/// </summary>
		public object File
		{
			get { return file; }
			set { file = value; FirePropertyChanged("File"); }
		}

		public static readonly SKColor BackgroundColor = SKColors.White;
		/// <summary>
		/// DrawOnScreen fills the drawing rectangle with this paint before drawing the bitmap. The
		/// colour picker also reports this colour for fully transparent pixels.
		/// </summary>
		public SKPaint BackgroundPaint { get; } = new SKPaint { Color = BackgroundColor };

		/// <summary>
		/// SetDrawing seeds this with the initial bitmap. Accepted strokes, fills and Clear each
		/// add a snapshot.
		/// </summary>
		public History History { get; } = new History();

		public Brush CurrentBrush
		{
			get { return currentBrush; }
			// Changing brushes changes what every brush-bound property reads, so each one is
			// announced. Assigning the brush already in use does nothing.
			private set
			{
				if (value != currentBrush)
				{
					currentBrush = value;
					FirePropertyChanged("FixedBrushSizeIndex");
					FirePropertyChanged("FixedBrushOpacityIndex");
					FirePropertyChanged("FixedBrushSoftnessIndex");
					FirePropertyChanged("PressureMode");
					FirePropertyChanged("PressureSensitivity");
				}
			}
		}

		/// <summary>
		/// Presets matched by FixedBrushSizeIndex. The RawPixelsPerViewPixel setter replaces this
		/// list with 1, 3, 8 and 16 view pixels, converted to raw pixels and floored.
		/// </summary>
		public IReadOnlyList<float> FixedBrushSizes { get; private set; } = new List<float>() { 1, 3, 8, 16 };
		public readonly IReadOnlyList<byte> FixedBrushOpacities = new List<byte>() { 48, 128, 255 };
		public readonly IReadOnlyList<float> FixedBrushSoftness = new List<float>() { 0, 0.3f, 1 };

		public int FixedBrushSizeIndex
		{
			get
			{
				// Sizes are floats, so a match allows 0.1 of slack. A size between presets, e.g.
				// 5, yields -1, which means no preset is selected.
				for (int index = 0; index < FixedBrushSizes.Count; ++index)
				{
					if (Math.Abs(FixedBrushSizes[index] - currentBrush.Size) < 0.1f)
					{
						return index;
					}
				}
				return -1;
			}
			set
			{
				// Out-of-range indexes are ignored, including the -1 that the getter reports.
				if (value >= 0 && value < FixedBrushSizes.Count)
				{
					currentBrush.Size = FixedBrushSizes[value];
					FirePropertyChanged("FixedBrushSizeIndex");
				}
			}
		}
		public int FixedBrushOpacityIndex
		{
			get
			{
				for (int index = 0; index < FixedBrushOpacities.Count; ++index)
				{
					// Opacity is a byte, so exact equality works. The result is -1 unless the
					// opacity is exactly 48, 128 or 255.
					if (FixedBrushOpacities[index] == currentBrush.Opacity)
					{
						return index;
					}
				}
				return -1;
			}
			set
			{
				if (value >= 0 && value < FixedBrushOpacities.Count)
				{
					currentBrush.Opacity = FixedBrushOpacities[value];
					FirePropertyChanged("FixedBrushOpacityIndex");
				}
			}
		}
		public int FixedBrushSoftnessIndex
		{
			get
			{
				for (int ix = 0; ix < FixedBrushSoftness.Count; ++ix)
				{
					// Compared exactly, so only softness values equal to a list entry map back to
					// an index.
					if (FixedBrushSoftness[ix] == currentBrush.Softness)
					{
						return ix;
					}
				}
				return -1;
			}
			set
			{
				if (value >= 0 && value < FixedBrushSoftness.Count)
				{
					currentBrush.Softness = FixedBrushSoftness[value];
					FirePropertyChanged("FixedBrushSoftnessIndex");
				}
			}
		}

		public BrushPressureMode PressureMode
		{
			get { return currentBrush.PressureMode; }
			set
			{
				if (value != currentBrush.PressureMode)
				{
					currentBrush.PressureMode = value;
					FirePropertyChanged("PressureMode");
				}
			}
		}

		public float PressureSensitivity
		{
			get { return currentBrush.PressureSensitivity; }
			set
			{
				// Values outside 0..1 are ignored rather than clamped; e.g. 1.5 leaves the
				// sensitivity unchanged.
				if (value != currentBrush.PressureSensitivity && value >= 0 && value <= 1)
				{
					currentBrush.PressureSensitivity = value;
					FirePropertyChanged("PressureSensitivity");
				}
			}
		}


		/// <summary>
		/// Choices offered for ActiveSymmetryDescriptor. GetDescriptor searches this array by
		/// runtime type.
		/// </summary>
		public SymmetryDescriptor[] Symmetries { get; } = new SymmetryDescriptor[]
		{
			MirrorSymmetry.Descriptor,
			RotationSymmetry.Descriptor,
			Kaleidoscope2Symmetry.Descriptor,
			Kaleidoscope3Symmetry.Descriptor,
			HexagonsRotation6Symmetry.Descriptor,
			HexagonsRotation3Symmetry.Descriptor,
			HexagonsSymmetry.Descriptor,
			SquaresRotationSymmetry.Descriptor,
			SquaresKaleidoscopeSymmetry.Descriptor,
			TilesSymmetry.Descriptor
		};

		public SymmetryDescriptor ActiveSymmetryDescriptor
		{
			get { return activeSymmetryDescriptor; }
			set
			{
				// SetActiveSymmetry builds a new Symmetry, so repeating the current value is
				// skipped to keep the existing one.
				if (activeSymmetryDescriptor != value)
				{
					SetActiveSymmetry(value);
				}
			}
		}

		public Symmetry ActiveSymmetry
		{
			get { return activeSymmetry; }
		}

		public bool UseSymmetry
		{
			get { return useSymmetry; }
			set
			{
				// Controls whether DrawLines and DrawFill repeat through the active symmetry.
				// DrawOnScreen also hides the grid while this is off, except during grid
				// adjustment.
				useSymmetry = value;
				FirePropertyChanged("UseSymmetry");
				RepaintCallback?.Invoke();
			}
		}

		public bool DisplayGrid {
			get { return displayGrid; }
			set {
				displayGrid = value;
				FirePropertyChanged("DisplayGrid");
				RepaintCallback?.Invoke();
			}
		}

		public float ZoomStep { get; set; } = 1.1f;

		public float Scale
		{
			get { return matrixDrawingToWindow.ScaleX; }
			set
			{
				// The lower bound is the scale at which the whole drawing fits the window, capped
				// at 1. For example, a 2000x1000 drawing in an 800x600 window gives min(1,
				// min(0.4, 0.6)) = 0.4, so assigning 0 means fit to window.
				float minimumScaleToFit = Math.Min(1, Math.Min((float)windowWidth / Drawing.Width, (float)windowHeight / Drawing.Height));
				matrixDrawingToWindow.ScaleX = matrixDrawingToWindow.ScaleY = Math.Min(Math.Max(value, minimumScaleToFit), MaximumZoom);
				// Translation is left as it was, so callers set Offset again after changing Scale.
				// The inverse is refreshed so WindowToDrawing matches the new scale.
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
				float scaledWidth = Drawing.Width * Scale;
				float scaledHeight = Drawing.Height * Scale;
				// When the scaled drawing is wider than the window, TransX is clamped to
				// [windowWidth - scaledWidth, 0] so no gap shows at either side. Otherwise the
				// drawing is centred horizontally; e.g. a width of 400 at scale 1 in an 800-pixel
				// window gives TransX 200. The vertical axis below follows the same rule.
				if (scaledWidth >= windowWidth)
				{
					if (matrixDrawingToWindow.TransX > 0)
					{
						matrixDrawingToWindow.TransX = 0;
					}
					if (matrixDrawingToWindow.TransX + scaledWidth < windowWidth)
					{
						matrixDrawingToWindow.TransX = windowWidth - scaledWidth;
					}
				}
				else
				{
					matrixDrawingToWindow.TransX = (windowWidth - scaledWidth) / 2;
				}
				if (scaledHeight >= windowHeight)
				{
					if (matrixDrawingToWindow.TransY > 0)
					{
						matrixDrawingToWindow.TransY = 0;
					}
					if (matrixDrawingToWindow.TransY + scaledHeight < windowHeight)
					{
						matrixDrawingToWindow.TransY = windowHeight - scaledHeight;
					}
				}
				else
				{
					matrixDrawingToWindow.TransY = (windowHeight - scaledHeight) / 2;
				}

				// Inverted after clamping so the inverse matches the translation that was actually
				// kept.
				matrixDrawingToWindow.TryInvert(out matrixWindowToDrawing);
			}
		}

		public float RawPixelsPerViewPixel
		{
			get { return rawPixelsPerViewPixel; }
			set
			{
				// Ratio of device pixels to view pixels. Setting it rescales every window-space
				// overlay and the preset brush sizes, so they keep their apparent size on dense
				// displays.
				rawPixelsPerViewPixel = value;

				// GridPinSize must be updated before GetPinBitmap runs, because that method sizes
				// the new bitmap from it. The old bitmap is disposed first.
				GridPinSize = (int)(50 * rawPixelsPerViewPixel);
				pinBitmap?.Dispose();
				pinBitmap = GetPinBitmap();
				GridCenterRadius = 6 * rawPixelsPerViewPixel;
				gridCenterPaint.StrokeWidth = 0.8f * rawPixelsPerViewPixel;

				float gridLineDashLength = GridLineDashLength * rawPixelsPerViewPixel;
				gridLinePaintBlack.StrokeWidth = 0.4f * rawPixelsPerViewPixel;
				// The black dashes start one dash length in while the white ones start at 0. The
				// two strokes therefore alternate along the line, which stays visible on light and
				// dark pixels.
				gridLinePaintBlack.PathEffect = SKPathEffect.CreateDash(new float[] { gridLineDashLength, gridLineDashLength }, gridLineDashLength);
				gridLinePaintWhite.StrokeWidth = 0.4f * rawPixelsPerViewPixel;
				gridLinePaintWhite.PathEffect = SKPathEffect.CreateDash(new float[] { gridLineDashLength, gridLineDashLength }, 0);

				// Example: a ratio of 2.5 gives sizes 2, 7, 20 and 40. The current brush size is
				// left as it is, so FixedBrushSizeIndex can now read -1.
				FixedBrushSizes = new List<float>() { (float)Math.Floor(rawPixelsPerViewPixel), (float)Math.Floor(rawPixelsPerViewPixel * 3), (float)Math.Floor(rawPixelsPerViewPixel * 8), (float)Math.Floor(rawPixelsPerViewPixel * 16) };

				RepaintCallback?.Invoke();
			}
		}

		public MainWindowMode WindowMode
		{
			get { return windowMode; }
			// Only SetToolMode, StartAdjustMode and EndAdjustMode change the mode. A repaint
			// follows because the pins and the colour picker depend on it.
			private set
			{
				if(windowMode != value)
				{
					windowMode = value;
					FirePropertyChanged("WindowMode");
					RepaintCallback?.Invoke();
				}
			}
		}

		/// <summary>
		/// Colour under the picker, read when the picker mode starts and on each move.
		/// EndAdjustMode copies it into DrawBrush when the pick is accepted.
		/// </summary>
		public SKColor ColorPickerColor { get; private set; }

		public double AdjustNFoldRotation
		{
			get { return activeSymmetry?.NFoldRotation ?? 0; }
			set
			{
				// Typed double for binding. Values that are unchanged or outside
				// 2..MaximumRotations are ignored, and fractions are truncated, e.g. 4.7 becomes
				// 4.
				if (activeSymmetry != null && activeSymmetry.NFoldRotation != value && value >= 2 && value <= MaximumRotations)
				{
					// Held together with viewModelLock while grid rendering and control-point
					// dragging read the active symmetry.
					lock (viewModelLock)
					{
						activeSymmetry.NFoldRotation = (int)value;
						FirePropertyChanged("AdjustNFoldRotation");
						RepaintCallback?.Invoke();
					}
				}
			}
		}
		public double MaximumRotations { get; } = 30;

		public ViewModel()
		{
			pinBitmap = GetPinBitmap();

			colorPickerBackgroundPath = new SKPath();
			colorPickerBackgroundPath.MoveTo(0, -ColorPickerSize);
			// The picker shape is a 270-degree arc closed by a line back to the origin, so its
			// point sits on the picked pixel while the arc lies above it. The background path is a
			// slightly wider, blurred black copy drawn underneath as a shadow.
			colorPickerBackgroundPath.ArcTo(new SKRect { Top = -ColorPickerSize * 2, Right = ColorPickerSize * 2 + 5, Bottom = 0 }, 180, 270, false);
			colorPickerBackgroundPath.LineTo(0, 0);
			colorPickerBackgroundPath.Close();
			colorPickerBackgroundPaint = new SKPaint { Color = SKColors.Black, MaskFilter = SKMaskFilter.CreateBlur(
				SKBlurStyle.Normal, SKMaskFilter.ConvertRadiusToSigma(5)) };
			colorPickerPath = new SKPath();
			colorPickerPath.MoveTo(0, ColorPickerSize);
			colorPickerPath.MoveTo(0, -ColorPickerSize);
			colorPickerPath.ArcTo(new SKRect { Top = -ColorPickerSize * 2, Right = ColorPickerSize * 2, Bottom = 0 }, 180, 270, false);
			colorPickerPath.LineTo(0, 0);
			colorPickerPath.Close();

			// The draw brush starts active. Both brushes are observed, and Brush_PropertyChanged
			// forwards changes only from whichever brush is current.
			currentBrush = DrawBrush;
			DrawBrush.PropertyChanged += Brush_PropertyChanged;
			EraseBrush.PropertyChanged += Brush_PropertyChanged;
		}

		#endregion

		#region Private variables

		/// <summary>
		/// Window size as last passed to WindowSizeChanged. Scale, Offset and Center clamp against
		/// it.
		/// </summary>
		private int windowWidth;
		private int windowHeight;

		/// <summary>
		/// Radius of rotation-centre circles in raw pixels, rescaled by RawPixelsPerViewPixel.
		/// </summary>
		private float GridCenterRadius = 8;
		/// <summary>
		/// Edge length of the square pin bitmap and its hit box, in raw pixels.
		/// </summary>
		private int GridPinSize = 50;

		/// <summary>
		/// Guards activeSymmetry's control points and rotation count across pointer handling, mode
		/// changes and rendering.
		/// </summary>
		private readonly object viewModelLock = new object();

		private object file;

		private float rawPixelsPerViewPixel = 1;

		private SKBitmap pinBitmap;

		private readonly SKPaint gridLinePaintBlack = new SKPaint()
		{
			Color = SKColors.Black,
			StrokeWidth = 0.4f,
			IsStroke = true,
			IsAntialias = true,
			PathEffect = SKPathEffect.CreateDash(new float[] { GridLineDashLength, GridLineDashLength }, GridLineDashLength)
		};
		private readonly SKPaint gridLinePaintWhite = new SKPaint()
		{
			Color = SKColors.White,
			StrokeWidth = 0.4f,
			IsStroke = true,
			IsAntialias = true,
			PathEffect = SKPathEffect.CreateDash(new float[] { GridLineDashLength, GridLineDashLength }, 0)
		};
		private readonly SKPaint gridCenterPaint = new SKPaint()
		{
			Color = SKColors.Black,
			IsAntialias = true,
			IsStroke = true,
			StrokeWidth = 1
		};

		// (Adapter pattern) Device pointer states are mapped to an elementary drawing operation depending on the
		// current mode and number of pressed down pointers.
		private SKMatrix matrixDrawingToWindow = SKMatrix.MakeIdentity();
		/// <summary>
		/// Inverse of matrixDrawingToWindow. Every change to the forward matrix is followed by
		/// TryInvert, so the two stay paired.
		/// </summary>
		private SKMatrix matrixWindowToDrawing = SKMatrix.MakeIdentity();
		/// <summary>
		/// Pointers currently down, in press order. Index 0 drives the single-pointer tools, and
		/// the first two form the pinch.
		/// </summary>
		private List<PointerState> activePoints = new List<PointerState>();
		/// <summary>
		/// Highest number of pointers down at once in the current gesture, reset when the last
		/// pointer lifts. Single-pointer tools act only while this stays 1, so lifting one finger
		/// of a pinch does not start drawing or filling.
		/// </summary>
		private int maxActivePoints = 0;
		/// <summary>
		/// Drawing-space point where the latest pointer went down. A grid drag measures its
		/// displacement from here.
		/// </summary>
		private SKPoint startPointD;
		/// <summary>
		/// Drawing-space end of the last drawn segment, or the colour picker's position in
		/// PickColor mode.
		/// </summary>
		private SKPoint previousPointD;
		/// <summary>
		/// Window-space reference point: the pinch midpoint with two pointers, or the picker's
		/// screen position in PickColor mode.
		/// </summary>
		private SKPoint previousPoint;
		/// <summary>
		/// Finger distance at the last pinch update. The ratio of the new distance to this one is
		/// the zoom factor.
		/// </summary>
		private float previousLength = 0;
		/// <summary>
		/// Set once a stroke has actually drawn something, so EndDrawing stores or reverts history
		/// only for real strokes.
		/// </summary>
		private bool isDrawing = false;

		/// <summary>
		/// Returned by each Drawing.DrawLines call and passed to the next one within a stroke. It
		/// resets to 0 when a new gesture starts.
		/// </summary>
		private float patternPhase = 0;

		private bool useSymmetry = true;
		private bool displayGrid = true;

		private SymmetryDescriptor activeSymmetryDescriptor;
		private Symmetry activeSymmetry;

		private MainWindowMode windowMode = MainWindowMode.Inactive;

		/// <summary>
		/// Mode that EndAdjustMode returns to.
		/// </summary>
		private MainWindowMode lastToolMode;
		private Brush currentBrush;

		/// <summary>
		/// Snapshot taken by StartAdjustMode so that cancelling a grid adjustment restores the
		/// control points and rotation count.
		/// </summary>
		private List<SKPoint> controlPointsBeforeAdjust;
		private int nfoldBeforeAdjust;

		/// <summary>
		/// Index of the pin being dragged in AdjustGrid mode, or -1 when the press hit no pin.
		/// </summary>
		private int grabbedControlPointIndex = -1;
		/// <summary>
		/// Position of the control point when it was grabbed. The drag adds the pointer's
		/// displacement to it, so the point does not jump to the pointer.
		/// </summary>
		private SKPoint grabbedOriginalControlPoint;

		/// <summary>
		/// Radius of the picker arc in window pixels. It is not scaled by RawPixelsPerViewPixel.
		/// </summary>
		private const int ColorPickerSize = 50;
		private readonly SKPath colorPickerBackgroundPath;
		private readonly SKPaint colorPickerBackgroundPaint;
		private readonly SKPath colorPickerPath;

		public Brush DrawBrush { get; } = new Brush { Color = new SKColor(80, 80, 80) };
		public Brush EraseBrush { get; } = new Brush { Radius = 8, IsEraser = true };

		private const int FillColorTolerance = 100;

		#endregion

		#region Notifications (View Model has no dependency)

		public void SetDrawing(Drawing drawing, object file = null)
		{
			// A missing previous drawing counts as size (0,0). A descriptor chosen before any
			// drawing existed is therefore built here, with default control points.
			SKPoint oldSize = this.Drawing?.Size ?? default(SKPoint);
			this.Drawing = drawing;
			if (ActiveSymmetryDescriptor == null)
			{
				SetActiveSymmetry(Kaleidoscope3Symmetry.Descriptor);
			}
			else if (oldSize != this.Drawing.Size)
			{
				SetActiveSymmetry(activeSymmetryDescriptor, true);
			}
			File = file;

			// History is reset to a single snapshot marked as saved. Then Scale 0 clamps to the
			// fit-to-window scale, and Offset and Center place the drawing.
			History.Clear();
			History.Store(drawing.Bitmap);
			History.OnSavedToFile();
			Scale = 0;
			Offset = new SKPoint(0, 0);
			Center(false);
			FirePropertyChanged("Drawing");
			RepaintCallback?.Invoke();
		}

		public void WindowSizeChanged(int width, int height, bool fitDrawingToWindow = false)
		{
			// The first report creates a blank drawing the size of the window. Later reports keep
			// the drawing and only refit or recentre the view.
			windowWidth = width;
			windowHeight = height;
			if(Drawing == null)
			{
				SetDrawing(new Drawing(width, height), file);
			}
			else
			{
				if (fitDrawingToWindow)
				{
					Scale = 0;
				}
				Center(false);
			}
		}

		public void PointerDown(int pointerId, SKPoint position, MouseButton mouseButton, bool isEraser, float pressure)
		{
			// A stroke still in progress is discarded, restoring the last history snapshot.
			// Touching with a second finger mid-stroke therefore cancels the first finger's
			// drawing.
			EndDrawing(false);

			// Repeated down events for a pointer that is already tracked are ignored.
			if (activePoints.Any(ps => ps.PointerId == pointerId)) return;
			SKPoint pointD = WindowToDrawing(position);
			// Presses outside the drawing are never tracked, so their later move and up events
			// return early.
			if (!Drawing.Bounds.Contains(pointD)) return;
			activePoints.Add(new PointerState { PointerId = pointerId, Position = position, MouseButton = mouseButton, IsEraser = isEraser, Pressure = pressure });
			maxActivePoints = Math.Max(activePoints.Count, maxActivePoints);

			startPointD = previousPointD = pointD;
			// A first pointer starts a fresh gesture: the pattern phase resets, and in AdjustGrid
			// mode the pins are hit-tested.
			if (activePoints.Count == 1)
			{
				previousPoint = position;
				patternPhase = 0;

				grabbedControlPointIndex = -1;
				switch (windowMode)
				{
					case MainWindowMode.AdjustGrid:
						lock (viewModelLock)
						{
							for (int ix = 0; ix < activeSymmetryDescriptor.ControlPointsCount; ++ix)
							{
								// Pins are drawn in window pixels, so they are hit there too.
								SKRect bounds = GetPinBounds(DrawingToWindow(activeSymmetry.ControlPoints[ix]));
								// The hit box grows by 3 view pixels on each side. The first
								// matching pin in index order wins.
								bounds.Inflate(3 * RawPixelsPerViewPixel, 3 * RawPixelsPerViewPixel);
								if (bounds.Contains(position))
								{
									grabbedControlPointIndex = ix;
									grabbedOriginalControlPoint = activeSymmetry.ControlPoints[ix];
									break;
								}
							}
						}
						break;
					default:
						break;
				}
			}
			else if (activePoints.Count == 2)
			{
				// The second pointer sets the midpoint and finger distance that PointerMove
				// compares against for pan and zoom. A third pointer is only tracked.
				previousPoint = Geometry.Divide(activePoints[0].Position + activePoints[1].Position, 2);
				previousLength = Geometry.Length(activePoints[0].Position - activePoints[1].Position);
			}
		}

		public void PointerUp(int pointerId, bool accepted = true)
		{
			int index = activePoints.FindIndex(ps => ps.PointerId == pointerId);
			if (index < 0)
			{
				return;
			}
			// A fill fires on release only if the gesture used one finger throughout. It starts at
			// the last position PointerMove stored, uses DrawBrush's colour, and happens whatever
			// the value of accepted.
			if (activePoints.Count == 1 && windowMode == MainWindowMode.Fill && maxActivePoints == 1)
			{
				DrawFill(WindowToDrawing(activePoints[index].Position), DrawBrush.Color);
				RepaintCallback?.Invoke();
			}
			activePoints.RemoveAt(index);
			// Runs on every release, including one finger of a pinch. It does nothing unless a
			// stroke drew something; with accepted false, the stroke is rolled back.
			EndDrawing(accepted);
			if (activePoints.Count == 0)
			{
				// Only once every pointer is up can a new single-pointer gesture begin.
				maxActivePoints = 0;
			}
		}

		public void PointerMove(int pointerId, SKPoint position, float pressure)
		{
			// Only tracked pointers whose position actually changed are handled.
			var ps = activePoints.FirstOrDefault(pss => pss.PointerId == pointerId);
			if (ps == null || ps.Position == position)
			{
				return;
			}

			// Two pointers pan by the midpoint's movement and zoom by the ratio of finger
			// distances around the new midpoint; e.g. fingers moving from 100 to 150 pixels apart
			// zoom by 1.5. With three or more pointers, moves are ignored.
			if (activePoints.Count == 2)
			{
				ps.Position = position; // update position first so that the previously active pointer has correct zoom
				SKPoint currentPoint = Geometry.Divide(activePoints[0].Position + activePoints[1].Position, 2);
				float currentLength = Geometry.Length(activePoints[0].Position - activePoints[1].Position);
				// handle pan and/or zoom
				Offset += currentPoint - previousPoint;
				// Runs after the pan, so ZoomRelative keeps the drawing point under the new
				// midpoint fixed.
				ZoomRelative(currentPoint, currentLength / previousLength);
				previousPoint = currentPoint;
				previousLength = currentLength;
			}
			else if (activePoints.Count == 1 && maxActivePoints == 1)
			{
				// ps.Position will get updated at the end - need to calculate and store old values first
				if (activePoints[0].MouseButton == MouseButton.Middle)
				{
					// A middle-button drag pans by the window displacement since the previous
					// move, whatever the mode.
					Offset += position - activePoints[0].Position;
					RepaintCallback?.Invoke();
				}
				else
				{
					// translate to drawing coordinates
					SKPoint drawingCoordinates = WindowToDrawing(position);
					switch (windowMode)
					{
						case MainWindowMode.Draw:
						case MainWindowMode.Erase:
							// The brush decides how many dabs the segment needs. A count of 0
							// leaves previousPointD unchanged, so short moves add up until they
							// make a drawable segment.
							SKPoint offset = drawingCoordinates - previousPointD;
							float lenOffset = Geometry.Length(offset);
							// A pen's eraser end or the right mouse button erases, whatever tool
							// is selected.
							Brush brush = activePoints[0].IsEraser || activePoints[0].MouseButton == MouseButton.Right ? EraseBrush : currentBrush;
							int count = brush.GetNumberOfSteps(lenOffset);
							if (count >= 1)
							{
								isDrawing = true;
								// The previous and current pressure are passed as the segment's
								// start and end pressure.
								DrawLines(brush, previousPointD, offset, lenOffset, count, ps.Pressure, pressure);
								previousPointD = drawingCoordinates;
								RepaintCallback?.Invoke();
							}
							break;
						case MainWindowMode.AdjustGrid:
							lock (viewModelLock)
							{
								if (grabbedControlPointIndex >= 0)
								{
									// The grabbed point follows the drag, then snaps to any other
									// control point's X or Y within 4 drawing pixels, so grid
									// lines can be aligned exactly.
									SKPoint newControlPoint = grabbedOriginalControlPoint + drawingCoordinates - startPointD;
									// The move is rejected, leaving the control points unchanged,
									// if the point comes within 50 drawing pixels of another,
									// makes the three points nearly collinear, or leaves the
									// drawing.
									bool outOfBounds = false;
									var newControlPoints = activeSymmetry.ControlPoints.ToList();
									for (int ix = 0; ix < activeSymmetryDescriptor.ControlPointsCount; ++ix)
									{
										if (ix != grabbedControlPointIndex)
										{
											if (Geometry.GetDistanceTo(newControlPoints[ix], newControlPoint) < 50)
											{
												outOfBounds = true;
											}
											if (Math.Abs(newControlPoints[ix].X - newControlPoint.X) < 4)
											{
												newControlPoint.X = newControlPoints[ix].X;
											}
											if (Math.Abs(newControlPoints[ix].Y - newControlPoint.Y) < 4)
											{
												newControlPoint.Y = newControlPoints[ix].Y;
											}
										}
									}
									newControlPoints[grabbedControlPointIndex] = newControlPoint;
									if (activeSymmetryDescriptor.ControlPointsCount == 3)
									{
										SKPoint controlVector1 = newControlPoints[1] - newControlPoints[0];
										SKPoint controlVector2 = newControlPoints[2] - newControlPoints[0];
										// Normalised dot product is the cosine of the angle
										// between the two control vectors. Above 0.99, which is
										// within about 8 degrees of parallel or opposite, the move
										// is refused.
										if (Math.Abs(Geometry.DotProduct(controlVector1, controlVector2)) / Geometry.Length(controlVector1) / Geometry.Length(controlVector2) > 0.99)
										{
											outOfBounds = true;
										}
									}
									if (!Drawing.Bounds.Contains(newControlPoint))
									{
										outOfBounds = true;
									}
									if (!outOfBounds)
									{
										activeSymmetry.SetControlPoints(newControlPoints);
										RepaintCallback?.Invoke();
									}
								}
							}
							break;
						case MainWindowMode.PickColor:
							// The point is clamped to the last pixel row and column, so dragging
							// past an edge keeps reading the nearest edge pixel.
							SKPoint xy1 = Geometry.ClipToRect(drawingCoordinates, new SKRect(0, 0, Drawing.Width - 1, Drawing.Height - 1));
							ColorPickerColor = Drawing.Bitmap.GetPixel((int)xy1.X, (int)xy1.Y);
							if(ColorPickerColor.Alpha == 0)
							{
								ColorPickerColor = BackgroundPaint.Color;
							}
							// The picker's window position comes from the clamped point, so the
							// picker stays on the drawing.
							previousPoint = DrawingToWindow(xy1);
							previousPointD = xy1;
							RepaintCallback?.Invoke();
							break;
					}
				}
				// Stored only after the mode handling, because middle-button panning needs the
				// previous position.
				ps.Position = position;
				ps.Pressure = pressure;
			}
		}

		public void StepZoom(SKPoint centerW, bool magnify)
		{
			// Multiplies or divides the scale by ZoomStep around a window point; e.g. at scale 2.0
			// with step 1.1, magnifying gives 2.2.
			ZoomRelative(centerW, magnify ? ZoomStep : 1 / ZoomStep);
		}

		// centerW is in window coordinates, factor is a multiplier of the current scale
		public void ZoomRelative(SKPoint centerW, float factor)
		{
			ZoomToScale(centerW, Scale * factor);
		}

		public void ZoomToScale(SKPoint centerW, float newScale)
		{
			// The drawing point under centerW is captured before scaling and put back under
			// centerW with Offset = centerW - pointD * Scale. Both setters may still clamp the
			// result.
			SKPoint pointD = WindowToDrawing(centerW);
			// first set scale, then recenter target point
			Scale = newScale;
			Offset = centerW - Geometry.Multiply(pointD, Scale);
			// render zoomed view
			RepaintCallback?.Invoke();
		}

		public void Center(bool repaint = true)
		{
			SKPoint offset = Offset;
			// Centres on each axis where the window is larger than the unscaled drawing, then lets
			// the Offset setter clamp or centre for the current scale.
			if (windowWidth > Drawing.Width)
			{
				offset = new SKPoint((windowWidth - Drawing.Width) / 2, offset.Y);
			}
			if (windowHeight > Drawing.Height)
			{
				offset = new SKPoint(offset.X, (windowHeight - Drawing.Height) / 2);
			}
			Offset = offset;
			if(repaint)
			{
				RepaintCallback?.Invoke();
			}
		}

		public void SetToolMode(MainWindowMode newMode)
		{
			// Only Draw, Erase and Fill are accepted here, and other modes are ignored. Fill
			// shares the draw brush, whose colour it fills with.
			switch (newMode)
			{
				case MainWindowMode.Draw:
				case MainWindowMode.Erase:
				case MainWindowMode.Fill:
					WindowMode = newMode;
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
			// Calling this while already in an adjust mode records that mode as the one to return
			// to.
			lastToolMode = windowMode;
			if(newMode == MainWindowMode.AdjustGrid)
			{
				// Snapshot for a cancelled adjustment, taken before any pin can move.
				controlPointsBeforeAdjust = activeSymmetry.ControlPoints.ToList();
				AdjustNFoldRotation = nfoldBeforeAdjust = activeSymmetry.NFoldRotation;
			}
			if(newMode == MainWindowMode.PickColor)
			{
				// The picker starts at the drawing's centre, wherever the view shows it.
				previousPointD = new SKPoint(Drawing.Width / 2f, Drawing.Height / 2f);
				previousPoint = DrawingToWindow(previousPointD);
				ColorPickerColor = Drawing.Bitmap.GetPixel((int)previousPointD.X, (int)previousPointD.Y);
				// Transparent pixels show the background, as when the picker moves.
				if(ColorPickerColor.Alpha == 0)
				{
					ColorPickerColor = BackgroundPaint.Color;
				}
			}
			WindowMode = newMode;
		}

		public void EndAdjustMode(bool accept)
		{
			// Cancelling a grid adjustment restores the snapshot under the lock. Accepting a
			// colour pick sets the draw brush's opaque colour. Any other combination only returns
			// to the previous tool.
			if (WindowMode == MainWindowMode.AdjustGrid && !accept)
			{
				lock (viewModelLock)
				{
					activeSymmetry.SetControlPoints(controlPointsBeforeAdjust);
					activeSymmetry.NFoldRotation = nfoldBeforeAdjust;
				}
			}
			if (WindowMode == MainWindowMode.PickColor && accept)
			{
				DrawBrush.OpaqueColor = ColorPickerColor;
				FirePropertyChanged("DrawBrushColor");
			}
			WindowMode = lastToolMode;
		}

		#endregion

		#region Drawing methods

		public void DrawOnScreen(SKCanvas canvas)
		{
			// Paints in layers: grey window, then the drawing on its background under the view
			// matrix, then window-space overlays. These are the grid clipped to the drawing, the
			// pins and the picker, so their sizes do not change with zoom. Until a drawing and a
			// symmetry exist, only grey is painted.
			canvas.Clear(SKColors.Gray);
			if (Drawing != null && ActiveSymmetryDescriptor != null)
			{
				using (SKAutoCanvasRestore acr = new SKAutoCanvasRestore(canvas, true))
				{
					canvas.SetMatrix(matrixDrawingToWindow);
					canvas.DrawRect(new SKRect(0, 0, Drawing.Width, Drawing.Height), BackgroundPaint);
					canvas.DrawBitmap(Drawing.Bitmap, 0, 0);
				}
				// && binds tighter than ||: the grid shows when display and symmetry are both on,
				// and always while it is being adjusted.
				if (displayGrid && useSymmetry || WindowMode == MainWindowMode.AdjustGrid)
				{
					using (SKAutoCanvasRestore acr = new SKAutoCanvasRestore(canvas, true))
					{
						// clip to drawing bounds
						SKPoint upperLeft = DrawingToWindow(SKPoint.Empty);
						SKPoint lowerRight = DrawingToWindow(Drawing.Size);
						canvas.ClipRect(new SKRect(upperLeft.X, upperLeft.Y, lowerRight.X, lowerRight.Y), SKClipOperation.Intersect);
						lock (viewModelLock)
						{
							foreach (var line in activeSymmetry.GridLines)
							{
								DrawGridLine(canvas, DrawingToWindow(line.Item1), DrawingToWindow(line.Item2));
							}
							foreach (SKPoint center in activeSymmetry.RotationCenters)
							{
								DrawRotationCenter(canvas, DrawingToWindow(center));
							}
							SKPoint center2 = DrawingToWindow(Geometry.Divide(Drawing.Size, 2));
							canvas.DrawLine(center2.X, center2.Y, center2.X, center2.Y, BackgroundPaint);
						}
					}
				}
				if (WindowMode == MainWindowMode.AdjustGrid)
				{
					lock (viewModelLock)
					{
						for (int ix = 0; ix < activeSymmetryDescriptor.ControlPointsCount; ++ix)
						{
							SKPoint position = DrawingToWindow(activeSymmetry.ControlPoints[ix]);
							// Each pin is drawn with its control point at the bottom centre of the
							// bitmap, matching the hit box from GetPinBounds.
							canvas.DrawBitmap(pinBitmap, position.X - GridPinSize / 2f, position.Y - GridPinSize);
						}
					}
				}
				if (WindowMode == MainWindowMode.PickColor)
				{
					using (SKAutoCanvasRestore acr = new SKAutoCanvasRestore(canvas, true))
					{
						canvas.SetMatrix(SKMatrix.MakeTranslation(previousPoint.X, previousPoint.Y));
						canvas.DrawPath(colorPickerBackgroundPath, colorPickerBackgroundPaint);
						using (SKPaint contourPaint = new SKPaint { Color = SKColors.White },
							fillPaint = new SKPaint { Color = ColorPickerColor })
						{
							canvas.DrawPath(colorPickerPath, contourPaint);
							canvas.DrawPath(colorPickerPath, fillPaint);
						}
					}
				}
			}
		}

		public SKPoint WindowToDrawing(SKPoint p)
		{
			// Relies on the cached inverse, which the Scale and Offset setters refresh.
			return matrixWindowToDrawing.MapPoint(p);
		}

		public SKPoint DrawingToWindow(SKPoint p)
		{
			return matrixDrawingToWindow.MapPoint(p);
		}

		public void Undo()
		{
			// Moves the history position back one snapshot and copies that snapshot into the
			// drawing. It does nothing when History reports undo unavailable.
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

		public void Clear()
		{
			// Erasing is stored as its own history snapshot, so Undo can bring the content back.
			Drawing.Erase();
			History.Store(Drawing.Bitmap);
			RepaintCallback?.Invoke();
		}

		public SymmetryDescriptor GetDescriptor(Symmetry symmetry)
		{
			// First throws InvalidOperationException when the symmetry's type has no entry in
			// Symmetries.
			return Symmetries.First(s => s.Type == symmetry.GetType());
		}

		public SKBitmap GetDrawingWithBackground()
		{
			return Drawing.GetWithBackground(BackgroundPaint);
		}

		#endregion

		#region Private methods

		private void SetActiveSymmetry(SymmetryDescriptor newSymmetryDesc, bool resetControlPoints = false)
		{
			// Before a drawing exists, only the descriptor is stored. SetDrawing builds the
			// symmetry later because the descriptor is then non-null and the size has changed.
			if (Drawing == null)
			{
				activeSymmetryDescriptor = newSymmetryDesc;
				return; // before Drawing is set; will be called again after descriptor has been set
			}
			Symmetry newSymmetry = newSymmetryDesc.Create(Drawing.Size);
			List<SKPoint> controlPoints = null;
			// The new symmetry keeps the old rotation count. It also keeps the old control points,
			// but only if all of them lie inside the current drawing.
			if (activeSymmetry != null)
			{
				newSymmetry.NFoldRotation = activeSymmetry.NFoldRotation;
				if (activeSymmetry.ControlPoints.All(p => Drawing.Bounds.Contains(p)))
				{
					controlPoints = activeSymmetry.ControlPoints.ToList();
				}
			}
			if (controlPoints == null || resetControlPoints)
			{
				// Default control points are the centre plus offsets of (3,0) and (1,-2) units, a
				// unit being one twenty-first of the drawing width, rounded. For example, a width
				// of 2100 gives the centre, centre+(300,0) and centre+(100,-200).
				SKPoint controlPoint0 = Geometry.Divide(Drawing.Size, 2);
				float baseHexagonScaleDefault = Drawing.Size.X / 21f;
				var vectorPoint1 = new SKPoint(3 * baseHexagonScaleDefault, 0);
				var vectorPoint2 = new SKPoint(1 * baseHexagonScaleDefault, -2 * baseHexagonScaleDefault);
				controlPoints = new List<SKPoint> { controlPoint0, controlPoint0 + Geometry.Round(vectorPoint1), controlPoint0 + Geometry.Round(vectorPoint2) };
			}
			newSymmetry.SetControlPoints(controlPoints);
			var prevSymmetryDesc = activeSymmetryDescriptor;
			activeSymmetryDescriptor = newSymmetryDesc;
			activeSymmetry = newSymmetry;

			// The previous and new descriptors both raise IsSelected, so observers of either one
			// refresh.
			prevSymmetryDesc?.FirePropertyChanged("IsSelected");
			activeSymmetryDescriptor.FirePropertyChanged("IsSelected");
			FirePropertyChanged("ActiveSymmetryDescriptor");
			FirePropertyChanged("AdjustNFoldRotation");
			RepaintCallback?.Invoke();
		}

		private SKRect GetPinBounds(SKPoint position)
		{
			// Hit box for a pin whose tip is at position: GridPinSize wide, centred horizontally,
			// and extending GridPinSize upward.
			return new SKRect(
				position.X - GridPinSize / 2f,
				position.Y - GridPinSize,
				position.X + GridPinSize / 2f,
				position.Y);
		}

		private SKBitmap GetPinBitmap()
		{
			// Decodes the embedded pin image and scales it into a transparent square GridPinSize
			// on a side, so GridPinSize must be current before this is called.
			using (var stream = GetType().GetTypeInfo().Assembly.GetManifestResourceStream("Pelvevex.Core.PinOrange.png"))
			using (var manStream = new SKManagedStream(stream))
			using (SKBitmap tempBitmap = SKBitmap.Decode(manStream))
			{
				SKBitmap pin = new SKBitmap(GridPinSize, GridPinSize, false);
				pin.Erase(new SKColor(0, 0, 0, 0));
				using (var canvas = new SKCanvas(pin))
				{
					canvas.DrawBitmap(tempBitmap, canvas.DeviceClipBounds);
				}
				return pin;
			}
		}

		private void EndDrawing(bool accept)
		{
			if (!isDrawing)
			{
				return;
			}
			isDrawing = false;
			// An accepted stroke becomes a new history snapshot. A rejected one is undone by
			// copying the current snapshot back over the bitmap.
			if (accept)
			{
				History.Store(Drawing.Bitmap);
			}
			else
			{
				History.CopyCurrentToDrawing(Drawing);
			}
		}

		private void DrawLines(Brush brush, SKPoint fromPoint, SKPoint offset, float lenOffset, int totalNumberOfSteps,
			float startPressure = 1, float endPressure = 1)
		{
			// The segment's start point and offset vector are repeated through the symmetry, and
			// all copies go to Drawing.DrawLines in one call. The returned phase is kept for the
			// stroke's next segment.
			if (useSymmetry)
			{
				var drawingPoints = activeSymmetry.ApplySymmetryToPoint(fromPoint);
				var drawingSegments = activeSymmetry.ApplySymmetryToVector(offset);
				patternPhase = Drawing.DrawLines(brush, drawingPoints, drawingSegments, lenOffset, totalNumberOfSteps, patternPhase, startPressure, endPressure);
			}
			else
			{
				patternPhase = Drawing.DrawLines(brush, new List<SKPoint> { fromPoint }, new List<SKPoint> { offset }, lenOffset, totalNumberOfSteps, patternPhase, startPressure, endPressure);
			}
		}

		private void DrawGridLine(SKCanvas canvas, SKPoint from, SKPoint to)
		{
			// Endpoints are rounded to whole pixels. The line is stroked twice, with offset dash
			// phases, so black and white dashes alternate.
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
			// start flood fill with background color at the clicked point and change to fill color
			var backgroundColor = Drawing.Bitmap.GetPixel((int)fromPoint.X, (int)fromPoint.Y);
			if (useSymmetry)
			{
				var drawingPoints = activeSymmetry.ApplySymmetryToPoint(fromPoint);
				Drawing.FloodFill(drawingPoints, backgroundColor, fillColor, FillColorTolerance);
			}
			else
			{
				Drawing.FloodFill(new List<SKPoint> { fromPoint }, backgroundColor, fillColor, FillColorTolerance);
			}
			History.Store(Drawing.Bitmap);
			RepaintCallback?.Invoke();
		}

		#endregion

		private void Brush_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Events from the brush that is not current are ignored. The others are relayed under
			// the view-model property names bound to them, and unlisted names are dropped.
			if(sender != currentBrush)
			{
				return;
			}
			switch(e.PropertyName)
			{
				case nameof(Brush.Size):
					FirePropertyChanged("FixedBrushSizeIndex");
					break;
				case nameof(Brush.Opacity):
					FirePropertyChanged("FixedBrushOpacityIndex");
					break;
				case nameof(Brush.Softness):
					FirePropertyChanged("FixedBrushSoftnessIndex");
					break;
				case nameof(Brush.OpaqueColor):
					FirePropertyChanged(nameof(Brush.OpaqueColor));
					break;
				case nameof(Brush.PressureMode):
					FirePropertyChanged(nameof(Brush.PressureMode));
					break;
				case nameof(Brush.PressureSensitivity):
					FirePropertyChanged(nameof(Brush.PressureSensitivity));
					break;
			}
		}
	}
}

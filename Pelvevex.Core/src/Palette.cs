using System;
using SkiaSharp;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace Pelvevex
{
	/// <summary>
	/// Color palette with a grid of predefined colors, plus a set of colors to mix as desired.
	/// </summary>
	public class Palette : IPointerHandler
	{
		public enum PaletteLayout
		{
			Portrait,
			Landscape
		}

		public static readonly SKColor[] BaseColors = new [] {
			SKColor.Parse ("053B7F"), //dark blue
			SKColor.Parse ("CC006A"), //darker pink  ***
			SKColor.Parse ("D12923"), //red
			SKColor.Parse ("0092D1"), //lighter blue ***
			SKColor.Parse ("518D34"), //green
			SKColor.Parse ("FFF118"), //yellow
			SKColor.Parse ("000000"), //black
			SKColor.Parse ("9A856F"), //earth
			SKColor.Parse ("FFFFFF"), //white
		};

		private int maxActivePoints;
		private readonly int columnCount = 3;
		private readonly int baseRowCount;
		private readonly int mixRowCount = 7;
		private readonly List<PointerState> activePoints = new List<PointerState> ();
		private readonly SKPaint infoPaint;
		private SKRect infoBounds;

		private SKSize cellSize;
		private float baseColorRounding;
		private float mixColorRounding;
		private float gap;
		private float margin;
		private ElementView firstElement;
		private ElementView secondElement;
		private ElementView mixElement;
		private SKColor mixColor;

		private SKPoint startPoint;
		private bool holding;
		private MouseButton lastMouseDragButton;

		public interface IElement {
			SKColor Color { get; set; }
			bool IsBase { get; }
		}

		/// <summary>
		/// Palette color element; base color elements cannot be mixed.
		/// </summary>
		sealed class Element : IElement {
			readonly Palette owner;
			SKColor color;

			public Element (Palette owner, SKColor color, bool isBase)
			{
				this.owner = owner;
				this.color = color;
				this.IsBase = isBase;
			}

			public SKColor Color {
				get => color;
				set => SetColor (value, true);
			}

			public bool IsBase { get; }

			public void SetColor (SKColor newColor, bool repaint)
			{
				color = newColor;
				if (repaint)
					owner.RepaintCallback?.Invoke ();
			}
		}

		sealed class ElementView {
			public Element Element { get; }
			public SKRect Bounds { get; set; }

			public ElementView (Element element)
			{
				Element = element;
			}
		}

		readonly List<Element> elements = new List<Element> ();
		readonly List<ElementView> elementViews = new List<ElementView> ();

		float rawPixelsPerViewPixel = 1f;

		/// <summary>
		/// Color palette with a grid of predefined colors, plus a set of colors to mix as desired.
		/// </summary>
		public Palette (PaletteLayout layout = PaletteLayout.Portrait)
		{
			switch (layout) {
			case PaletteLayout.Landscape:
				columnCount = 9;
				mixRowCount = 3;
				break;
			default:
				columnCount = 3;
				mixRowCount = 7;
				break;
			}
			// Ceiling division: 9 base colours give 3 rows with 3 columns, or 1 row with 9.
			baseRowCount = (BaseColors.Length + columnCount - 1)/columnCount;

			infoPaint = new SKPaint {
				Color = SKColors.Blue,
				TextSize = 14,
				IsAntialias = true,
				IsStroke = true,
			};

			var r = 0;
			var c = 0;
			foreach (var color in BaseColors) {
				elements.Add (new Element (this, color, true));
				if (++c == columnCount) {
					r++;
					c = 0;
				}
			}
			for (; r < baseRowCount + mixRowCount; r++) {
				for (c = 0; c < columnCount; c++) {
					// Each mix row starts as one grey level: portrait gives 0, 42, 85, 127, 170,
					// 212, 255 and landscape gives 0, 127, 255.
					byte value = (byte)((r - baseRowCount) * 255 / (mixRowCount - 1));
					var color = new SKColor (value, value, value);
					elements.Add (new Element (this, color, false));
				}
			}
		}

		/// <summary>
		/// The ratio between physical pixels and canvas/control pixels.
		/// </summary>
		public float RawPixelsPerViewPixel {
			get => rawPixelsPerViewPixel;
			set {
				rawPixelsPerViewPixel = value;
				// Zeroed bounds never equal the clip bounds, so the next Draw relays out with the
				// new scale.
				lastBounds = new SKRect {
					Bottom = 0,
					Left = 0,
					Right = 0,
					Top = 0
				};
				RepaintCallback?.Invoke ();
			}
		}

		/// <summary>
		/// Canvas size in physical/raw pixels.
		/// </summary>
		public SKSize SizePixels {
			get {
				UpdateBaseSizes ();
				var width = (cellSize.Width + gap) * columnCount + gap;

				var height = (baseRowCount + mixRowCount) * (cellSize.Height + gap) + 2 * gap + infoPaint.TextSize;
				return new SKSize (width, height);
			}
		}

		/// <summary>
		/// Canvas size in logical/device pixels.
		/// </summary>
		public SKSize Size {
			get {
				var sizePixels = SizePixels;
				return new SKSize (sizePixels.Width / RawPixelsPerViewPixel, sizePixels.Height / RawPixelsPerViewPixel);
			}
		}

		/// <summary>
		/// Action that should be called to repaint this control.
		/// </summary>
		public Action RepaintCallback { get; set; }

		/// <summary>
		/// All colors on the palette in no particular order, apart from the base colors which
		/// are at the beginning of the sequence.
		/// </summary>
		public IEnumerable<SKColor> Colors {
			// Base colours are skipped both ways, so item 0 maps to the first mix cell. Extra
			// items are ignored, and null changes nothing but still repaints.
			get => elements.Skip (BaseColors.Length).Select (e => e.Color);
			set {
				var list = value?.ToList ();
				for (var i = 0; i < Math.Min (list?.Count ?? 0, elements.Count - BaseColors.Length); i++)
					elements [i + BaseColors.Length].Color = list [i];
				RepaintCallback?.Invoke ();
			}
		}

		/// <summary>
		/// The colors on the palette as a string where all colors in hex notation are separated by spaces.
		/// </summary>
		public string ColorsString {
			get => String.Join (" ", Colors.Select (c => c.ToString ()));
			set => Colors = value?.Split (' ').Select (SKColor.Parse).ToList ();
		}

		public delegate void PaletteEventHandler (object sender, EventArgs args);

		public class EventArgs : System.EventArgs {
			public IElement Element { get; set; }
		}

		public event PaletteEventHandler ElementHeld;
		public event PaletteEventHandler ElementSelected;
		public event EventHandler InfoTapped;

		public Action<string> LogCallback { get; set; }

		public async void PointerDown (int pointerId, SKPoint position, MouseButton mouseButton, bool isEraser, float pressure)
		{
			holding = false;
			// ignore duplicate notifications for one pointer device
			if (activePoints.Any (ps => ps.PointerId == pointerId))
				return;

			// store pointer state for later
			activePoints.Add (new PointerState { PointerId = pointerId, Position = position, MouseButton = mouseButton});
			// keep track of maximum numbers of pointers down in event batch
			maxActivePoints = Math.Max (activePoints.Count, maxActivePoints);

			// pointer down on the control surface
			if (activePoints.Count == 1) {
				startPoint = position;
				firstElement = HitTest (position);
				if (firstElement != null) {
					// we clicked on or near a palette color, so we might want to drag it somewhere
					holding = true;
					if(!firstElement.Element.IsBase) {
						// After one second the hold still counts only if no move past the slop, no
						// second pointer and no release cleared it, and this press is still the one
						// down. Base cells never raise ElementHeld, but holding stays set so a
						// release selects them.
						var press = activePoints [0];
						await Task.Delay (1000);
						if (holding && activePoints.Contains (press))
							ElementHeld?.Invoke(this, new EventArgs {Element = firstElement.Element});
					}
				}
			} else if (activePoints.Count == 2) {
				holding = false;
				secondElement = HitTest (position);
			}
		}

		SKRect lastBounds;

		/// <summary>
		/// A single finger flick from one palette color to another mixes a gradient between the colors.
		/// </summary>
		void SetGradient (ElementView startElement, ElementView endElement)
		{
		    // Gradients run only between two distinct mixable cells.
		    if (startElement == endElement || startElement == null || endElement == null || startElement.Element.IsBase || endElement.Element.IsBase)
		        return;

			// View indices match element indices only because Update adds views in element order.
			var i1 = elementViews.IndexOf (startElement);
			var i2 = elementViews.IndexOf (endElement);
			var x1 = i1 % columnCount;
			var y1 = i1 / columnCount;
			var x2 = i2 % columnCount;
			var y2 = i2 / columnCount;
			var dx = x1 > x2 ? -1 : 1;
			var dy = y1 > y2 ? -1 : 1;

			// Cells in the rectangle minus one, so the last cell gets t = 1. For a 2x3 block total
			// is 5: index 0 receives the start colour and index 5 the end colour.
			float total = (Math.Abs (y2 - y1) + 1) * (Math.Abs (x2 - x1) + 1) - 1;
			var index = 0;
			for (var j = y1; j != y2+dy; j += dy) {
				for (var i = x1; i != x2+dx; i += dx) {
					// Repainting is suppressed per cell, and one repaint follows the loop.
					elements[i+j*columnCount].SetColor(endElement.Element.Color.Interpolate(startElement.Element.Color, index / total), false);
					index++;
				}
			}
			RepaintCallback?.Invoke ();
		}

		public void PointerUp (int pointerId, bool accepted = true)
		{
			var index = activePoints.FindIndex (ps => ps.PointerId == pointerId);

			// ignore duplicate notifications for one pointer device
			if (index < 0)
				return;

			// multi-finger release
			if (activePoints.Count == 2) {
				// do not deal with incomplete information
				if (!holding && firstElement != null && secondElement != null)
					SetGradient (firstElement, secondElement);

				// discard holding even if not used
				holding = false;
			} else if (maxActivePoints == 1) {
				// single finger up
				if (infoBounds.Contains (activePoints [0].Position)) {
					mixElement = null;
					InfoTapped?.Invoke (this, new System.EventArgs ());
				} else if (holding) {
					// conclude the long-press
					mixElement = null;
					// holding is only set when firstElement was hit, so it is non-null here.
					ElementSelected?.Invoke(this, new EventArgs{Element = firstElement.Element});
				}
				else if (lastMouseDragButton == MouseButton.Right) {
					// right drag corresponds to finger flick
					var element = HitTest(activePoints[0].Position);
					SetGradient (firstElement, element);
				}
				else if (firstElement != null) {
					// left drag means selecting and mixing
					var secondElement = HitTest(activePoints[0].Position);
					if (secondElement != null && !secondElement.Element.IsBase) {
						// switch base colors for mixing
						if (firstElement != secondElement) {
							// start mixing
							if (firstElement != mixElement) {
								// mixColor is captured only when a new mix starts, so continuing
								// from the current mix target keeps the original colour.
								mixColor = firstElement.Element.Color;
							}
							mixElement = secondElement;
						}
						else {
							// select further base color
							mixElement = null;
						}
					}
				}
			}

			holding = false;

			firstElement = null;
			secondElement = null;
			// erase pointer state
			activePoints.RemoveAt (index);
			// maxActivePoints resets only once every pointer is up, so a two-finger gesture is not
			// read as a single tap on partial release.
			if (activePoints.Count == 0)
				maxActivePoints = 0;

			RepaintCallback?.Invoke ();
		}

		public void PointerMove (int pointerId, SKPoint position, float pressure)
		{
			var point = activePoints.FirstOrDefault (ps => ps.PointerId == pointerId);
			// ignore unknown pointers
			if (point == null)
				return;

			// suppress drags when there is more than one finger
			if (activePoints.Count == 1) {
				lastMouseDragButton = point.MouseButton;
				// The 10-pixel slop is in view pixels, hence scaled to raw pixels. Moving further
				// cancels the pending long-press.
				if ((startPoint - position).Abs ().Length () > 10f * rawPixelsPerViewPixel) {
					holding = false;
				}

				// mix
				var dragCurrent = (position - point.Position).Abs ();
				if (mixElement != null && firstElement == mixElement) {
					// With maxDelta 100, a 25-pixel horizontal step gives t = 0.25, moving the
					// cell a quarter of the way toward mixColor. Steps of 100 or more snap it to
					// mixColor. The > 0 check avoids dividing by zero.
					var maxDelta = (mixElement.Element.Color.Subtract (mixColor)).GetMaxElement ();
					if (maxDelta > 0) {
						var t = System.Math.Min (dragCurrent.X, maxDelta) / maxDelta;
						mixElement.Element.Color = mixColor.Interpolate (mixElement.Element.Color, t);
					}
				}
			}

			RepaintCallback?.Invoke ();

			// Updated after mixing so the next delta is incremental.
			point.Position = position;
		}

		void UpdateBaseSizes() {
			infoPaint.TextSize = 14 * rawPixelsPerViewPixel;
			cellSize = new SKSize (80 * rawPixelsPerViewPixel, 48 * rawPixelsPerViewPixel);
			baseColorRounding = 8 * rawPixelsPerViewPixel;
			mixColorRounding = 20 * rawPixelsPerViewPixel;
			gap = 16 * rawPixelsPerViewPixel;
		}

		void Update(SKRect bounds)
		{
			lastBounds = bounds;
			UpdateBaseSizes ();
			// Centres the columns horizontally; the same margin is also used as the top offset.
			margin = (bounds.Width - columnCount * (cellSize.Width + gap) + gap) / 2;

			var r = 0;
			var c = 0;
			var i = 0;
			elementViews.Clear ();
			while (r < baseRowCount) {
				var x = c * (cellSize.Width + gap) + margin;
				var y = r * (cellSize.Height + gap) + margin;
				elementViews.Add(new ElementView(elements[i]) {Bounds = new SKRect(x, y, x+cellSize.Width, y+cellSize.Height) });
				if (++c == columnCount) {
					r++;
					c = 0;
				}
				i++;
			}
			for (; r < baseRowCount + mixRowCount; r++) {
				// Mix rows are pushed down by the caption height, a gap and 4 pixels to leave room
				// for the label drawn in Draw.
				var y = r * (cellSize.Height + gap) + infoPaint.TextSize + gap + 4 + margin;
				for (c = 0; c < columnCount; c++) {
					var x = c * (cellSize.Width + gap) + margin;
					elementViews.Add (new ElementView (elements [i]) {
						Bounds = new SKRect (x, y, x + cellSize.Width, y + cellSize.Height)
					});
					i++;
				}
			}
		}
		
		ElementView HitTest (SKPoint point)
		{
			return elementViews.FirstOrDefault (e => e.Bounds.Contains (point));
		}

		public void Draw (SKCanvas canvas)
		{
			canvas.Clear (SKColor.Parse ("#F8F8F8"));

			// Layout is rebuilt only when the clip bounds change.
			if (lastBounds != canvas.DeviceClipBounds)
				Update (canvas.DeviceClipBounds);

			foreach (var elementView in elementViews) {
				using (var paint = new SKPaint {Color = elementView.Element.Color}) {
					var r = elementView.Element.IsBase ? baseColorRounding : mixColorRounding;
					canvas.DrawRoundRect (elementView.Bounds, r, r, paint);
					using (var strokePaint = new SKPaint {
					    Color = elementView == mixElement ? mixColor : SKColors.Black,
					    IsStroke = true,
					    // stroke thicker when selected
					    StrokeWidth = elementView == mixElement ? 4 : 0.5f,
					    IsAntialias = true
					}) {
						canvas.DrawRoundRect(elementView.Bounds, r, r, strokePaint);
					}
				}
			}

			//mix your colors here
			using (var textPaint = new SKPaint {Color = new SKColor(50, 50, 50), TextSize = 14 * rawPixelsPerViewPixel, IsAntialias = true}) {
				var y = margin + baseRowCount * (cellSize.Height + gap) + textPaint.TextSize;
				canvas.DrawText("Mix your colours here:", 5 * rawPixelsPerViewPixel, y, textPaint);

				//info on the right
				var p = 10 * rawPixelsPerViewPixel;
				var rightCoord = canvas.DeviceClipBounds.Width - 2 * p;
				var rightOffset = infoPaint.MeasureText ("i");
				canvas.DrawText("i", rightCoord, y, infoPaint);
				rightCoord += rightOffset/2;
				y = y - textPaint.TextSize / 2 + 2;
				canvas.DrawCircle (rightCoord, y, p, infoPaint);
				// The info hit area exists only after a Draw, so taps are not recognised before
				// the first paint.
				infoBounds = new SKRect (rightCoord - p, y - p, rightCoord + p, y + p);
			}

			// finger cursors for tutorial
			if (firstElement != null) {
				using (var circlePaint = new SKPaint ()) {
					circlePaint.Color = (firstElement == mixElement ? mixColor : firstElement.Element.Color).WithAlpha (128);
					canvas.DrawCircle (activePoints [0].Position.X, activePoints [0].Position.Y, 30 * rawPixelsPerViewPixel, circlePaint);
				}
			}
			if (secondElement != null) {
				using (var circlePaint = new SKPaint ()) {
					circlePaint.Color = secondElement.Element.Color.WithAlpha (128);
					canvas.DrawCircle (activePoints [1].Position.X, activePoints [1].Position.Y, 30 * rawPixelsPerViewPixel, circlePaint);
				}
			}
		}
	}
}

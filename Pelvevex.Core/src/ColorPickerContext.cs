/*
 * Holds a picker color and keeps a hex text and the per-channel values in step with it. Setting
 * Color rebuilds the text and notifies every dependent property. Setting valid text parses it into
 * Color; setting invalid text only reports the text and its validity.
 */
using SkiaSharp;

namespace Pelvevex
{
	public class ColorPickerContext : PropertyChangedImpl
	{
		private SKColor color;
		private string colorText;

		public SKColor Color
		{
			get { return color; }
			set
			{
				if (value != color)
				{
					color = value;
					// SKColor.ToString gives #AARRGGBB, so removing the two characters after '#'
					// drops the alpha, e.g. #ffff8000 becomes #ff8000.
					colorText = color.ToString().ToLower().Remove(1, 2);
					FirePropertyChanged(nameof(Color));
					FirePropertyChanged(nameof(ColorText));
					FirePropertyChanged(nameof(ColorTextIsValid));
					FirePropertyChanged(nameof(Red));
					FirePropertyChanged(nameof(Green));
					FirePropertyChanged(nameof(Blue));
				}
			}
		}

		public string ColorText
		{
			get { return colorText; }
			set
			{
				if (value != colorText)
				{
					colorText = value;
					if (ColorTextIsValid)
					{
						Color = SKColor.Parse(colorText);
					}
					else
					{
						FirePropertyChanged(nameof(ColorText));
						FirePropertyChanged(nameof(ColorTextIsValid));
					}
				}
			}
		}

		public bool ColorTextIsValid
		{
			get { return SKColor.TryParse(colorText, out _); }
		}

		public double Red
		{
			get { return color.Red; }
			set
			{
				// The double is truncated to a byte, and Color is set only when the channel
				// actually changes.
				if ((byte)value != color.Red)
					Color = color.WithRed((byte)value);
			}
		}

		public double Green
		{
			get { return color.Green; }
			set
			{
				if ((byte)value != color.Green)
					Color = color.WithGreen((byte)value);
			}
		}

		public double Blue
		{
			get { return color.Blue; }
			set
			{
				if ((byte)value != color.Blue)
					Color = color.WithBlue((byte)value);
			}
		}
	}
}

/*
 * Saves and restores view model settings as XML text. Serialize copies the brushes, flags, scale
 * and offset into a new instance and writes it with XmlSerializer. Deserialize reads an instance
 * back, and Get copies its values onto the view model. Failures in either direction are logged
 * through LogCallback rather than thrown.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using SkiaSharp;
using System.Xml.Linq;

namespace Pelvevex
{
    public sealed class ViewModelSerializer
	{
        /// <summary>
        /// Keys match the enum names that XElement writes for PressureMode; an unknown key throws
        /// inside DeserializeBrush's catch.
        /// </summary>
        static Dictionary<string, BrushPressureMode> pressureMode = new Dictionary<string, BrushPressureMode>
        {
            { "None", BrushPressureMode.None },
            { "Width", BrushPressureMode.Width },
            { "Opacity", BrushPressureMode.Opacity }
        };
		/// <summary>
		/// XmlSerializer writes and reads these public properties; each brush is an XElement built
		/// by SerializeBrush.
		/// </summary>
		public XElement DrawBrush { get; set; }
		public XElement EraseBrush { get; set; }

		public bool UseSymmetry { get; set; }
		public bool DisplayGrid { get; set; }

		public float Scale { get; set; }
		public  SKPoint Offset { get; set; }

		public void Set(ViewModel viewModel)
		{
			DrawBrush = SerializeBrush(viewModel.DrawBrush);
			EraseBrush = SerializeBrush(viewModel.EraseBrush);

			UseSymmetry = viewModel.UseSymmetry;
			DisplayGrid = viewModel.DisplayGrid;

            Scale = viewModel.Scale;
            Offset = viewModel.Offset;
        }

		public void Get(ViewModel viewModel)
		{
			DeserializeBrush(DrawBrush, viewModel.DrawBrush);
			DeserializeBrush(EraseBrush, viewModel.EraseBrush);

			viewModel.UseSymmetry = UseSymmetry;
			viewModel.DisplayGrid = DisplayGrid;
		}

        static XElement SerializeBrush(Brush brush)
        {
            XElement brushData = new XElement("Brush");
            // Written as SKColor's text form and read back with SKColor.Parse.
            brushData.Add(new XElement("Color", brush.Color));
            brushData.Add(new XElement("Radius", brush.Radius));
            brushData.Add(new XElement("Softness", brush.Softness));
            brushData.Add(new XElement("PatternIndex", brush.PatternIndex));
            brushData.Add(new XElement("PressureMode", brush.PressureMode));
            brushData.Add(new XElement("PressureSensitivity", brush.PressureSensitivity));
            return brushData;
        }

        static void DeserializeBrush(XElement data, Brush brush)
        {
            // Expects the Brush element as a child of data; if data is null or the child is
            // missing, the brush is left untouched.
            XElement brushData = data?.Element("Brush");
            if (brushData != null)
            {
                // Fields are set in order, so an error partway keeps the values already assigned
                // and skips the rest.
                try
                {
                    brush.Color = SKColor.Parse(brushData.Element("Color").Value);
                    // Explicit XElement casts throw if the element is missing or its text does not
                    // parse.
                    brush.Radius = (float)brushData.Element("Radius");
                    brush.Softness = (float)brushData.Element("Softness");
                    brush.PatternIndex = (int)brushData.Element("PatternIndex");
                    brush.PressureMode = pressureMode[(string)brushData.Element("PressureMode")];
                    brush.PressureSensitivity = (float)brushData.Element("PressureSensitivity");
                }
                catch
                {
                } //Ignore deserialization errors
            }
        }

		public static string Serialize(ViewModel viewModel)
		{
			var viewModelData = new ViewModelSerializer();
            viewModelData.Set(viewModel);

            XmlSerializer serializer = new XmlSerializer(typeof(ViewModelSerializer));
			try
			{
				using (StringWriter writer = new StringWriter())
				{
					serializer.Serialize(writer, viewModelData);
					return writer.ToString();
				}
			}
			catch
			{
                viewModel.LogCallback?.Invoke("Error serializing ViewModel");
				return null;
			}
		}

		public static void Deserialize(string data, ViewModel viewModel)
		{
            XmlSerializer serializer = new XmlSerializer(typeof(ViewModelSerializer));
			try
			{
				// Null data makes StringReader throw, which is logged like a parse error.
				using (StringReader reader = new StringReader(data))
				{
					var viewModelData = serializer.Deserialize(reader) as ViewModelSerializer;
					// Runs only after the whole document has parsed, so malformed text leaves the
					// view model unchanged.
					viewModelData.Get(viewModel);
				}
			}
			catch
			{
                viewModel.LogCallback?.Invoke("Error deserializing ViewModel");
            }
		}
	}
}

/*
 * Saves and restores ViewModel settings as an XML string. Serialize fills a new instance through
 * Set, which turns each brush into a hand-built XElement, then runs XmlSerializer over this
 * class's public properties. Deserialize reads the XML with DTDs prohibited and no resolver, then
 * Get copies the values back. Neither static method throws; each reports failure through the view
 * model's LogCallback.
 */
using SkiaSharp;
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Pelvevex
{
    /// <summary>
    /// This class serializes the ViewModel settings to and from XML
    /// </summary>
    public sealed class ViewModelSerializer
    {
        /// <summary>
        /// Brushes are kept as XElement so XmlSerializer nests the element built by SerializeBrush
        /// inside this property's element.
        /// </summary>
        public XElement DrawBrush { get; set; }
        public XElement EraseBrush { get; set; }
        public bool UseSymmetry { get; set; }
        public bool DisplayGrid { get; set; }
        public float Scale { get; set; }
        public SKPoint Offset { get; set; }

        public void Set(ViewModel viewModel)
        {
            DrawBrush = SerializeBrush(viewModel.DrawBrush);
            EraseBrush = SerializeBrush(viewModel.EraseBrush);
            UseSymmetry = viewModel.UseSymmetry;
            DisplayGrid = viewModel.DisplayGrid;
            Scale = viewModel.Scale;
            Offset = viewModel.Offset;
        }

        /// <summary>
        /// If a brush element is null, that brush is left unchanged.
        /// </summary>
        public void Get(ViewModel viewModel)
        {
            DeserializeBrush(DrawBrush, viewModel.DrawBrush);
            DeserializeBrush(EraseBrush, viewModel.EraseBrush);
            viewModel.UseSymmetry = UseSymmetry;
            viewModel.DisplayGrid = DisplayGrid;
        }

        public static string Serialize(ViewModel viewModel)
        {
            ViewModelSerializer serializer = new ViewModelSerializer();
            serializer.Set(viewModel);
            XmlSerializer mySerializer = new XmlSerializer(typeof(ViewModelSerializer));
            try
            {
                using (var writer = new System.IO.StringWriter())
                {
                    mySerializer.Serialize(writer, serializer);
                    return writer.ToString();
                }
            }
            catch
            {
                // Callers get null instead of an exception and must check for it.
                viewModel.LogCallback?.Invoke("Error serializing ViewModel");
                return null;
            }
        }

        public static void Deserialize(string data, ViewModel viewModel)
        {
            XmlSerializer mySerializer = new XmlSerializer(typeof(ViewModelSerializer));
            try
            {
                using (var reader = new System.IO.StringReader(data))
                using (var xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    // The cast holds because mySerializer was created for this exact type.
                    ViewModelSerializer serializer =  (ViewModelSerializer)mySerializer.Deserialize(xmlReader);
                    serializer.Get(viewModel);
                }
            }
            catch
            {
                // A malformed document fails inside XmlSerializer before Get runs, so the view
                // model keeps its previous values.
                viewModel.LogCallback?.Invoke("Error deserializing ViewModel");
                return;
            }
        }

        static XElement SerializeBrush(Brush brush)
        {
            XElement brushElement = new XElement("Brush");
            // The color is stored as its string form, which DeserializeBrush reads back with
            // SKColor.Parse.
            brushElement.Add(new XElement("Color", brush.Color));
            brushElement.Add(new XElement("Radius", brush.Radius));
            brushElement.Add(new XElement("Softness", brush.Softness));
            brushElement.Add(new XElement("PatternIndex", brush.PatternIndex));
            // The enum is written by name and read back with Enum.TryParse.
            brushElement.Add(new XElement("PressureMode", brush.PressureMode));
            brushElement.Add(new XElement("PressureSensitivity", brush.PressureSensitivity));
            return brushElement;
        }

        static void DeserializeBrush(XElement brushElement, Brush brush)
        {
            if (brushElement != null)
            {
                // Fields are assigned in order, and a missing element makes its conversion throw.
                // For example, if Softness is absent, Color and Radius are already updated while
                // Softness and later fields keep their old values.
                try
                {
                    brush.Color = SKColor.Parse(brushElement.Element("Color").Value);
                    brush.Radius = (float)brushElement.Element("Radius");
                    brush.Softness = (float)brushElement.Element("Softness");
                    brush.PatternIndex = (int)brushElement.Element("PatternIndex");
                    BrushPressureMode mode = BrushPressureMode.None;
                    // A missing or unknown name makes TryParse fail and output None, the enum's
                    // zero value.
                    Enum.TryParse<BrushPressureMode>((string)brushElement.Element("PressureMode"), out mode);
                    brush.PressureMode = mode;
                    brush.PressureSensitivity = (float)brushElement.Element("PressureSensitivity");
                }
                catch
                { }
            }
        }
    }
}

/*
 * Round-trips settings through ViewModelSerializer. Serialize turns a ViewModel's settings into an
 * XML string, and Deserialize applies such a string to another ViewModel. The first test changes
 * the two flags and the compared fields of both brushes, then checks each on a fresh ViewModel.
 * The second test passes truncated XML to Deserialize and checks that exactly one log entry is
 * written and that no setting changes.
 */
using System.Collections.Generic;
using SkiaSharp;
using Xunit;

namespace Pelvevex.Tests
{
    /// <summary>
    /// ViewModelSerializer: the settings go to XML and back onto a fresh ViewModel.
    /// </summary>
    public class SerializationTests
    {
        [Fact]
        public void SettingsRoundTripOntoAFreshViewModel()
        {
            // UseSymmetry is true on a fresh ViewModel, so a false after loading can only have
            // come from the XML.
            var saved = new ViewModel { UseSymmetry = false, DisplayGrid = false };
            Brush draw = saved.DrawBrush;
            draw.Color = new SKColor(10, 20, 30, 200);
            draw.Radius = 5.5f;
            draw.Softness = 0.3f;
            draw.PatternIndex = 2;
            draw.PressureMode = BrushPressureMode.Mixed;
            draw.PressureSensitivity = 0.6f;
            Brush erase = saved.EraseBrush;
            // The eraser's own opacity, pressure mode and radius are set as well, so both brushes
            // are checked with values of their own.
            erase.Opacity = 100;
            erase.Radius = 12;
            erase.PressureMode = BrushPressureMode.Width;

            var loaded = new ViewModel();
            ViewModelSerializer.Deserialize(ViewModelSerializer.Serialize(saved), loaded);

            Assert.False(loaded.UseSymmetry);
            Assert.False(loaded.DisplayGrid);
            foreach (var pair in new[] { (draw, loaded.DrawBrush), (erase, loaded.EraseBrush) })
            {
                Assert.Equal(pair.Item1.Color, pair.Item2.Color);
                Assert.Equal(pair.Item1.Opacity, pair.Item2.Opacity);
                Assert.Equal(pair.Item1.Radius, pair.Item2.Radius);
                Assert.Equal(pair.Item1.Softness, pair.Item2.Softness);
                Assert.Equal(pair.Item1.PatternIndex, pair.Item2.PatternIndex);
                Assert.Equal(pair.Item1.PressureMode, pair.Item2.PressureMode);
                Assert.Equal(pair.Item1.PressureSensitivity, pair.Item2.PressureSensitivity, 5);
            }
        }

        [Fact]
        public void BadXmlIsLoggedAndChangesNothing()
        {
            var log = new List<string>();
            // Each log message is added to the list, so the test can count how many errors were
            // reported.
            var viewModel = new ViewModel { LogCallback = log.Add };
            SKColor color = viewModel.DrawBrush.Color;
            float radius = viewModel.DrawBrush.Radius;

            // The XML stops inside an open DrawBrush element, so it is not well formed.
            ViewModelSerializer.Deserialize("<ViewModelSerializer><UseSymmetry>false</UseSymmetry><DrawBrush>", viewModel);

            Assert.Single(log);
            // UseSymmetry, which comes before the error, still keeps its default true, so nothing
            // is applied part way.
            Assert.True(viewModel.UseSymmetry);
            Assert.Equal(color, viewModel.DrawBrush.Color);
            Assert.Equal(radius, viewModel.DrawBrush.Radius);
        }
    }
}

/*
 * Sets each of ColorPickerContext's Color, ColorText and the Red, Green and Blue channels in turn,
 * and checks that the others follow.
 */
using SkiaSharp;
using Xunit;

namespace Pelvevex.Tests
{
    /// <summary>
    /// ColorPickerContext keeps the colour, its #rrggbb text and its red, green and blue in step.
    /// </summary>
    public class ColorPickerContextTests
    {
        [Fact]
        public void ColourTextAndChannelsFollowEachOtherAndInvalidTextIsKeptButNotApplied()
        {
            var context = new ColorPickerContext { Color = new SKColor(0x12, 0x34, 0x56) };
            Assert.Equal("#123456", context.ColorText);
            Assert.Equal(new double[] { 0x12, 0x34, 0x56 }, new[] { context.Red, context.Green, context.Blue });

            context.Red = 0xab;
            context.Green = 0xcd;
            context.Blue = 0xef;
            Assert.Equal(new SKColor(0xab, 0xcd, 0xef), context.Color);
            Assert.Equal("#abcdef", context.ColorText);

            // Upper-case hex is accepted and is read back in lower case.
            context.ColorText = "#A0B1C2";
            Assert.Equal(new SKColor(0xa0, 0xb1, 0xc2), context.Color);
            Assert.Equal("#a0b1c2", context.ColorText);
            Assert.Equal(new double[] { 0xa0, 0xb1, 0xc2 }, new[] { context.Red, context.Green, context.Blue });

            // Text that is not a valid colour stays as typed and sets ColorTextIsValid to false.
            // Color keeps the last valid value, here #a0b1c2.
            context.ColorText = "#12zz";
            Assert.Equal("#12zz", context.ColorText);
            Assert.False(context.ColorTextIsValid);
            Assert.Equal(new SKColor(0xa0, 0xb1, 0xc2), context.Color);
        }
    }
}

/*
 * Lists the ways pen pressure can affect a brush stroke.
 */
namespace Pelvevex
{
    public enum BrushPressureMode
    {
        None,
        Width,
        Opacity,
        Mixed,
    }
}

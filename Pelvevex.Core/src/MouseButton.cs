/*
 * Identifies the mouse button behind a pointer press, with None as the zero value.
 */
namespace Pelvevex
{
    public enum MouseButton
    {
        None,
        Left,
        Right,
        Middle,
    }
}

/*
 * Mouse button and main window mode enums.
 */
namespace Pelvevex
{
    public enum MouseButton
    {
        None,
        Left,
        Right,
        Middle
    }

    public enum MainWindowMode
    {
        Draw,
        Fill,
        Erase,
        /// <summary>
        /// Alias for Erase (2); AdjustGrid still gets 3.
        /// </summary>
        LastToolMode = Erase,
        AdjustGrid,
        PickColor,
        Inactive
    };
}

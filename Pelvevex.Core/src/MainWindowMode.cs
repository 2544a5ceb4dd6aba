/*
 * Lists the main window modes; LastToolMode shares Erase's value, so AdjustGrid continues from
 * Erase plus one.
 */
namespace Pelvevex
{
    public enum MainWindowMode
    {
        Draw,
        Fill,
        Erase,

        LastToolMode = Erase,

        AdjustGrid,
        PickColor,

        Inactive,
    };
}

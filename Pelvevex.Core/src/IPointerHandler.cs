using SkiaSharp;

namespace Pelvevex
{
    /// <summary>
    /// Contract for pen, mouse and touch input, keyed by pointer id so several pointers can be
    /// tracked at once.
    /// </summary>
    public interface IPointerHandler
    {
        /// <summary>
        /// Called when a mouse button or finger is pressed down.
        /// The same id is passed later to PointerMove, when the pointer moves and
        /// then to PointerUp when the mouse button or finger is released
        /// </summary>
        void PointerDown(int pointerId, SKPoint position, MouseButton mouseButton, bool isEraser, float pressure = .5f);
        /// <summary>
        /// Called for every pointer move after a PointerDown for the same pointerId.
        /// </summary>
        void PointerMove(int pointerId, SKPoint position, float pressure = 1);
        /// <summary>
        /// Called after an PointerDown, when the mouse button or finger is released
        /// </summary>
        void PointerUp(int pointerId, bool accepted = true);
    }
}

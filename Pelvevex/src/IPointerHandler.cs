/*
 * Contract for pointer down, move and up events, keyed by pointer id, with optional pressure.
 */
using SkiaSharp;

namespace Pelvevex
{
    public interface IPointerHandler
    {
        void PointerDown(int pointerId, SKPoint position, MouseButton mouseButton, bool isEraser, float pressure = 0.5f);
        void PointerMove(int pointerId, SKPoint position, float pressure = 1);
        void PointerUp(int pointerId, bool accepted = true);
    }
}

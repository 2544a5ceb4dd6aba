/*
 * Plain data for one pointer sample: id, button, position, eraser flag and pressure.
 */
using SkiaSharp;

namespace Pelvevex
{
    public class PointerState
    {
        public int PointerId { get; set; }
        public MouseButton MouseButton { get; set; }
        public SKPoint Position { get; set; }
        public bool IsEraser { get; set; }
        public float Pressure { get; set; }
    }
}

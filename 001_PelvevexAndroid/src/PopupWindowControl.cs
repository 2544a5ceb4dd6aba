using Android.Graphics.Drawables;
using Android.Widget;

namespace Pelvevex.Android
{
    public class PopupWindowControl : PopupWindow
    {
        /// <summary>
        /// -2 is wrap content for both width and height.
        /// </summary>
        public PopupWindowControl(global::Android.Views.View mainView) : base(mainView, -2, -2)
        {
            // The popup is given a background drawable so outside touches can dismiss it.
            SetBackgroundDrawable(new BitmapDrawable());
            OutsideTouchable = true;
            Focusable = true;
        }
    }
}

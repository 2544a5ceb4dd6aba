/*
 * Wraps a view in a focusable popup, sized to its content, that reacts to touches outside it.
 */
using Android.Graphics.Drawables;
using Android.Widget;

namespace Pelvevex.Android
{
    public class PopupWindowControl : PopupWindow
    {
        public PopupWindowControl(global::Android.Views.View mainView)
            : base(mainView, global::Android.Views.ViewGroup.LayoutParams.WrapContent, global::Android.Views.ViewGroup.LayoutParams.WrapContent)
        {
            // An empty drawable still counts as a set background.
            SetBackgroundDrawable(new BitmapDrawable());
            OutsideTouchable = true;
            Focusable = true;
        }
    }
}

// Stands in for the Android platform: Android.Widget, Android.Text, Android.Text.Method and
// Android.Support.V4.Widget, as Mono.Android and the support libraries shape them.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.StandIn;
using Android.Text;
using Android.Text.Method;
using Android.Views;

namespace Android.Widget
{
    public enum Orientation
    {
        Horizontal = 0,
        Vertical = 1,
    }

    public enum LayoutRules
    {
        LeftOf = 0,
        RightOf = 1,
        Above = 2,
        Below = 3,
        AlignParentLeft = 9,
        AlignParentTop = 10,
        AlignParentRight = 11,
        AlignParentBottom = 12,
        CenterInParent = 13,
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }

        public Orientation Orientation { get; set; }

        /// <summary>
        /// The stand-in places no views, so gravity changes nothing.
        /// </summary>
        public void SetGravity(GravityFlags gravity)
        {
        }

        internal override ViewGroup.LayoutParams GenerateLayoutParams(int width, int height)
        {
            return new LayoutParams(width, height);
        }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            /// <summary>
            /// The stand-in places no views, so the weight changes nothing.
            /// </summary>
            public LayoutParams(int width, int height, float weight) : base(width, height)
            {
            }

            public GravityFlags Gravity { get; set; }
        }
    }

    public class TableLayout : LinearLayout
    {
        public TableLayout(Context context) : base(context)
        {
        }

        public new class LayoutParams : LinearLayout.LayoutParams
        {
            public LayoutParams(int width, int height, float initWeight) : base(width, height, initWeight)
            {
            }
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context)
        {
        }

        internal override ViewGroup.LayoutParams GenerateLayoutParams(int width, int height)
        {
            return new LayoutParams(width, height);
        }

        /// <summary>
        /// The stand-in places no views, so rules change nothing.
        /// </summary>
        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public LayoutParams(ViewGroup.LayoutParams source) : base(source)
            {
            }

            public void AddRule(LayoutRules verb)
            {
            }

            public void AddRule(LayoutRules verb, int subject)
            {
            }
        }
    }

    public class ScrollView : ViewGroup
    {
        public ScrollView(Context context) : base(context)
        {
        }
    }

    public class TextView : View
    {
        string text = "";

        public TextView(Context context) : base(context)
        {
        }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public string Text
        {
            get => text;
            set => SetText(value, false);
        }

        /// <summary>
        /// The error mark shown on the field.
        /// </summary>
        public string Error { get; set; }

        public GravityFlags Gravity { get; set; }

        public IMovementMethod MovementMethod { get; set; }

        public void SetText(int resid)
        {
            Text = Device.GetString(resid);
        }

        /// <summary>
        /// Sizes come from layout parameters in the stand-in; a text's own height changes nothing.
        /// </summary>
        public void SetHeight(int pixels)
        {
        }

        /// <summary>
        /// Text the user types clears the error mark first, as Android does.
        /// </summary>
        internal void SetText(string value, bool fromUser)
        {
            if(fromUser)
            {
                Error = null;
            }
            int before = text.Length;
            text = value ?? "";
            TextChanged?.Invoke(this, new TextChangedEventArgs(text, 0, before, text.Length));
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public class CompoundButton : Button
    {
        bool isChecked;

        public CompoundButton(Context context) : base(context)
        {
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public bool Checked
        {
            get => isChecked;
            set
            {
                if(value != isChecked)
                {
                    isChecked = value;
                    CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
                }
            }
        }

        internal override void PerformClick()
        {
            Checked = !Checked;
            base.PerformClick();
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked)
            {
                IsChecked = isChecked;
            }

            public bool IsChecked { get; }
        }
    }

    public class Switch : CompoundButton
    {
        public Switch(Context context) : base(context)
        {
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        /// <summary>
        /// The image set last.
        /// </summary>
        public Drawable Drawable { get; private set; }

        public void SetImageBitmap(Bitmap bm)
        {
            Drawable = new BitmapDrawable(bm);
        }

        /// <summary>
        /// Id 0 leaves the view without an image.
        /// </summary>
        public void SetImageResource(int resId)
        {
            Drawable = resId == 0 ? null : new BitmapDrawable(BitmapFactory.DecodeResource(Context.Resources, resId));
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context)
        {
        }
    }

    public class ProgressBar : View
    {
        int max = 100;
        int progress;

        public ProgressBar(Context context) : base(context)
        {
        }

        public int Max
        {
            get => max;
            set
            {
                max = value;
                SetProgress(progress, false);
            }
        }

        public int Progress
        {
            get => progress;
            set => SetProgress(value, false);
        }

        /// <summary>
        /// The progress is kept within 0..Max; only a change is reported.
        /// </summary>
        internal void SetProgress(int value, bool fromUser)
        {
            value = Math.Max(0, Math.Min(value, max));
            if(value != progress)
            {
                progress = value;
                OnProgressChanged(fromUser);
            }
        }

        internal virtual void OnProgressChanged(bool fromUser)
        {
        }
    }

    public class SeekBar : ProgressBar
    {
        public SeekBar(Context context) : base(context)
        {
        }

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        internal override void OnProgressChanged(bool fromUser)
        {
            ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(this, Progress, fromUser));
        }

        public class ProgressChangedEventArgs : EventArgs
        {
            public ProgressChangedEventArgs(SeekBar seekBar, int progress, bool fromUser)
            {
                SeekBar = seekBar;
                Progress = progress;
                FromUser = fromUser;
            }

            public SeekBar SeekBar { get; }
            public int Progress { get; }
            public bool FromUser { get; }
        }
    }

    public class PopupWindow : Java.Lang.Object
    {
        ShownWindow shown;

        public PopupWindow(View contentView, int width, int height)
        {
            ContentView = contentView;
            Width = width;
            Height = height;
        }

        public View ContentView { get; }
        public int Width { get; }
        public int Height { get; }
        public bool OutsideTouchable { get; set; }
        public bool Focusable { get; set; }
        public bool IsShowing => shown != null;

        /// <summary>
        /// The stand-in draws no window frames, so the background changes nothing.
        /// </summary>
        public void SetBackgroundDrawable(Drawable background)
        {
        }

        /// <summary>
        /// Shows the popup on top of everything else; a popup already showing stays as it is.
        /// </summary>
        public void ShowAsDropDown(View anchor, int xoff, int yoff)
        {
            if(IsShowing)
            {
                return;
            }
            // The anchor and offsets are ignored, where Android places the popup below the anchor
            // shifted by xoff and yoff; here the popup is only recorded as a window over the top
            // activity.
            shown = new ShownWindow { Owner = this, Activity = Device.TopActivity, Root = ContentView, Width = Width, Height = Height };
            Device.Windows.Add(shown);
            ContentView.InvalidateTree();
        }

        public void Dismiss()
        {
            Device.Windows.Remove(shown);
            shown = null;
        }
    }

    public class Toast : Java.Lang.Object
    {
        readonly string text;

        Toast(string text)
        {
            this.text = text;
        }

        public static Toast MakeText(Context context, int resId, ToastLength duration)
        {
            // The context and duration are ignored here, where Android shows Long toasts for
            // longer than Short ones.
            return new Toast(Device.GetString(resId));
        }

        /// <summary>
        /// Records the text and prints it.
        /// </summary>
        public void Show()
        {
            Device.ShowToast(text);
        }
    }
}

namespace Android.Text
{
    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(IEnumerable<char> text, int start, int beforeCount, int afterCount)
        {
            Text = text;
            Start = start;
            BeforeCount = beforeCount;
            AfterCount = afterCount;
        }

        public IEnumerable<char> Text { get; }
        public int Start { get; }
        public int BeforeCount { get; }
        public int AfterCount { get; }
    }
}

namespace Android.Text.Method
{
    public interface IMovementMethod
    {
    }

    /// <summary>
    /// Makes links in a text view follow taps.
    /// </summary>
    public class LinkMovementMethod : Java.Lang.Object, IMovementMethod
    {
        public static IMovementMethod Instance { get; } = new LinkMovementMethod();
    }
}

namespace Android.Support.V4.Widget
{
    public static class TextViewCompat
    {
        /// <summary>
        /// The stand-in renders no text, so its appearance changes nothing.
        /// </summary>
        public static void SetTextAppearance(Android.Widget.TextView textView, int resId)
        {
        }
    }
}

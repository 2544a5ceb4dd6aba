// Stands in for the Android platform: Android.Views (View, ViewGroup, LayoutInflater,
// MotionEvent and their enums), as Mono.Android shapes them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.StandIn;
using Android.Widget;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8,
    }

    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0,
        CenterHorizontal = 1,
        Left = 3,
        Right = 5,
        CenterVertical = 16,
        Center = 17,
        Top = 48,
        Bottom = 80,
    }

    public enum WindowFeatures
    {
        NoTitle = 1,
    }

    public class Window : Java.Lang.Object
    {
        public bool RequestFeature(WindowFeatures featureId)
        {
            // Always answers true, even after content is shown, unlike Android, which throws when
            // a feature is requested after content has been added.
            return true;
        }
    }

    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }
        public virtual int Id { get; set; }
        public ViewStates Visibility { get; set; }
        public Drawable Background { get; set; }
        public Java.Lang.Object Tag { get; set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public virtual bool Enabled { get; set; } = true;
        public int Width { get; private set; }
        public int Height { get; private set; }

        public event EventHandler Click;
        public event EventHandler<TouchEventArgs> Touch;

        internal ViewGroup Parent { get; set; }

        /// <summary>
        /// The layout a root view was inflated from, for the screen listing.
        /// </summary>
        internal string LayoutName { get; set; }

        internal bool HasClick => Click != null;

        /// <summary>
        /// Visible, and so are all its ancestors.
        /// </summary>
        internal bool IsShown => Visibility == ViewStates.Visible && (Parent == null || Parent.IsShown);

        public void SetBackgroundColor(Color color)
        {
            Background = new ColorDrawable(color);
        }

        public void SetBackgroundResource(int resid)
        {
            Background = new BitmapDrawable(BitmapFactory.DecodeResource(Context.Resources, resid));
        }

        /// <summary>
        /// Padding takes no room in the stand-in's layout.
        /// </summary>
        public void SetPadding(int left, int top, int right, int bottom)
        {
        }

        /// <summary>
        /// Does nothing in the base view, where Android schedules a redraw; here only SKCanvasView
        /// overrides it, to mark that its next frame must be drawn.
        /// </summary>
        public virtual void Invalidate()
        {
        }

        /// <summary>
        /// Redraws the view and all views below it, as when its window is shown.
        /// </summary>
        internal virtual void InvalidateTree()
        {
            Invalidate();
        }

        public T FindViewById<T>(int id) where T : View
        {
            return (T)FindView(id);
        }

        internal virtual View FindView(int id)
        {
            return Id == id ? this : null;
        }

        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
        }

        /// <summary>
        /// Gives the view its laid-out size; answers whether it changed.
        /// </summary>
        internal bool SetSize(int width, int height)
        {
            if(width == Width && height == Height)
            {
                return false;
            }
            int oldWidth = Width;
            int oldHeight = Height;
            Width = width;
            Height = height;
            OnSizeChanged(width, height, oldWidth, oldHeight);
            Invalidate();
            return true;
        }

        internal virtual void PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }

        internal void DispatchTouch(MotionEvent e)
        {
            Touch?.Invoke(this, new TouchEventArgs(true, e));
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e)
            {
                Handled = handled;
                Event = e;
            }

            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }
    }

    public class ViewGroup : View
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount => children.Count;

        internal IReadOnlyList<View> Children => children;

        public View GetChildAt(int index)
        {
            return index >= 0 && index < children.Count ? children[index] : null;
        }

        public int IndexOfChild(View child)
        {
            return children.IndexOf(child);
        }

        public void AddView(View child)
        {
            if(child.Parent != null)
            {
                // Throws InvalidOperationException, where Android throws IllegalStateException
                // with this message.
                throw new InvalidOperationException("The specified child already has a parent.");
            }
            child.Parent = this;
            children.Add(child);
        }

        public void AddView(View child, int width, int height)
        {
            child.LayoutParameters = GenerateLayoutParams(width, height);
            AddView(child);
        }

        public void RemoveView(View view)
        {
            if(children.Remove(view))
            {
                view.Parent = null;
            }
        }

        internal virtual LayoutParams GenerateLayoutParams(int width, int height)
        {
            return new LayoutParams(width, height);
        }

        internal override void InvalidateTree()
        {
            base.InvalidateTree();
            foreach(View child in children)
            {
                child.InvalidateTree();
            }
        }

        internal override View FindView(int id)
        {
            return base.FindView(id) ?? children.Select(child => child.FindView(id)).FirstOrDefault(found => found != null);
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public LayoutParams(LayoutParams source) : this(source.Width, source.Height)
            {
            }

            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height)
            {
            }

            public MarginLayoutParams(LayoutParams source) : base(source)
            {
            }

            /// <summary>
            /// The stand-in places no views, so margins change nothing.
            /// </summary>
            public void SetMargins(int left, int top, int right, int bottom)
            {
            }
        }
    }

    /// <summary>
    /// Builds views from the app's layout XML (Resources/layout).
    /// </summary>
    public class LayoutInflater : Java.Lang.Object
    {
        readonly Context context;

        internal LayoutInflater(Context context)
        {
            this.context = context;
        }

        public View Inflate(int resource, ViewGroup root)
        {
            return Inflate(resource, root, root != null);
        }

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            XElement element = XDocument.Load(Device.ResourceFile("layout", resource)).Root;
            View view = Create(element, root);
            view.LayoutName = Device.GetName(resource);
            if(attachToRoot)
            {
                root.AddView(view);
                return root;
            }
            return view;
        }

        View Create(XElement element, ViewGroup parent)
        {
            string name = element.Name.LocalName;
            // Only view classes defined in this assembly are found, and merge or include tags are
            // not handled, unlike Android's inflater.
            Type type = typeof(View).Assembly.GetType(name.Contains('.') ? name : "Android.Widget." + name)
                ?? typeof(View).Assembly.GetType("Android.Views." + name)
                ?? throw new InvalidOperationException("Binary XML: error inflating class " + name);
            View view = (View)Activator.CreateInstance(type, context);
            // As on Android, a root inflated without a parent gets no layout parameters.
            if(parent != null)
            {
                view.LayoutParameters = parent.GenerateLayoutParams(Dimension(element, "layout_width"), Dimension(element, "layout_height"));
            }
            // Android attributes outside these cases are ignored here, where Android would apply
            // them to the view.
            foreach(XAttribute attribute in element.Attributes().Where(a => a.Name.Namespace == Device.AndroidNs))
            {
                string value = attribute.Value;
                switch(attribute.Name.LocalName)
                {
                    case "id":
                        view.Id = Device.GetId("id", value.Substring(value.IndexOf('/') + 1));
                        break;
                    case "text":
                        ((TextView)view).Text = Device.ResolveText(value);
                        break;
                    case "visibility":
                        view.Visibility = Enum.Parse<ViewStates>(value, true);
                        break;
                    case "src":
                        ((ImageView)view).SetImageResource(Device.GetId("drawable", value.Substring(value.IndexOf('/') + 1)));
                        break;
                    case "background":
                        if(value.StartsWith("#"))
                        {
                            view.SetBackgroundColor(Color.Parse(value));
                        }
                        else
                        {
                            view.SetBackgroundResource(Device.GetId("drawable", value.Substring(value.IndexOf('/') + 1)));
                        }
                        break;
                    case "max":
                        ((ProgressBar)view).Max = int.Parse(value);
                        break;
                    case "checked":
                        ((CompoundButton)view).Checked = bool.Parse(value);
                        break;
                    case "orientation":
                        ((LinearLayout)view).Orientation = Enum.Parse<Orientation>(value, true);
                        break;
                    case "onClick":
                        view.Click += (sender, args) => CallExport(value, (View)sender);
                        break;
                }
            }
            foreach(XElement child in element.Elements())
            {
                ViewGroup group = (ViewGroup)view;
                group.AddView(Create(child, group));
            }
            return view;
        }

        /// <summary>
        /// match_parent is -1 and wrap_content -2; "Ndp" is N times the density.
        /// </summary>
        static int Dimension(XElement element, string attribute)
        {
            string value = (string)element.Attribute(Device.AndroidNs + attribute) ?? "wrap_content";
            switch(value)
            {
                case "match_parent":
                case "fill_parent":
                    return ViewGroup.LayoutParams.MatchParent;
                case "wrap_content":
                    return ViewGroup.LayoutParams.WrapContent;
            }
            // Only dp is scaled by density, so with density 2 "12dp" gives 24, while "12px" or
            // "12" stays 12; Android also accepts sp, dip, pt, in and mm, which this parse rejects
            // with an exception.
            float number = float.Parse(value.TrimEnd('d', 'p', 'x'), CultureInfo.InvariantCulture);
            return (int)Math.Round(value.EndsWith("dp") ? number * Device.Metrics.Density : number);
        }

        /// <summary>
        /// android:onClick calls the activity's method marked [Export] with that name.
        /// </summary>
        void CallExport(string name, View view)
        {
            MethodInfo method = context.GetType().GetMethods()
                .FirstOrDefault(m => m.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name == name)
                ?? throw new InvalidOperationException("Could not find method " + name + "(View) in " + context.GetType().Name);
            try
            {
                method.Invoke(context, new object[] { view });
            }
            catch(TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3,
        Outside = 4,
        PointerDown = 5,
        PointerUp = 6,
        Pointer1Down = 5,
        Pointer1Up = 6,
        Pointer2Down = 261,
        Pointer2Up = 262,
        Pointer3Down = 517,
        Pointer3Up = 518,
        Mask = 255,
        PointerIndexMask = 65280,
        PointerIndexShift = 8,
    }

    public enum MotionEventToolType
    {
        Unknown = 0,
        Finger = 1,
        Stylus = 2,
        Mouse = 3,
        Eraser = 4,
    }

    [Flags]
    public enum MotionEventButtonState
    {
        Primary = 1,
        Secondary = 2,
        Tertiary = 4,
    }

    /// <summary>
    /// A touch event with every pointer that is down, as Android reports fingers.
    /// </summary>
    public sealed class MotionEvent : Java.Lang.Object
    {
        readonly IReadOnlyList<(int id, float x, float y)> pointers;

        internal MotionEvent(MotionEventActions action, IReadOnlyList<(int id, float x, float y)> pointers)
        {
            Action = action;
            this.pointers = pointers;
        }

        public MotionEventActions Action { get; }
        public MotionEventActions ActionMasked => Action & MotionEventActions.Mask;
        public int ActionIndex => ((int)Action & (int)MotionEventActions.PointerIndexMask) >> (int)MotionEventActions.PointerIndexShift;
        public int PointerCount => pointers.Count;
        /// <summary>
        /// Always reports no buttons, and GetToolType always reports Finger, where Android reports
        /// the actual buttons and the tool, such as a mouse or stylus.
        /// </summary>
        public MotionEventButtonState ButtonState => 0;

        public int GetPointerId(int pointerIndex) => pointers[pointerIndex].id;

        public int FindPointerIndex(int pointerId)
        {
            for(int i = 0; i < pointers.Count; i++)
            {
                if(pointers[i].id == pointerId)
                {
                    return i;
                }
            }
            return -1;
        }

        public float GetX(int pointerIndex) => pointers[pointerIndex].x;
        public float GetY(int pointerIndex) => pointers[pointerIndex].y;
        public MotionEventToolType GetToolType(int pointerIndex) => MotionEventToolType.Finger;

        /// <summary>
        /// A finger pressed firmly.
        /// </summary>
        public float GetPressure(int pointerIndex) => 1;
    }
}

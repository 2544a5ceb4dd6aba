// Stands in for the Android platform: the device's user. The example and the tests launch the
// app's main activity with it and act as a user does; after every action it runs the looper until
// the app is idle, lays the windows out and draws the canvases that changed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using SkiaSharp;
using SkiaSharp.Views.Android;

namespace Android.StandIn
{
    public sealed class Driver
    {
        static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(60);

        readonly List<(int id, float x, float y)> pointers = new List<(int id, float x, float y)>();
        View touchTarget;
        bool acting;

        Driver()
        {
        }

        /// <summary>
        /// Starts the app's [Activity(MainLauncher = true)] class as Android does: constructor,
        /// OnCreate, OnResume. Storage lies under the data folder.
        /// </summary>
        public static Driver Launch(Assembly app, string dataFolder, int width = 1280, int height = 800, float density = 1)
        {
            Device.Reset(app, dataFolder, width, height, density);
            Driver driver = new Driver();
            driver.Act(() =>
            {
                Type main = app.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                Activity activity = (Activity)Activator.CreateInstance(main);
                Device.Activities.Add(activity);
                activity.PerformCreate();
                activity.PerformResume();
            });
            return driver;
        }

        /// <summary>
        /// The activity on top, or null once the app is closed.
        /// </summary>
        public Activity Activity => Device.TopActivity;

        public IReadOnlyList<string> Toasts => Device.Toasts;

        /// <summary>
        /// What is on screen, bottom first: the activity, then its popups and dialogs.
        /// </summary>
        public IReadOnlyList<string> Windows
        {
            get
            {
                List<string> names = ScreenRoots().Reverse().Select(window => WindowName(window.owner, window.root)).ToList();
                if(Device.Chooser != null)
                {
                    names.Add("chooser: pick a file");
                }
                return names;
            }
        }

        /// <summary>
        /// A view on screen by its id name or its text, then an optional path of child indices
        /// ("gallery_items/0/2"). The topmost window is searched first.
        /// </summary>
        public View Find(string path)
        {
            string[] parts = path.Split('/');
            View view = ScreenRoots().Select(window => FindIn(window.root, parts[0])).FirstOrDefault(found => found != null)
                ?? throw new ArgumentException("Nothing on screen is named " + parts[0]);
            foreach(string part in parts.Skip(1))
            {
                view = (view as ViewGroup)?.GetChildAt(int.Parse(part)) ?? throw new ArgumentException("No child " + part + " in " + path);
            }
            return view;
        }

        public T Find<T>(string path) where T : View
        {
            return (T)Find(path);
        }

        /// <summary>
        /// Taps a view. A tap on a view without a click handler goes to the nearest ancestor that
        /// has one; a tap outside a popup closes it first.
        /// </summary>
        public void Tap(string path)
        {
            Act(() =>
            {
                View view = Reach(path);
                while(view != null && !view.HasClick && !(view is CompoundButton))
                {
                    view = view.Parent;
                }
                view?.PerformClick();
            });
        }

        /// <summary>
        /// Touches the topmost canvas (a showing popup's, else the activity's) as a finger does.
        /// </summary>
        public void Down(int pointerId, float x, float y)
        {
            Act(() => Press(pointerId, x, y));
        }

        public void Move(int pointerId, float x, float y)
        {
            Act(() => Slide(pointerId, x, y));
        }

        public void Up(int pointerId, float x, float y)
        {
            Act(() => Release(pointerId, x, y));
        }

        /// <summary>
        /// One finger down and up again at once on the topmost canvas.
        /// </summary>
        public void Tap(float x, float y)
        {
            Act(() =>
            {
                Press(0, x, y);
                Release(0, x, y);
            });
        }

        /// <summary>
        /// One finger drawn in a straight line over the topmost canvas, in ten moves.
        /// </summary>
        public void Drag(float x1, float y1, float x2, float y2)
        {
            const int Steps = 10;
            Act(() =>
            {
                Press(0, x1, y1);
                for(int step = 1; step <= Steps; step++)
                {
                    Slide(0, x1 + (x2 - x1) * step / Steps, y1 + (y2 - y1) * step / Steps);
                }
                Release(0, x2, y2);
            });
        }

        public void Seek(string path, int progress)
        {
            Act(() => ((SeekBar)Reach(path)).SetProgress(progress, true));
        }

        public void Switch(string path, bool on)
        {
            Act(() => ((CompoundButton)Reach(path)).Checked = on);
        }

        public void Type(string path, string text)
        {
            Act(() => ((TextView)Reach(path)).SetText(text, true));
        }

        /// <summary>
        /// Presses the positive (OK) or negative (Cancel) button of the dialog on top.
        /// </summary>
        public void PressDialogButton(bool positive)
        {
            Act(() =>
            {
                ShownWindow dialog = Device.Windows.LastOrDefault(w => w.Owner is AlertDialog && w.Activity == Device.TopActivity)
                    ?? throw new InvalidOperationException("No dialog is shown");
                ((AlertDialog)dialog.Owner).Press(positive);
            });
        }

        /// <summary>
        /// The back key: answers the chooser with Canceled, else closes the popup or dialog on
        /// top, else finishes the activity on top.
        /// </summary>
        public void Back()
        {
            Act(() =>
            {
                if(Device.Chooser is (Activity activity, int requestCode))
                {
                    Device.Chooser = null;
                    activity.ReturnResult(requestCode, Result.Canceled, null);
                    return;
                }
                switch(Device.Windows.LastOrDefault(w => w.Activity == Device.TopActivity)?.Owner)
                {
                    case PopupWindow popup:
                        popup.Dismiss();
                        break;
                    case AlertDialog dialog:
                        dialog.Dismiss();
                        break;
                    default:
                        Device.TopActivity?.OnBackPressed();
                        break;
                }
            });
        }

        /// <summary>
        /// Picks a file in the chooser the app opened: the app gets Ok with the file's Uri.
        /// </summary>
        public void Pick(string file)
        {
            Act(() =>
            {
                (Activity activity, int requestCode) = Device.Chooser ?? throw new InvalidOperationException("No chooser is open");
                Device.Chooser = null;
                activity.ReturnResult(requestCode, Result.Ok, new Intent { Data = Android.Net.Uri.FromFile(new Java.IO.File(file)) });
            });
        }

        public void Pause()
        {
            Act(() => Device.TopActivity.PerformPause());
        }

        public void Resume()
        {
            Act(() => Device.TopActivity.PerformResume());
        }

        /// <summary>
        /// Lets the given time pass on the looper, as a finger held still does.
        /// </summary>
        public void Wait(int milliseconds)
        {
            Act(() => Device.Looper.RunFor(milliseconds));
        }

        public void RunUntilIdle()
        {
            Act(() => { });
        }

        /// <summary>
        /// Several actions done one after the other before the app catches up, as a user who taps
        /// faster than the app works.
        /// </summary>
        public void Quickly(Action actions)
        {
            Act(() =>
            {
                acting = true;
                try
                {
                    actions();
                }
                finally
                {
                    acting = false;
                }
            });
        }

        /// <summary>
        /// Saves the last frame of the topmost canvas as PNG.
        /// </summary>
        public void SaveFrame(string pngFile)
        {
            using(SKData data = TopCanvas().LastFrame.Encode(SKEncodedImageFormat.Png, 100))
            using(FileStream stream = File.Create(pngFile))
            {
                data.SaveTo(stream);
            }
        }

        /// <summary>
        /// The windows on screen with their views: id (or text, or path below an id), kind,
        /// whether hidden or disabled, text, checked, progress, error and colour filters.
        /// </summary>
        public string DescribeScreen()
        {
            StringBuilder text = new StringBuilder();
            foreach((object owner, View root) in ScreenRoots().Reverse())
            {
                text.AppendLine(WindowName(owner, root));
                DescribeTree(root, null, text);
            }
            if(Device.Chooser != null)
            {
                text.AppendLine("chooser: pick a file");
            }
            return text.ToString();
        }

        void Act(Action action)
        {
            if(acting)
            {
                action();
                return;
            }
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(Device.Looper);
            try
            {
                action();
                do
                {
                    Device.Looper.RunUntilIdle(IdleTimeout);
                }
                while(Layout());
                foreach((object owner, View root) in ScreenRoots())
                {
                    foreach(SKCanvasView canvas in Walk(root).OfType<SKCanvasView>())
                    {
                        canvas.Draw();
                    }
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>
        /// The view the user means, shown and enabled; popups over its window close, as a touch
        /// outside them closes them.
        /// </summary>
        View Reach(string path)
        {
            View view = Find(path);
            if(!view.IsShown || !view.Enabled)
            {
                throw new InvalidOperationException(path + " is " + (view.IsShown ? "disabled" : "not shown"));
            }
            View root = view;
            while(root.Parent != null)
            {
                root = root.Parent;
            }
            foreach(ShownWindow above in Device.Windows.Where(w => w.Activity == Device.TopActivity).Reverse().TakeWhile(w => w.Root != root).ToList())
            {
                if(above.Owner is PopupWindow popup)
                {
                    popup.Dismiss();
                }
                else
                {
                    throw new InvalidOperationException("A dialog covers " + path);
                }
            }
            return view;
        }

        void Press(int pointerId, float x, float y)
        {
            if(pointers.Count == 0)
            {
                touchTarget = TopCanvas();
            }
            pointers.Add((pointerId, x, y));
            int index = pointers.Count - 1;
            Send(index == 0 ? MotionEventActions.Down : (MotionEventActions)((index << 8) | (int)MotionEventActions.PointerDown));
        }

        void Slide(int pointerId, float x, float y)
        {
            pointers[IndexOf(pointerId)] = (pointerId, x, y);
            Send(MotionEventActions.Move);
        }

        void Release(int pointerId, float x, float y)
        {
            int index = IndexOf(pointerId);
            pointers[index] = (pointerId, x, y);
            Send(pointers.Count == 1 ? MotionEventActions.Up : (MotionEventActions)((index << 8) | (int)MotionEventActions.PointerUp));
            pointers.RemoveAt(index);
        }

        int IndexOf(int pointerId)
        {
            int index = pointers.FindIndex(p => p.id == pointerId);
            return index >= 0 ? index : throw new InvalidOperationException("Pointer " + pointerId + " is not down");
        }

        void Send(MotionEventActions action)
        {
            touchTarget.DispatchTouch(new MotionEvent(action, pointers.ToList()));
        }

        static SKCanvasView TopCanvas()
        {
            return ScreenRoots().Select(window => Walk(window.root).OfType<SKCanvasView>().FirstOrDefault(canvas => canvas.IsShown))
                .FirstOrDefault(canvas => canvas != null) ?? throw new InvalidOperationException("No canvas is on screen");
        }

        /// <summary>
        /// The top activity's windows, topmost first, the activity itself last.
        /// </summary>
        static IEnumerable<(object owner, View root)> ScreenRoots()
        {
            Activity activity = Device.TopActivity;
            if(activity == null)
            {
                yield break;
            }
            foreach(ShownWindow window in Device.Windows.Where(w => w.Activity == activity).Reverse().ToList())
            {
                yield return (window.Owner, window.Root);
            }
            yield return (activity, activity.Decor);
        }

        static IEnumerable<View> Walk(View view)
        {
            yield return view;
            if(view is ViewGroup group)
            {
                foreach(View descendant in group.Children.ToList().SelectMany(Walk))
                {
                    yield return descendant;
                }
            }
        }

        static View FindIn(View root, string name)
        {
            int id = Device.GetId("id", name);
            return (id != 0 ? root.FindView(id) : null) ?? Walk(root).FirstOrDefault(view => view is TextView textView && textView.Text == name);
        }

        /// <summary>
        /// Sizes every window: the activity takes the display, a popup its own size or its
        /// content's; a child takes its parent's size unless its layout parameters give pixels.
        /// Answers whether any size changed.
        /// </summary>
        static bool Layout()
        {
            Activity activity = Device.TopActivity;
            if(activity == null)
            {
                return false;
            }
            bool changed = LayoutTree(activity.Decor, Device.Metrics.WidthPixels, Device.Metrics.HeightPixels);
            foreach(ShownWindow window in Device.Windows.Where(w => w.Activity == activity).ToList())
            {
                (int width, int height) = ContentSize(window.Root);
                changed |= LayoutTree(window.Root, window.Width >= 0 ? window.Width : width, window.Height >= 0 ? window.Height : height);
            }
            return changed;
        }

        static bool LayoutTree(View view, int width, int height)
        {
            bool changed = view.SetSize(width, height);
            foreach(View child in (view as ViewGroup)?.Children.ToList() ?? new List<View>())
            {
                ViewGroup.LayoutParams parameters = child.LayoutParameters;
                changed |= LayoutTree(child, parameters?.Width >= 0 ? parameters.Width : width, parameters?.Height >= 0 ? parameters.Height : height);
            }
            return changed;
        }

        /// <summary>
        /// The size of a wrap_content root: the largest that its views give in pixels.
        /// </summary>
        static (int width, int height) ContentSize(View view)
        {
            ViewGroup.LayoutParams parameters = view.LayoutParameters;
            int width = parameters?.Width >= 0 ? parameters.Width : 0;
            int height = parameters?.Height >= 0 ? parameters.Height : 0;
            foreach(View child in (view as ViewGroup)?.Children ?? new List<View>())
            {
                (int childWidth, int childHeight) = ContentSize(child);
                width = parameters?.Width >= 0 ? width : Math.Max(width, childWidth);
                height = parameters?.Height >= 0 ? height : Math.Max(height, childHeight);
            }
            return (width, height);
        }

        static string WindowName(object owner, View root)
        {
            switch(owner)
            {
                case AlertDialog dialog:
                    return "dialog " + dialog.Title;
                case PopupWindow popup:
                    return "popup " + (root.LayoutName ?? owner.GetType().Name);
                default:
                    return "activity " + owner.GetType().Name;
            }
        }

        static void DescribeTree(View view, string path, StringBuilder text)
        {
            string name = view.Id != 0 ? Device.GetName(view.Id) : path;
            if(name != null && (view.Id != 0 || view.HasClick || view is TextView || view is ImageView || view is ProgressBar))
            {
                text.AppendLine("  " + name + " " + Details(view));
            }
            else if(!string.IsNullOrEmpty((view as TextView)?.Text))
            {
                text.AppendLine("  " + Details(view));
            }
            for(int i = 0; i < ((view as ViewGroup)?.ChildCount ?? 0); i++)
            {
                DescribeTree(((ViewGroup)view).GetChildAt(i), name == null ? null : name + "/" + i, text);
            }
        }

        static string Details(View view)
        {
            List<string> details = new List<string> { view.GetType().Name };
            if(!view.IsShown)
            {
                details.Add("hidden");
            }
            if(!view.Enabled)
            {
                details.Add("disabled");
            }
            if(view is TextView textView)
            {
                if(textView.Text.Length > 0)
                {
                    details.Add("text=\"" + textView.Text + "\"");
                }
                if(textView.Error != null)
                {
                    details.Add("error=\"" + textView.Error + "\"");
                }
            }
            if(view is CompoundButton button)
            {
                details.Add("checked=" + (button.Checked ? "on" : "off"));
            }
            if(view is ProgressBar bar)
            {
                details.Add("progress=" + bar.Progress + "/" + bar.Max);
            }
            if(view is ImageView image && image.Drawable != null)
            {
                if(image.Drawable is BitmapDrawable bitmap && bitmap.Bitmap != null)
                {
                    details.Add("image=" + (bitmap.Bitmap.ResourceName ?? bitmap.Bitmap.Width + "x" + bitmap.Bitmap.Height));
                }
                if(image.Drawable.ColorFilter != null)
                {
                    details.Add("filter=" + image.Drawable.ColorFilter);
                }
            }
            if(view.Background is ColorDrawable color)
            {
                details.Add("background=" + color.Color);
            }
            else if(view.Background?.ColorFilter != null)
            {
                details.Add("background-filter=" + view.Background.ColorFilter);
            }
            return string.Join(" ", details);
        }
    }
}

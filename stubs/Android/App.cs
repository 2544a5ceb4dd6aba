// Stands in for the Android platform: Android.App and Android.Support.V7.App, as Mono.Android
// and the AppCompat library shape them. Activities run their lifecycle on the stand-in's
// looper; results go back to the caller's OnActivityResult.
using System;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.StandIn;
using Android.Views;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : Context
    {
        readonly ViewGroup decor;
        Activity caller;
        int requestCode;
        Result resultCode = Result.Canceled;
        Intent resultData;
        bool resumed;

        public Activity()
        {
            decor = new ViewGroup(this);
        }

        public Window Window { get; } = new Window();

        public LayoutInflater LayoutInflater => new LayoutInflater(this);

        public ScreenOrientation RequestedOrientation { get; set; }

        /// <summary>
        /// The root of the activity's window, the size of the display.
        /// </summary>
        internal ViewGroup Decor => decor;

        /// <summary>
        /// The base body is empty here; on Android, an override that skips base.OnCreate gets a
        /// SuperNotCalledException, which this stub never throws.
        /// </summary>
        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        public void SetContentView(int layoutResID)
        {
            LayoutInflater.Inflate(layoutResID, decor);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return decor.FindViewById<T>(id);
        }

        public void StartActivityForResult(Type activityType, int requestCode)
        {
            // The new activity is created and resumed before this call returns, unlike Android,
            // which starts it later from the main thread's message queue.
            Activity next = (Activity)Activator.CreateInstance(activityType);
            next.caller = this;
            next.requestCode = requestCode;
            PerformPause();
            Device.Activities.Add(next);
            next.PerformCreate();
            next.PerformResume();
        }

        /// <summary>
        /// Only the file chooser is known: it waits for the user to pick a file or go back.
        /// </summary>
        public void StartActivityForResult(Intent intent, int requestCode)
        {
            if(intent.Action != Intent.ActionChooser && intent.Action != Intent.ActionGetContent)
            {
                throw new InvalidOperationException("No activity found to handle " + intent.Action);
            }
            PerformPause();
            Device.Chooser = (this, requestCode);
        }

        public void SetResult(Result resultCode)
        {
            SetResult(resultCode, null);
        }

        public void SetResult(Result resultCode, Intent data)
        {
            this.resultCode = resultCode;
            resultData = data;
        }

        /// <summary>
        /// Closes the activity; its result reaches the caller's OnActivityResult, then the caller
        /// resumes.
        /// </summary>
        public void Finish()
        {
            // Pauses at once and never stops or destroys the activity, unlike Android, where
            // Finish only schedules pause, stop and destroy.
            PerformPause();
            Device.Activities.Remove(this);
            Device.Windows.RemoveAll(w => w.Activity == this);
            if(caller != null)
            {
                Device.Looper.Post(state => caller.ReturnResult(requestCode, resultCode, resultData), null);
            }
        }

        /// <summary>
        /// The stand-in's user grants every permission asked for.
        /// </summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            // No OnRequestPermissionsResult follows and the request code goes unused, unlike
            // Android, which reports the user's answer there.
            foreach(string permission in permissions.Where(Device.GrantedPermissions.Add))
            {
                Device.Output.WriteLine("permission granted: " + permission);
            }
        }

        internal void PerformCreate()
        {
            OnCreate(null);
        }

        internal void PerformResume()
        {
            if(!resumed)
            {
                resumed = true;
                OnResume();
            }
        }

        internal void PerformPause()
        {
            if(resumed)
            {
                resumed = false;
                OnPause();
            }
        }

        internal void ReturnResult(int requestCode, Result resultCode, Intent data)
        {
            OnActivityResult(requestCode, resultCode, data);
            PerformResume();
        }
    }
}

namespace Android.Support.V7.App
{
    public class AppCompatActivity : Android.App.Activity
    {
    }

    public class AlertDialog : Java.Lang.Object
    {
        ShownWindow shown;

        AlertDialog()
        {
        }

        internal string Title { get; private set; }
        internal EventHandler<DialogClickEventArgs> PositiveHandler { get; private set; }
        internal EventHandler<DialogClickEventArgs> NegativeHandler { get; private set; }

        public void Dismiss()
        {
            Device.Windows.Remove(shown);
            shown = null;
        }

        /// <summary>
        /// A button calls its handler, then closes the dialog.
        /// </summary>
        internal void Press(bool positive)
        {
            (positive ? PositiveHandler : NegativeHandler)?.Invoke(this, new DialogClickEventArgs(positive ? -1 : -2));
            Dismiss();
        }

        public class Builder : Java.Lang.Object
        {
            readonly Context context;
            readonly AlertDialog dialog = new AlertDialog();
            View view;
            string positiveText;
            string negativeText;

            public Builder(Context context, int themeResId)
            {
                // The theme id is ignored here, unlike Android, which styles the dialog with it.
                this.context = context;
            }

            public Builder SetTitle(int titleId)
            {
                dialog.Title = Device.GetString(titleId);
                return this;
            }

            public Builder SetView(View view)
            {
                this.view = view;
                return this;
            }

            public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler)
            {
                positiveText = Device.GetString(textId);
                dialog.PositiveHandler = handler;
                return this;
            }

            public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler)
            {
                negativeText = Device.GetString(textId);
                dialog.NegativeHandler = handler;
                return this;
            }

            /// <summary>
            /// Shows the title, the view and the buttons, which the user can also tap by text.
            /// </summary>
            public AlertDialog Show()
            {
                Android.Widget.LinearLayout root = new Android.Widget.LinearLayout(context) { Orientation = Android.Widget.Orientation.Vertical };
                root.AddView(new Android.Widget.TextView(context) { Text = dialog.Title ?? "" });
                if(view != null)
                {
                    root.AddView(view);
                }
                foreach((string text, bool positive) in new[] { (positiveText, true), (negativeText, false) }.Where(b => b.Item1 != null))
                {
                    Android.Widget.Button button = new Android.Widget.Button(context) { Text = text };
                    button.Click += (sender, args) => dialog.Press(positive);
                    root.AddView(button);
                }
                dialog.shown = new ShownWindow { Owner = dialog, Activity = Device.TopActivity, Root = root };
                Device.Windows.Add(dialog.shown);
                return dialog;
            }
        }
    }
}

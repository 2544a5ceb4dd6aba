// Stands in for the Android platform: Android.Content (with .PM and .Res) and Android.Net, as
// Mono.Android shapes them, doing the platform's work from the app's own files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content.PM;
using Android.Content.Res;
using Android.StandIn;
using Android.Util;
using Android.Views;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string LayoutInflaterService = "layout_inflater";

        public virtual Resources Resources { get; } = new Resources();

        public virtual string PackageName => (string)Device.Manifest.Attribute("package");

        public virtual PackageManager PackageManager { get; } = new PackageManager();

        public virtual Context ApplicationContext => Android.App.Application.Context;

        public virtual ContentResolver ContentResolver { get; } = new ContentResolver();

        /// <summary>
        /// The app's internal files folder, under the driver's data folder.
        /// </summary>
        public virtual Java.IO.File FilesDir
        {
            get
            {
                string folder = Path.Combine(Device.DataFolder, "files");
                Directory.CreateDirectory(folder);
                return new Java.IO.File(folder);
            }
        }

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            // Any other name gives null here, unlike Android, which returns the matching system
            // service.
            return name == LayoutInflaterService ? new LayoutInflater(this) : null;
        }

        public virtual Permission CheckSelfPermission(string permission)
        {
            return Device.GrantedPermissions.Contains(permission) ? Permission.Granted : Permission.Denied;
        }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionChooser = "android.intent.action.CHOOSER";

        readonly Dictionary<string, int> extras = new Dictionary<string, int>();

        public string Action { get; private set; }
        public Android.Net.Uri Data { get; set; }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        /// <summary>
        /// The stand-in's chooser lets the user pick any file, so the type changes nothing.
        /// </summary>
        public Intent SetType(string type)
        {
            return this;
        }

        public static Intent CreateChooser(Intent target, string title)
        {
            // The target and title are dropped here; Android keeps the target in the chooser's
            // EXTRA_INTENT extra and shows the title.
            return new Intent { Action = ActionChooser };
        }

        public Intent PutExtra(string name, int value)
        {
            extras[name] = value;
            return this;
        }

        public int GetIntExtra(string name, int defaultValue)
        {
            return extras.TryGetValue(name, out int value) ? value : defaultValue;
        }
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }

    public class ContentResolver : Java.Lang.Object
    {
        public Stream OpenInputStream(Android.Net.Uri uri)
        {
            // Any URI is read as a local file path here, unlike Android, which resolves content
            // URIs through their providers.
            return File.OpenRead(uri.Path);
        }
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
        SensorLandscape = 6,
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    [Flags]
    public enum PackageInfoFlags
    {
        None = 0,
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; internal set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>
        /// Reads the package from the app's AndroidManifest.xml.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            XElement manifest = Device.Manifest;
            if(packageName != (string)manifest.Attribute("package"))
            {
                // Android throws PackageManager.NameNotFoundException here, not ArgumentException.
                throw new ArgumentException("Package not installed: " + packageName);
            }
            return new PackageInfo { VersionName = (string)manifest.Attribute(Device.AndroidNs + "versionName") };
        }
    }
}

namespace Android.Content.Res
{
    [Flags]
    public enum ScreenLayout
    {
        SizeUndefined = 0,
        SizeSmall = 1,
        SizeNormal = 2,
        SizeLarge = 3,
        SizeXlarge = 4,
        SizeMask = 15,
    }

    public class Configuration : Java.Lang.Object
    {
        /// <summary>
        /// The size class follows the display in dp: x-large from 960 x 720, large from 640 x 480,
        /// normal from 470 x 320.
        /// </summary>
        public ScreenLayout ScreenLayout
        {
            get
            {
                DisplayMetrics metrics = Device.Metrics;
                float longSide = Math.Max(metrics.WidthPixels, metrics.HeightPixels) / metrics.Density;
                float shortSide = Math.Min(metrics.WidthPixels, metrics.HeightPixels) / metrics.Density;
                if(longSide >= 960 && shortSide >= 720)
                {
                    return ScreenLayout.SizeXlarge;
                }
                if(longSide >= 640 && shortSide >= 480)
                {
                    return ScreenLayout.SizeLarge;
                }
                return longSide >= 470 && shortSide >= 320 ? ScreenLayout.SizeNormal : ScreenLayout.SizeSmall;
            }
        }
    }

    public class Resources : Java.Lang.Object
    {
        public DisplayMetrics DisplayMetrics => Device.Metrics;

        public Configuration Configuration { get; } = new Configuration();

        /// <summary>
        /// Finds a resource of the app by name, case-insensitively, or 0.
        /// </summary>
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            // defPackage is ignored here, unlike Android, where it names the package to search
            // when the name carries none.
            return Device.GetId(defType, name);
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string text;

        Uri(string text)
        {
            this.text = text;
        }

        public static Uri FromFile(Java.IO.File file)
        {
            return new Uri(new System.Uri(file.AbsolutePath).AbsoluteUri);
        }

        public string Path => new System.Uri(text).LocalPath;

        public override string ToString() => text;
    }
}

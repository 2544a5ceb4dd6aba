// Stands in for the Android platform: Android.Runtime, Android.OS, Android.Util and
// Android.Resource, as Mono.Android shapes them.
using System;
using System.Collections.Generic;
using System.IO;
using Android.StandIn;

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    /// <summary>
    /// Names the app's Resource class; the stand-in maps resource ids to names through it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }
        public bool IsApplication { get; set; }
    }
}

namespace Android.OS
{
    public sealed class Bundle : Java.Lang.Object
    {
    }

    public enum BuildVersionCodes
    {
        Lollipop = 21,
        M = 23,
        P = 28,
    }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
        }
    }

    public static class Environment
    {
        public const string DirectoryPictures = "Pictures";

        /// <summary>
        /// The shared storage of the device lies under the driver's data folder.
        /// </summary>
        public static Java.IO.File GetExternalStoragePublicDirectory(string type)
        {
            return new Java.IO.File(Path.Combine(Device.DataFolder, "external", type));
        }
    }
}

namespace Android.Util
{
    public sealed class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; internal set; }
        public int WidthPixels { get; internal set; }
        public int HeightPixels { get; internal set; }
    }

    public static class Log
    {
        /// <summary>
        /// What the app logs, as logcat would keep it.
        /// </summary>
        internal static readonly List<string> Lines = new List<string>();

        public static int Verbose(string tag, string msg)
        {
            lock(Lines)
            {
                Lines.Add(tag + ": " + msg);
            }
            return 0;
        }
    }
}

namespace Android
{
    /// <summary>
    /// The platform's own resources.
    /// </summary>
    public sealed class Resource
    {
        public sealed class Style
        {
            public const int TextAppearanceMedium = 16973892;
        }
    }

    public static class Manifest
    {
        public static class Permission
        {
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}

// Stands in for the Android platform: Java.Lang.Object, Java.Interop's Export attribute and
// Java.IO.File, as the Xamarin bindings shape them.
using System;

namespace Java.Lang
{
    /// <summary>
    /// Base of every platform object (views, drawables, intents, view tags).
    /// </summary>
    public class Object
    {
    }
}

namespace Java.Interop
{
    /// <summary>
    /// Names an activity method that a layout's android:onClick calls with the clicked view.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }
    }
}

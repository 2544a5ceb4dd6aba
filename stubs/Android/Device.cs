// Stands in for the Android platform: the device's state for one launch (display, storage,
// the app's resources, the activity stack, the windows shown and the toasts).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.StandIn
{
    /// <summary>
    /// A popup or dialog on screen, over the activity that showed it.
    /// </summary>
    sealed class ShownWindow
    {
        public object Owner { get; set; }
        public Activity Activity { get; set; }
        public View Root { get; set; }
        public int Width { get; set; } = -2;
        public int Height { get; set; } = -2;
    }

    static class Device
    {
        public static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        public static Looper Looper { get; private set; }
        public static string DataFolder { get; private set; }
        public static DisplayMetrics Metrics { get; private set; }
        public static Assembly App { get; private set; }
        public static TextWriter Output { get; set; } = Console.Out;

        /// <summary>
        /// The app's manifest, copied beside the binaries.
        /// </summary>
        public static XElement Manifest { get; private set; }

        public static readonly List<Activity> Activities = new List<Activity>();
        public static readonly List<ShownWindow> Windows = new List<ShownWindow>();
        public static readonly List<string> Toasts = new List<string>();
        public static readonly HashSet<string> GrantedPermissions = new HashSet<string>();

        /// <summary>
        /// The activity waiting for the user to pick a file, and its request code.
        /// </summary>
        public static (Activity activity, int requestCode)? Chooser { get; set; }

        static readonly Dictionary<string, Dictionary<string, int>> ids = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static string ResourcesFolder => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static Activity TopActivity => Activities.LastOrDefault();

        public static void Reset(Assembly app, string dataFolder, int width, int height, float density)
        {
            App = app;
            DataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(DataFolder);
            Metrics = new DisplayMetrics { WidthPixels = width, HeightPixels = height, Density = density };
            Looper = new Looper();
            Activities.Clear();
            Windows.Clear();
            Toasts.Clear();
            GrantedPermissions.Clear();
            Chooser = null;
            Manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Properties", "AndroidManifest.xml")).Root;

            ids.Clear();
            names.Clear();
            ResourceDesignerAttribute designer = app.GetCustomAttribute<ResourceDesignerAttribute>();
            Type resource = app.GetType(designer.FullName, true);
            foreach(Type kind in resource.GetNestedTypes())
            {
                Dictionary<string, int> ofKind = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach(FieldInfo field in kind.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                {
                    int value = (int)field.GetValue(null);
                    ofKind[field.Name] = value;
                    names[value] = field.Name;
                }
                ids[kind.Name] = ofKind;
            }

            strings.Clear();
            foreach(string file in Directory.GetFiles(Path.Combine(ResourcesFolder, "values"), "*.xml"))
            {
                foreach(XElement element in XDocument.Load(file).Root.Elements("string"))
                {
                    strings[(string)element.Attribute("name")] = element.Value;
                }
            }
        }

        /// <summary>
        /// The id of a resource of the kind ("id", "drawable", "layout", "string", "style"), found
        /// by name case-insensitively, or 0.
        /// </summary>
        public static int GetId(string kind, string name)
        {
            return ids.TryGetValue(kind, out var ofKind) && ofKind.TryGetValue(name, out int id) ? id : 0;
        }

        public static string GetName(int id)
        {
            return names.TryGetValue(id, out string name) ? name : null;
        }

        public static string GetString(int id)
        {
            string name = GetName(id);
            return name != null && strings.TryGetValue(name, out string text) ? text : throw new ArgumentException("No string resource " + id);
        }

        /// <summary>
        /// Text given in a layout: "@string/name" or the literal.
        /// </summary>
        public static string ResolveText(string value)
        {
            return value.StartsWith("@string/") ? GetString(GetId("string", value.Substring(8))) : value;
        }

        /// <summary>
        /// The file of a resource in the Resources folder ("layout", "drawable"), name matched
        /// case-insensitively.
        /// </summary>
        public static string ResourceFile(string folder, int id)
        {
            string name = GetName(id) ?? throw new ArgumentException("No resource " + id);
            return Directory.GetFiles(Path.Combine(ResourcesFolder, folder))
                .First(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
        }

        public static void ShowToast(string text)
        {
            Toasts.Add(text);
            Output.WriteLine("toast: " + text);
        }
    }
}

using System.Linq;

using Android;
using Android.App;
using Android.Content.PM;

namespace Pelvevex.Android
{
    /// <summary>
    /// The storage permissions that opening and exporting images need.
    /// </summary>
    public static class PermissionUtil
    {
        const int RequestStorageId = 1;

        static readonly string[] StoragePermissions = { Manifest.Permission.ReadExternalStorage, Manifest.Permission.WriteExternalStorage };

        /// <summary>
        /// True when storage permission is held. Otherwise, when asked to, requests it; the answer
        /// is false either way, so the caller tries again once it is granted.
        /// </summary>
        public static bool CheckRequestStoragePermissions(Activity activity, bool request)
        {
            if (StoragePermissions.All(permission => activity.CheckSelfPermission(permission) == Permission.Granted))
            {
                return true;
            }
            if (request)
            {
                activity.RequestPermissions(StoragePermissions, RequestStorageId);
            }
            return false;
        }
    }
}

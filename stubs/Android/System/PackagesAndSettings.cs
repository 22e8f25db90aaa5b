// Stands in for Mono.Android's Android.Content.PM package manager types and Android.Provider.Settings.
using Android.Content;
using AndroidStandIn;

namespace Android.Content.PM
{
    [Flags]
    public enum PackageInfoFlags { MetaData = 128 }

    [Flags]
    public enum ApplicationInfoFlags { System = 1 }

    public class PackageItemInfo : Java.Lang.Object
    {
        internal string? Label;
        public string? PackageName { get; set; }
    }

    public class ApplicationInfo : PackageItemInfo
    {
        public ApplicationInfoFlags Flags { get; set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        private readonly Context _context;

        internal PackageManager(Context context) => _context = context;

        /// <summary>
        /// Ignores the flags, which on Android choose what data each entry carries.
        /// </summary>
        public virtual IList<ApplicationInfo> GetInstalledApplications(PackageInfoFlags flags)
        {
            var apps = SystemState.InstalledApplications.ToList();
            if (_context.PackageName is { } own && apps.All(a => a.PackageName != own))
                apps.Add(new ApplicationInfo { PackageName = own, Label = own });
            return apps;
        }

        public string GetApplicationLabel(ApplicationInfo info) => info.Label ?? info.PackageName ?? "";
    }
}

namespace Android.Provider
{
    public sealed class Settings : Java.Lang.Object
    {
        public const string ActionRequestScheduleExactAlarm = "android.settings.REQUEST_SCHEDULE_EXACT_ALARM";

        public sealed class Secure : Java.Lang.Object
        {
            public const string AndroidId = "android_id";

            /// <summary>
            /// Only android_id gives a value, while Android reads every secure setting by name.
            /// </summary>
            public static string? GetString(ContentResolver? resolver, string? name)
                => name == AndroidId ? SystemState.AndroidId : null;
        }
    }
}

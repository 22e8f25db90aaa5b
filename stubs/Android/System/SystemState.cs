// Stands in for the Android system server's state behind the policy, package, battery, network, location and settings services.
using Android.App;
using Android.App.Admin;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Locations;
using Android.Net;
using Android.OS;

namespace AndroidStandIn;

public static class SystemState
{
    public static string? DeviceOwnerPackage { get; set; }
    public static HashSet<string> ActiveAdmins { get; } = new();
    public static int BatteryPercent { get; set; }
    public static bool IsCharging { get; set; }
    public static TransportType? ActiveTransport { get; set; }
    public static Location? LastKnownLocation { get; set; }
    public static List<ApplicationInfo> InstalledApplications { get; } = new();
    public static string AndroidId { get; set; } = "";
    public static int LockNowCount { get; internal set; }
    public static int RebootCount { get; internal set; }

    internal static PolicyState Policy { get; set; } = new();
    internal static Bitmap? Wallpaper { get; set; }

    public static void Reset()
    {
        DeviceOwnerPackage = null;
        ActiveAdmins.Clear();
        Policy = new();
        Wallpaper = null;
        LockNowCount = RebootCount = 0;
        BatteryPercent = 80;
        IsCharging = false;
        ActiveTransport = TransportType.Wifi;
        LastKnownLocation = null;
        InstalledApplications.Clear();
        InstallPackage("com.android.settings", "Settings", true);
        InstallPackage("com.android.dialer", "Phone", true);
        InstallPackage("com.android.camera2", "Camera", true);
        AndroidId = Convert.ToHexString(Guid.NewGuid().ToByteArray(), 0, 8).ToLowerInvariant();
    }

    public static ApplicationInfo InstallPackage(string packageName, string label, bool isSystem = false)
    {
        InstalledApplications.RemoveAll(a => a.PackageName == packageName);
        var info = new ApplicationInfo { PackageName = packageName, Flags = isSystem ? ApplicationInfoFlags.System : 0, Label = label };
        InstalledApplications.Add(info);
        return info;
    }

    internal static bool IsInstalled(Context context, string? packageName)
        => packageName == context.PackageName || InstalledApplications.Any(a => a.PackageName == packageName);

    /// <summary>
    /// Builds a new manager on every call, while Android's getSystemService hands the same manager
    /// back for a context.
    /// </summary>
    public static Java.Lang.Object? GetService(Context context, string name) => name switch
    {
        "device_policy" => new DevicePolicyManager(context),
        "user" => new UserManager(),
        "wallpaper" => new WallpaperManager(),
        "location" => new LocationManager(),
        "batterymanager" => new BatteryManager(),
        "connectivity" => new ConnectivityManager(),
        _ => null,
    };

    /// <summary>
    /// Also builds a new PackageManager per call, where an Android context returns one cached
    /// instance.
    /// </summary>
    public static PackageManager GetPackageManager(Context context) => new(context);

    public static string Describe()
    {
        var p = Policy;
        static string List(IEnumerable<string> items) => string.Join(", ", items.OrderBy(i => i, StringComparer.Ordinal));
        var frp = p.FrpPolicy is null ? "none"
            : $"enabled={p.FrpPolicy.IsFactoryResetProtectionEnabled} accounts={List(p.FrpPolicy.FactoryResetProtectionAccounts)}";
        var loc = LastKnownLocation is { } l ? $"{l.Latitude},{l.Longitude} ({l.Provider}, {l.Accuracy} m)" : "none";
        return string.Join('\n',
            $"device owner: {DeviceOwnerPackage ?? "none"}",
            $"active admins: {List(ActiveAdmins)}",
            $"camera disabled: {p.CameraDisabled}",
            $"screen capture disabled: {p.ScreenCaptureDisabled}",
            $"user restrictions: {List(p.UserRestrictions)}",
            $"lock task packages: {List(p.LockTaskPackages)}",
            $"status bar disabled: {p.StatusBarDisabled}",
            $"keyguard disabled features: {p.KeyguardDisabledFeatures}",
            $"lock screen info: {p.LockScreenInfo ?? ""}",
            $"password quality: {p.PasswordQuality}",
            $"frp policy: {frp}",
            $"hidden packages: {List(p.HiddenPackages)}",
            $"suspended packages: {List(p.SuspendedPackages)}",
            $"permission grants: {List(p.GrantStates.Select(g => $"{g.Key}={g.Value}"))}",
            $"lock now count: {LockNowCount}",
            $"reboot count: {RebootCount}",
            $"wallpaper: {(Wallpaper is null ? "none" : string.Join(" | ", Wallpaper.DrawnText))}",
            $"battery: {BatteryPercent}%{(IsCharging ? " charging" : "")}",
            $"network: {ActiveTransport?.ToString() ?? "none"}",
            $"location: {loc}",
            $"android id: {AndroidId}");
    }
}

internal sealed class PolicyState
{
    public readonly HashSet<string> UserRestrictions = new(), HiddenPackages = new(), SuspendedPackages = new();
    public readonly Dictionary<string, PermissionGrantState> GrantStates = new();
    public string[] LockTaskPackages = [];
    public bool CameraDisabled, ScreenCaptureDisabled, StatusBarDisabled;
    public KeyguardDisabledFeatures KeyguardDisabledFeatures;
    public string? LockScreenInfo;
    public PasswordQuality PasswordQuality;
    public FactoryResetProtectionPolicy? FrpPolicy;
}

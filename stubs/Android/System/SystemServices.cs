// Stands in for Mono.Android's user, battery, wallpaper, location and connectivity services and the device-admin metadata attribute.
using Android.Content;
using Android.Graphics;
using AndroidStandIn;

namespace Android.OS
{
    public class UserManager : Java.Lang.Object
    {
        public const string DisallowFactoryReset = "no_factory_reset";
        public const string DisallowSafeBoot = "no_safe_boot";
        public const string DisallowDebuggingFeatures = "no_debugging_features";
        public const string DisallowUsbFileTransfer = "no_usb_file_transfer";
        public const string DisallowNetworkReset = "no_network_reset";

        internal UserManager() { }

        public virtual bool HasUserRestriction(string? restrictionKey) => SystemState.Policy.UserRestrictions.Contains(restrictionKey ?? "");
    }

    public enum BatteryProperty { Capacity = 4 }

    public class BatteryManager : Java.Lang.Object
    {
        internal BatteryManager() { }

        public virtual bool IsCharging => SystemState.IsCharging;

        public virtual int GetIntProperty(int id) => id == (int)BatteryProperty.Capacity ? SystemState.BatteryPercent : int.MinValue;
    }
}

namespace Android.App
{
    public class WallpaperManager : Java.Lang.Object
    {
        internal WallpaperManager() { }

        /// <summary>
        /// Ignores the context and returns a new manager on each call, while Android returns one
        /// shared instance.
        /// </summary>
        public static WallpaperManager? GetInstance(Context? context) => new();

        /// <summary>
        /// Skips Android's SET_WALLPAPER permission check, so it never throws SecurityException.
        /// </summary>
        public virtual void SetBitmap(Bitmap? bitmap) => SystemState.Wallpaper = bitmap;

        public virtual void Clear() => SystemState.Wallpaper = null;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name) => Name = name;

        public string Name { get; }
        public string? Resource { get; set; }
    }
}

namespace Android.Graphics
{
    public sealed class Bitmap : Java.Lang.Object
    {
        internal readonly List<string> DrawnText = new();

        private Bitmap(int width, int height) { Width = width; Height = height; }

        public int Width { get; }
        public int Height { get; }

        /// <summary>
        /// Accepts any size and ignores the config, while Android throws IllegalArgumentException
        /// for a width or height of zero or less.
        /// </summary>
        public static Bitmap CreateBitmap(int width, int height, Config config) => new(width, height);

        public sealed class Config : Java.Lang.Enum
        {
            private Config() { }
            public static Config Argb8888 { get; } = new();
        }
    }

    public class Canvas : Java.Lang.Object
    {
        private readonly Bitmap _bitmap;

        public Canvas(Bitmap bitmap) => _bitmap = bitmap;

        /// <summary>
        /// Clears the recorded text instead of filling pixels with the color, and DrawText records
        /// only the string, ignoring position and paint.
        /// </summary>
        public virtual void DrawColor(Color color) => _bitmap.DrawnText.Clear();

        public virtual void DrawText(string text, float x, float y, Paint paint) => _bitmap.DrawnText.Add(text);
    }

    public class Paint : Java.Lang.Object
    {
        public virtual Color Color { get; set; }
        public virtual float TextSize { get; set; } = 12;
    }
}

namespace Android.Locations
{
    public class Location : Java.Lang.Object
    {
        public Location(string? provider) => Provider = provider;

        public virtual string? Provider { get; set; }
        public virtual double Latitude { get; set; }
        public virtual double Longitude { get; set; }
        public virtual float Accuracy { get; set; }
        public virtual long Time { get; set; }
    }

    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
        public const string NetworkProvider = "network";
        public const string FusedProvider = "fused";
        public const string PassiveProvider = "passive";

        internal LocationManager() { }

        public virtual Location? GetLastKnownLocation(string provider)
        {
            if (!Device.GrantedPermissions.Contains("android.permission.ACCESS_FINE_LOCATION") &&
                !Device.GrantedPermissions.Contains("android.permission.ACCESS_COARSE_LOCATION"))
                throw new Java.Lang.SecurityException($"\"{provider}\" location provider requires ACCESS_FINE_LOCATION or ACCESS_COARSE_LOCATION permission.");
            var last = SystemState.LastKnownLocation;
            return last is not null && (provider == PassiveProvider || provider == last.Provider) ? last : null;
        }
    }
}

namespace Android.Net
{
    public enum TransportType { Cellular = 0, Wifi = 1, Ethernet = 3 }

    public sealed class Network : Java.Lang.Object
    {
        internal Network(TransportType transport) => Transport = transport;
        internal TransportType Transport { get; }
    }

    public class NetworkCapabilities : Java.Lang.Object
    {
        private readonly TransportType _transport;
        internal NetworkCapabilities(TransportType transport) => _transport = transport;

        public virtual bool HasTransport(TransportType transportType) => transportType == _transport;
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        internal ConnectivityManager() { }

        public virtual Network? ActiveNetwork => SystemState.ActiveTransport is { } t ? new Network(t) : null;

        public virtual NetworkCapabilities? GetNetworkCapabilities(Network? network)
            => network is not null && network.Transport == SystemState.ActiveTransport ? new NetworkCapabilities(network.Transport) : null;
    }
}

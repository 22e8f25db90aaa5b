// Stand-in for Mono.Android's Android.OS types: Build facts the host sets, bundles, Handler and the parcel/binder interfaces.
namespace Android.OS;

public enum BuildVersionCodes { M = 23, O = 26, OMr1 = 27, R = 30, Tiramisu = 33 }

public class Build : Java.Lang.Object
{
    public static string? Manufacturer { get; internal set; }
    public static string? Model { get; internal set; }

    public class VERSION : Java.Lang.Object
    {
        public static BuildVersionCodes SdkInt { get; internal set; }
        public static string? Release { get; internal set; }
    }
}

public class Handler : Java.Lang.Object
{
}

public interface IParcelable
{
}

public interface IBinder
{
}

public abstract class BaseBundle : Java.Lang.Object
{
    internal readonly Dictionary<string, object?> Map = new();
    private protected BaseBundle() { }
    private object? Raw(string? key) => Map.GetValueOrDefault(key ?? "");
    public ICollection<string>? KeySet() => Map.Keys.ToList();

    /// <summary>
    /// Values not stored as Java objects come back as Java strings, with a bool as "true" or
    /// "false". Android's Bundle.get returns the boxed value.
    /// </summary>
    public Java.Lang.Object? Get(string? key) => Raw(key) switch
    {
        null => null,
        Java.Lang.Object o => o,
        bool b => new Java.Lang.String(b ? "true" : "false"),
        var v => new Java.Lang.String(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)!),
    };

    public void PutString(string? key, string? value) => Map[key ?? ""] = value;
    public string? GetString(string? key) => Raw(key) as string;
    public bool GetBoolean(string? key, bool defaultValue) => Raw(key) is bool b ? b : defaultValue;
}

public sealed class Bundle : BaseBundle, IParcelable
{
    public Bundle() { }
}

public sealed class PersistableBundle : BaseBundle, IParcelable
{
    public PersistableBundle() { }
}

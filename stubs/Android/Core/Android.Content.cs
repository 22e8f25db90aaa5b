// Stand-in for Mono.Android's Android.Content types: Context, Intent, ComponentName, receivers and shared preferences (JSON files).
using System.Text.Json.Nodes;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using AndroidStandIn;

namespace Android.Content;

[Flags]
public enum ActivityFlags { ClearTop = 67108864, NewTask = 268435456, SingleTop = 536870912 }

[Flags]
public enum FileCreationMode { Private = 0 }

[Flags]
public enum ReceiverFlags { NotExported = 4 }

public abstract class Context : Java.Lang.Object
{
    public const string AlarmService = "alarm";
    public const string BatteryService = "batterymanager";
    public const string ConnectivityService = "connectivity";
    public const string DevicePolicyService = "device_policy";
    public const string LocationService = "location";
    public const string NotificationService = "notification";
    public const string TelephonyService = "phone";
    public const string UserService = "user";
    public virtual string? PackageName => Device.PackageName;
    public virtual AssetManager? Assets => Device.Assets;
    public virtual Resources? Resources => Android.Content.Res.Resources.System;
    public virtual ContentResolver? ContentResolver => Device.ContentResolver;
    public virtual PackageManager? PackageManager => SystemState.GetPackageManager(this);
    public virtual ISharedPreferences? GetSharedPreferences(string? name, FileCreationMode mode) => Device.Preferences(name ?? "null");

    public virtual Java.Lang.Object? GetSystemService(string name) => name switch
    {
        AlarmService => Device.AlarmManager,
        NotificationService => Device.NotificationManager,
        TelephonyService => new Android.Telephony.TelephonyManager(),
        _ => SystemState.GetService(this, name),
    };

    public virtual void StartActivity(Intent? intent) => Device.StartActivity(this, intent ?? throw new ArgumentNullException(nameof(intent)));
    /// <summary>
    /// No background-start limit applies here, unlike Android 8 and later, which throws
    /// IllegalStateException when an app in the background calls startService.
    /// </summary>
    public virtual ComponentName? StartService(Intent? service) => Device.StartService(service);
    /// <summary>
    /// Behaves exactly like StartService. Android also requires the service to call startForeground
    /// within a few seconds, and nothing enforces that here.
    /// </summary>
    public virtual ComponentName? StartForegroundService(Intent? service) => Device.StartService(service);
    public virtual void SendBroadcast(Intent? intent) => Device.SendBroadcast(intent ?? throw new ArgumentNullException(nameof(intent)), PackageName);

    public virtual Permission CheckSelfPermission(string permission)
        => Device.GrantedPermissions.Contains(permission) ? Permission.Granted : Permission.Denied;

    public virtual Intent? RegisterReceiver(BroadcastReceiver? receiver, IntentFilter? filter) => RegisterReceiver(receiver, filter, 0);

    /// <summary>
    /// Always returns null, even for a sticky broadcast, where Android returns the last matching
    /// sticky Intent. Any flags other than NotExported leave the receiver exported.
    /// </summary>
    public Intent? RegisterReceiver(BroadcastReceiver? receiver, IntentFilter? filter, ReceiverFlags flags)
    {
        Device.RegisterReceiver(this, receiver, filter, !flags.HasFlag(ReceiverFlags.NotExported), null);
        return null;
    }

    // Only senders that hold broadcastPermission reach the receiver; it runs on the main thread whatever the scheduler.
    public virtual Intent? RegisterReceiver(BroadcastReceiver? receiver, IntentFilter? filter, string? broadcastPermission, Handler? scheduler)
    {
        Device.RegisterReceiver(this, receiver, filter, true, broadcastPermission);
        return null;
    }

    public virtual void UnregisterReceiver(BroadcastReceiver? receiver) => Device.UnregisterReceiver(receiver);
}

public class ContextWrapper : Context
{
}

public class ContentResolver : Java.Lang.Object
{
    internal ContentResolver() { }
}

public sealed class ComponentName : Java.Lang.Object, IParcelable
{
    public ComponentName(string pkg, string cls) => (PackageName, ClassName) = (pkg, cls);
    public ComponentName(Context pkg, Java.Lang.Class cls) : this(pkg.PackageName ?? "", cls.Name) { }
    public string PackageName { get; }
    public string ClassName { get; }
    public string? FlattenToString() => PackageName + "/" + ClassName;
    public override bool Equals(object? obj) => obj is ComponentName c && c.PackageName == PackageName && c.ClassName == ClassName;
    public override int GetHashCode() => HashCode.Combine(PackageName, ClassName);
}

public class Intent : Java.Lang.Object, IParcelable
{
    public const string ActionBootCompleted = "android.intent.action.BOOT_COMPLETED";
    public const string ActionDial = "android.intent.action.DIAL";
    public const string ActionMyPackageReplaced = "android.intent.action.MY_PACKAGE_REPLACED";
    public const string ActionView = "android.intent.action.VIEW";
    internal readonly Bundle ExtrasMap = new();
    internal System.Type? TargetType;
    public Intent() { }
    public Intent(string? action) => Action = action;
    public Intent(string? action, Android.Net.Uri? uri) => (Action, Data) = (action, uri);

    public Intent(Context packageContext, System.Type type)
        => (TargetType, Component) = (type, new ComponentName(packageContext.PackageName ?? "", Device.ComponentClassName(type)));

    /// <summary>
    /// A null source gives an empty Intent here, while Android's copy constructor throws on null.
    /// </summary>
    public Intent(Intent? o)
    {
        (Action, Data, Component, Package, Flags, TargetType) = (o?.Action, o?.Data, o?.Component, o?.Package, o?.Flags ?? 0, o?.TargetType);
        foreach (var kv in o?.ExtrasMap.Map ?? new())
            ExtrasMap.Map[kv.Key] = kv.Value;
    }

    public virtual string? Action { get; set; }
    public virtual Android.Net.Uri? Data { get; set; }
    public virtual ComponentName? Component { get; set; }
    public virtual string? Package { get; set; }
    public virtual ActivityFlags Flags { get; set; }
    public virtual Intent SetComponent(ComponentName? component) { (Component, TargetType) = (component, null); return this; }
    public virtual Intent SetPackage(string? packageName) { Package = packageName; return this; }
    public virtual Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
    public virtual Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
    /// <summary>
    /// A null name is stored under the empty key, so it collides with "". An Android Bundle keeps
    /// null keys apart.
    /// </summary>
    private Intent Put(string? name, object? value) { ExtrasMap.Map[name ?? ""] = value; return this; }
    public virtual Intent PutExtra(string? name, string? value) => Put(name, value);
    public virtual Intent PutExtra(string? name, bool value) => Put(name, value);
    public virtual Intent PutExtra(string? name, IParcelable? value) => Put(name, value);
    public virtual string? GetStringExtra(string? name) => ExtrasMap.GetString(name);
    public virtual bool GetBooleanExtra(string? name, bool defaultValue) => ExtrasMap.GetBoolean(name, defaultValue);
    public virtual Java.Lang.Object? GetParcelableExtra(string? name) => ExtrasMap.Map.GetValueOrDefault(name ?? "") as Java.Lang.Object;

    public virtual bool FilterEquals(Intent? other) => other is not null && other.Action == Action
        && other.Data?.ToString() == Data?.ToString() && Equals(other.Component, Component) && other.Package == Package;

    public override string ToString() => "Intent { " + string.Join(" ", new[]
    {
        Action is null ? null : "act=" + Action, Data is null ? null : "dat=" + Data, Flags == 0 ? null : "flg=0x" + ((int)Flags).ToString("x"),
        Package is null ? null : "pkg=" + Package, Component is null ? null : "cmp=" + Component.FlattenToString(),
        ExtrasMap.Map.Count == 0 ? null : "(has extras)",
    }.Where(p => p is not null)) + " }";
}

public class IntentFilter : Java.Lang.Object
{
    private readonly List<string?> _actions = new();
    public IntentFilter(string? action) => AddAction(action);
    public void AddAction(string? action) => _actions.Add(action);
    public bool HasAction(string? action) => action is not null && _actions.Contains(action);
}

public abstract class BroadcastReceiver : Java.Lang.Object
{
    public abstract void OnReceive(Context? context, Intent? intent);
    /// <summary>
    /// Each call makes a new PendingResult, which the host tracks until Finish. Android returns the
    /// result once during OnReceive and null after that.
    /// </summary>
    public PendingResult? GoAsync() => Device.NewPendingResult();

    public class PendingResult : Java.Lang.Object
    {
        private int _finished;
        internal PendingResult() { }
        internal bool IsFinished => Volatile.Read(ref _finished) == 1;

        public void Finish()
        {
            if (Interlocked.Exchange(ref _finished, 1) == 1)
                throw new Java.Lang.IllegalStateException("Broadcast already finished");
            Device.Touch();
        }
    }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class BroadcastReceiverAttribute : Attribute
{
    public string? Name { get; set; }
    public bool Enabled { get; set; }
    public bool Exported { get; set; }
    public bool DirectBootAware { get; set; }
    public string? Permission { get; set; }
}

public interface ISharedPreferences
{
    ISharedPreferencesEditor? Edit();
    string? GetString(string? key, string? defValue);
}

public interface ISharedPreferencesEditor
{
    ISharedPreferencesEditor? PutString(string? key, string? value);
    ISharedPreferencesEditor? Remove(string? key);
    void Apply();
}

internal sealed class SharedPreferences(string path) : Java.Lang.Object, ISharedPreferences
{
    private readonly string _path = path;
    private readonly JsonObject _values = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new() : new();

    /// <summary>
    /// A stored value of another type yields defValue here, where Android's getString throws
    /// ClassCastException.
    /// </summary>
    private T Get<T>(string? key, T defValue)
    {
        lock (_values)
            return _values[key ?? ""] is JsonValue v && v.TryGetValue<T>(out var r) ? r : defValue;
    }

    public ISharedPreferencesEditor? Edit() => new Editor(this);
    public string? GetString(string? key, string? defValue) => Get(key, defValue);

    private sealed class Editor(SharedPreferences prefs) : Java.Lang.Object, ISharedPreferencesEditor
    {
        private readonly List<Action<JsonObject>> _changes = new();
        private Editor Change(Action<JsonObject> change) { _changes.Add(change); return this; }
        private Editor Set<T>(string? key, T value) => Change(o => o[key ?? ""] = value is null ? null : JsonValue.Create(value));
        public ISharedPreferencesEditor? PutString(string? key, string? value) => value is null ? Remove(key) : Set(key, value);
        public ISharedPreferencesEditor? Remove(string? key) => Change(o => o.Remove(key ?? ""));
        /// <summary>
        /// Apply writes the file before it returns, while Android applies the change in memory and
        /// writes to disk in the background.
        /// </summary>
        public void Apply() => Commit();

        public bool Commit()
        {
            lock (prefs._values)
            {
                _changes.ForEach(c => c(prefs._values));
                Directory.CreateDirectory(Path.GetDirectoryName(prefs._path)!);
                File.WriteAllText(prefs._path, prefs._values.ToJsonString());
            }
            Device.Touch();
            return true;
        }
    }
}

// Stand-in host API: the Android device that installs, starts and drives the app; the shell and tests use only this.
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.App.Admin;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Telephony;
using Android.Views;
using Android.Widget;
using Firebase.Messaging;
using Microsoft.Maui;
using Maui = Microsoft.Maui.Controls;

namespace AndroidStandIn;

public sealed record SimCard(string? Number = null, string? CarrierName = null, string? IccId = null, string? Operator = null,
    string? CountryIso = null, string? DisplayName = null, int SubscriptionId = 1, int SlotIndex = 0);

public sealed record PostedNotification(int Id, string? Title, string? Text, string? BigText, bool Ongoing, IReadOnlyList<string?> Actions);

public sealed record AlertDialogInfo(string? Title, string? Message, string? Accept, string? Cancel);

public sealed record AlarmInfo(long TriggerAtMillis, PendingIntent Operation);

public static class Device
{
    private static readonly object _gate = new();
    private static readonly MainLooper _looper = new();
    private static readonly List<Activity> _activities = new();
    private static readonly Dictionary<System.Type, Service> _services = new();
    private static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context, bool Exported, string? Permission)> _registered = new();
    private static readonly List<PendingIntent> _pendingIntents = new();
    private static readonly Dictionary<PendingIntent, AlarmInfo> _alarms = new();
    private static readonly Dictionary<string, NotificationChannel> _channels = new();
    private static readonly SortedDictionary<int, Notification> _notifications = new();
    private static readonly Dictionary<string, SharedPreferences> _prefs = new();
    private static readonly List<BroadcastReceiver.PendingResult> _pendingResults = new();
    private static readonly List<string> _toasts = new(), _logs = new();
    private static readonly List<AlertDialogInfo> _dialogs = new();
    private static readonly List<Intent> _sent = new();
    private static readonly Dictionary<string, System.Type> _components = new();
    private static Assembly? _appAssembly;
    private static HashSet<string?> _ownPermissions = new();
    private static string _dataFolder = Path.Combine(Path.GetTempPath(), "android-standin");
    private static long _version;
    public static string DataFolder => _dataFolder;
    public static string? PackageName { get; private set; }
    public static Android.App.Application? Application { get; private set; }
    public static HashSet<string> GrantedPermissions { get; } = new();
    public static List<SimCard> Sims { get; } = new();
    public static string? NetworkOperatorName { get; set; }
    internal static AlarmManager AlarmManager { get; } = new();
    internal static Android.App.NotificationManager NotificationManager { get; } = new();
    internal static ContentResolver ContentResolver { get; } = new();
    internal static AssetManager? Assets { get; private set; }
    internal static bool IsMainThread => _looper.IsCurrent;

    public static void Boot(string dataFolder)
    {
        // Running services get OnDestroy before the reset, which a real reboot does not give.
        // Activities and receivers get no callback.
        Run(() => _services.Values.ToList().ForEach(s => Guard(s.OnDestroy)));
        lock (_gate)
        {
            _dataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(_dataFolder);
            _activities.Clear(); _services.Clear(); _registered.Clear(); _pendingIntents.Clear(); _alarms.Clear();
            _channels.Clear(); _notifications.Clear(); _prefs.Clear(); _pendingResults.Clear(); _toasts.Clear(); _logs.Clear();
            _dialogs.Clear(); _sent.Clear(); _components.Clear(); GrantedPermissions.Clear(); Sims.Clear();
            (_appAssembly, PackageName, Application, Assets, NetworkOperatorName) = (null, null, null, null, null);
        }
        SetBuild(34, "Generic", "Android Stand-in", "14");
        SystemState.Reset();
        Touch();
    }

    public static void SetBuild(int sdkInt, string? manufacturer = null, string? model = null, string? release = null)
    {
        Build.VERSION.SdkInt = (BuildVersionCodes)sdkInt;
        Build.Manufacturer = manufacturer ?? Build.Manufacturer;
        Build.Model = model ?? Build.Model;
        Build.VERSION.Release = release ?? Build.VERSION.Release;
    }

    public static void Install(Assembly appAssembly, string manifestPath)
    {
        lock (_gate)
        {
            _appAssembly = appAssembly;
            var manifest = XDocument.Load(manifestPath).Root!;
            PackageName = (string?)manifest.Attribute("package") ?? throw new InvalidDataException("No package in the manifest.");
            // The permissions the app declares itself and uses are granted at install (same signer).
            XName name = XName.Get("name", "http://schemas.android.com/apk/res/android");
            // Unlike Android, the protection level is ignored, so a declared and used dangerous
            // permission is granted without a runtime prompt.
            _ownPermissions = manifest.Elements("permission").Select(e => (string?)e.Attribute(name))
                .Intersect(manifest.Elements("uses-permission").Select(e => (string?)e.Attribute(name))).ToHashSet();
            Assets = new AssetManager(Path.Combine(Path.GetDirectoryName(appAssembly.Location)!, "Assets"));
            foreach (var t in appAssembly.GetTypes().Where(t => !t.IsAbstract && (typeof(Activity).IsAssignableFrom(t)
                         || typeof(Service).IsAssignableFrom(t) || typeof(BroadcastReceiver).IsAssignableFrom(t))))
                _components[ComponentClassName(t)] = t;
        }
    }

    public static void StartApp() => Run(() => EnsureProcess());

    internal static Context EnsureProcess()
    {
        if (Application is { } running)
            return running;
        if (!IsMainThread)
        {
            Run(() => EnsureProcess());
            return Application!;
        }
        var type = _appAssembly?.GetTypes().FirstOrDefault(t => typeof(Android.App.Application).IsAssignableFrom(t)
                       && t.IsDefined(typeof(ApplicationAttribute))) ?? throw new InvalidOperationException("No app is installed.");
        Application = (Android.App.Application)Activator.CreateInstance(type, IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer)!;
        Application.OnCreate();
        Touch();
        return Application;
    }

    public static Activity? LaunchMainActivity()
    {
        var types = Components<Activity>().ToList();
        return StartActivity(types.FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
            ?? types.FirstOrDefault(t => t.Name == "MainActivity") ?? throw new InvalidOperationException("No main activity."));
    }

    public static Activity? StartActivity(System.Type activityType)
        => StartActivity(new Intent { TargetType = activityType, Component = new ComponentName(PackageName ?? "", ComponentClassName(activityType)) });

    public static Activity? StartActivity(Intent intent)
    {
        Run(() => StartActivity(EnsureProcess(), intent.AddFlags(ActivityFlags.NewTask)));
        return ForegroundActivity;
    }

    // A broadcast from the system, or from the installed app with that package name.
    public static void SendBroadcast(Intent intent, string? fromPackage = null) => Run(() => SendBroadcast(intent, true, fromPackage));

    public static void ProvisioningComplete(PersistableBundle adminExtras)
    {
        var admin = new ComponentName(PackageName!, ComponentClassName(Components<DeviceAdminReceiver>().FirstOrDefault()
            ?? throw new InvalidOperationException("The app has no device-admin receiver.")));
        SystemState.DeviceOwnerPackage = PackageName;
        SystemState.ActiveAdmins.Add(admin.FlattenToString()!);
        SendBroadcast(new Intent(DeviceAdminReceiver.ActionDeviceAdminEnabled).SetComponent(admin));
        SendBroadcast(new Intent(DevicePolicyManager.ActionProfileProvisioningComplete).SetComponent(admin)
            .PutExtra(DevicePolicyManager.ExtraProvisioningAdminExtrasBundle, adminExtras));
    }

    public static void BootCompleted() => SendBroadcast(new Intent(Intent.ActionBootCompleted));
    public static void PackageReplaced() => SendBroadcast(new Intent(Intent.ActionMyPackageReplaced).SetPackage(PackageName));

    public static void SimChanged()
        => SendBroadcast(new Intent("android.intent.action.SIM_STATE_CHANGED").PutExtra("ss", Sims.Count > 0 ? "LOADED" : "ABSENT"));

    public static void ReceiveSms(string from, string text)
    {
        var intent = new Intent(Android.Provider.Telephony.Sms.Intents.SmsReceivedAction).PutExtra("format", "3gpp");
        intent.ExtrasMap.Map["pdus"] = new[] { new SmsMessage(from, text) };
        SendBroadcast(intent);
    }

    public static void PushMessage(IDictionary<string, string> data)
        => Run(() => Guard(() => MessagingService().OnMessageReceived(new RemoteMessage(new Dictionary<string, string>(data)))));

    public static void NewPushToken(string token)
    {
        lock (_gate) File.WriteAllText(TokenPath, token);
        Run(() => Guard(() => MessagingService().OnNewToken(token)));
    }

    private static string TokenPath => Path.Combine(_dataFolder, "fcm_token");

    internal static string PushToken()
    {
        lock (_gate)
        {
            if (!File.Exists(TokenPath))
                File.WriteAllText(TokenPath, Guid.NewGuid().ToString("N")[..22] + ":APA91b" + Convert.ToHexString(Guid.NewGuid().ToByteArray()));
            return File.ReadAllText(TokenPath);
        }
    }

    private static FirebaseMessagingService MessagingService()
    {
        var type = Components<FirebaseMessagingService>().FirstOrDefault(t => t.GetCustomAttributes<IntentFilterAttribute>()
            .Any(f => f.Actions.Contains("com.google.firebase.MESSAGING_EVENT"))) ?? throw new InvalidOperationException("No messaging service.");
        EnsureProcess();
        return (FirebaseMessagingService)RunningService(type);
    }

    public static IReadOnlyList<AlarmInfo> Alarms { get { lock (_gate) return _alarms.Values.OrderBy(a => a.TriggerAtMillis).ToList(); } }

    /// <summary>
    /// Alarms fire only when the host calls this, not at their time as on Android.
    /// </summary>
    public static int FireDueAlarms(bool all = false)
    {
        var now = Java.Lang.JavaSystem.CurrentTimeMillis();
        List<AlarmInfo> due;
        lock (_gate)
        {
            due = _alarms.Values.Where(a => all || a.TriggerAtMillis <= now).OrderBy(a => a.TriggerAtMillis).ToList();
            due.ForEach(a => _alarms.Remove(a.Operation));
        }
        Run(() => due.ForEach(a => a.Operation.Send()));
        return due.Count;
    }

    public static void Back() => Run(() => Guard(() => ForegroundActivity?.OnBackPressed()));
    public static Activity? ForegroundActivity { get { lock (_gate) return _activities.LastOrDefault(a => !a.IsFinishing); } }
    public static IReadOnlyList<Activity> Activities => Snapshot(_activities);
    public static IReadOnlyList<string> RunningServices { get { lock (_gate) return _services.Keys.Select(ComponentClassName).ToList(); } }
    public static IReadOnlyList<string> Toasts => Snapshot(_toasts);
    public static IReadOnlyList<AlertDialogInfo> Dialogs => Snapshot(_dialogs);
    public static IReadOnlyList<Intent> SentIntents => Snapshot(_sent);
    private static List<T> Snapshot<T>(List<T> list) { lock (_gate) return list.ToList(); }

    public static IReadOnlyList<PostedNotification> Notifications
    {
        get
        {
            lock (_gate)
                return _notifications.Select(kv => new PostedNotification(kv.Key, kv.Value.Title, kv.Value.Text, kv.Value.BigText,
                    kv.Value.Ongoing, kv.Value.Actions.Select(a => a.Title).ToList())).ToList();
        }
    }

    public static bool TapNotification(int id)
    {
        Notification? n;
        lock (_gate) n = _notifications.GetValueOrDefault(id);
        if (n?.AutoCancel == true) CancelNotification(id);
        Run(() => n?.ContentIntent?.Send());
        return n is not null;
    }

    public static bool TapNotificationAction(int id, string actionTitle)
    {
        PendingIntent? action;
        lock (_gate) action = _notifications.GetValueOrDefault(id)?.Actions.FirstOrDefault(a => a.Title == actionTitle).Intent;
        Run(() => action?.Send());
        return action is not null;
    }

    public static IReadOnlyList<string> ScreenText() => Call(() =>
    {
        var lines = new List<string>();
        foreach (var node in Nodes())
            switch (node)
            {
                case EditText e: lines.Add("<" + (string.IsNullOrEmpty(e.Text) ? e.Hint : e.Text) + ">"); break;
                case Android.Widget.Button b: lines.Add("[" + b.Text + "]"); break;
                case TextView t when !string.IsNullOrEmpty(t.Text): lines.Add(t.Text); break;
                case Maui.Label l when (l.Text ?? l.FormattedText?.ToString()) is { Length: > 0 } text: lines.Add(text); break;
                case Maui.Button b: lines.Add("[" + b.Text + "]"); break;
                case Maui.InputView i: lines.Add("<" + (string.IsNullOrEmpty(i.Text) ? i.Placeholder : i.Text) + ">"); break;
            }
        return lines;
    });

    public static bool Tap(string buttonText) => Call(() =>
    {
        bool Matches(string? t, bool exact) => t is not null && (exact ? string.Equals(t.Trim(), buttonText.Trim(), StringComparison.OrdinalIgnoreCase)
            : t.TrimStart().StartsWith(buttonText.Trim(), StringComparison.OrdinalIgnoreCase));
        var buttons = Nodes().Where(n => n is Android.Widget.Button or Maui.Button).ToList();
        var hit = buttons.FirstOrDefault(b => Matches((b as TextView)?.Text ?? (b as Maui.Button)?.Text, true))
                  ?? buttons.FirstOrDefault(b => Matches((b as TextView)?.Text ?? (b as Maui.Button)?.Text, false));
        Guard(() => { if (hit is Maui.Button m) m.SendClicked(); else (hit as View)?.PerformClick(); });
        return hit is not null;
    });

    public static bool Type(string text) => Call(() =>
    {
        var field = Nodes().FirstOrDefault(n => n is EditText or Maui.Entry);
        if (field is EditText e) e.Text = text;
        if (field is Maui.Entry m) m.Text = text;
        return field is not null;
    });

    private static List<object> Nodes()
    {
        var found = new List<object>();
        void Walk(object node)
        {
            if (node is Maui.VisualElement { IsVisible: false } or View { Visibility: not ViewStates.Visible }) return;
            found.Add(node);
            if (node is ViewGroup g)
                for (var i = 0; i < g.ChildCount; i++) Walk(g.GetChildAt(i)!);
            else if (node is IVisualTreeElement e)
                foreach (var child in e.GetVisualChildren()) Walk(child);
        }
        var root = ForegroundActivity switch
        {
            MauiAppCompatActivity { MauiWindow: Maui.Window { Page: { } page } } => (object)page,
            { Content: { } content } => content,
            _ => null,
        };
        if (root is not null) Walk(root);
        return found;
    }

    public static bool WaitIdle(TimeSpan? timeout = null)
    {
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(10));
        var (seen, quietSince) = (-1L, DateTime.UtcNow);
        while (DateTime.UtcNow < deadline)
        {
            bool busy;
            lock (_gate)
                busy = _pendingResults.Any(p => !p.IsFinished) || _services.Values.Any(s => s.LastResult == StartCommandResult.NotSticky);
            var version = Interlocked.Read(ref _version);
            if (busy || !_looper.IsIdle || version != seen)
                (seen, quietSince) = (version, DateTime.UtcNow);
            else if (DateTime.UtcNow - quietSince > TimeSpan.FromMilliseconds(300))
                return true;
            Thread.Sleep(20);
        }
        return false;
    }

    public static void Run(Action action) => _looper.Run(action, drain: true);

    public static T Call<T>(Func<T> func)
    {
        T result = default!;
        _looper.Run(() => result = func(), drain: false);
        return result;
    }

    internal static void Post(Action action) => _looper.Post(action);
    internal static void Touch() => Interlocked.Increment(ref _version);

    /// <summary>
    /// An exception is only logged as a FATAL EXCEPTION entry and the process keeps running, where
    /// Android would kill it.
    /// </summary>
    private static void Guard(Action action)
    {
        try { action(); }
        catch (Exception e) { Crash(e); }
    }

    private static void Crash(Exception e)
    {
        if (e is TargetInvocationException { InnerException: { } inner }) e = inner;
        AddLog('E', "AndroidRuntime", "FATAL EXCEPTION: main\n" + e);
    }

    internal static int AddLog(char priority, string? tag, string msg)
    {
        lock (_gate) _logs.Add($"{priority}/{tag}: {msg}");
        Touch();
        return msg.Length;
    }

    internal static void AddToast(string text) { lock (_gate) _toasts.Add(text); Touch(); }
    internal static void AddDialog(AlertDialogInfo dialog) { lock (_gate) _dialogs.Add(dialog); Touch(); }
    private static void SendToOtherApp(Intent intent) { lock (_gate) _sent.Add(intent); Touch(); }

    internal static string ComponentClassName(System.Type type)
        => type.GetCustomAttribute<ActivityAttribute>()?.Name ?? type.GetCustomAttribute<ServiceAttribute>()?.Name
           ?? type.GetCustomAttribute<BroadcastReceiverAttribute>()?.Name ?? type.FullName!;

    private static IEnumerable<System.Type> Components<T>() { lock (_gate) return _components.Values.Where(typeof(T).IsAssignableFrom).ToList(); }

    private static System.Type? Resolve(Intent intent)
    {
        lock (_gate)
            return intent.TargetType ?? (intent.Component is { } c && c.PackageName == PackageName ? _components.GetValueOrDefault(c.ClassName) : null);
    }

    internal static ISharedPreferences Preferences(string name)
    {
        lock (_gate)
        {
            if (!_prefs.TryGetValue(name, out var prefs))
                _prefs[name] = prefs = new SharedPreferences(Path.Combine(_dataFolder, "shared_prefs", name + ".json"));
            return prefs;
        }
    }

    internal static void StartActivity(Context from, Intent intent, bool fromPending = false)
    {
        if (!fromPending && from is not Activity && !intent.Flags.HasFlag(ActivityFlags.NewTask))
            throw new Android.Util.AndroidRuntimeException("Calling startActivity() from outside of an Activity context requires the FLAG_ACTIVITY_NEW_TASK flag.");
        var copy = new Intent(intent);
        if (Resolve(intent) is { } type && typeof(Activity).IsAssignableFrom(type))
            Post(() => LaunchActivity(type, copy));
        else
            SendToOtherApp(copy);
    }

    /// <summary>
    /// One stack holds every activity. SingleTask and SingleInstance get no separate task or
    /// affinity here, unlike Android.
    /// </summary>
    private static void LaunchActivity(System.Type type, Intent intent)
    {
        EnsureProcess();
        var mode = type.GetCustomAttribute<ActivityAttribute>()?.LaunchMode ?? LaunchMode.Multiple;
        var singleTop = mode == LaunchMode.SingleTop || intent.Flags.HasFlag(ActivityFlags.SingleTop);
        Activity? existing, top;
        lock (_gate) (existing, top) = (_activities.LastOrDefault(a => a.GetType() == type && !a.IsFinishing), _activities.LastOrDefault());
        if (existing is not null && (mode >= LaunchMode.SingleTask || intent.Flags.HasFlag(ActivityFlags.ClearTop) || (singleTop && existing == top)))
        {
            List<Activity> above;
            lock (_gate) above = _activities.Skip(_activities.IndexOf(existing) + 1).Reverse().ToList();
            above.ForEach(Destroy);
            if (mode != LaunchMode.Multiple || singleTop)
            {
                if (existing.Resumed) existing.PerformPause();
                existing.PerformNewIntent(intent);
                existing.PerformResume();
                Touch();
                return;
            }
            Destroy(existing);
        }
        if (top is { Resumed: true }) top.PerformPause();
        var activity = (Activity)Activator.CreateInstance(type)!;
        activity.Intent = intent;
        lock (_gate) _activities.Add(activity);
        Touch();
        try
        {
            activity.PerformCreate();
            activity.PerformResume();
        }
        catch
        {
            lock (_gate) _activities.Remove(activity);
            throw;
        }
    }

    private static void Destroy(Activity activity)
    {
        if (activity.Resumed) activity.PerformPause();
        lock (_gate) _activities.Remove(activity);
        Touch();
        activity.PerformDestroy();
    }

    /// <summary>
    /// The activity is destroyed before this returns, whereas Android's finish only schedules its
    /// destruction.
    /// </summary>
    internal static void FinishActivity(Activity activity)
    {
        bool wasTop;
        lock (_gate)
        {
            if (!_activities.Contains(activity)) return;
            wasTop = _activities[^1] == activity;
        }
        Destroy(activity);
        if (wasTop && ForegroundActivity is { Resumed: false } next)
            next.PerformResume();
    }

    internal static ComponentName? StartService(Intent? intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        if (Resolve(intent) is not { } type)
            return intent.Component is null ? throw new Java.Lang.IllegalArgumentException("Service Intent must be explicit: " + intent) : null;
        var copy = new Intent(intent);
        Post(() =>
        {
            EnsureProcess();
            var service = RunningService(type);
            service.LastResult = service.OnStartCommand(copy, 0, ++service.StartId);
            Touch();
        });
        return new ComponentName(PackageName ?? "", ComponentClassName(type));
    }

    private static Service RunningService(System.Type type)
    {
        lock (_gate)
            if (_services.TryGetValue(type, out var running)) return running;
        var service = (Service)Activator.CreateInstance(type)!;
        lock (_gate) _services[type] = service;
        service.OnCreate();
        Touch();
        return service;
    }

    internal static void StopService(Service service)
    {
        lock (_gate)
            if (!_services.Remove(service.GetType())) return;
        if (service.ForegroundId is int id) CancelNotification(id);
        service.OnDestroy();
    }

    internal static void SendBroadcast(Intent intent, bool fromPending, string? sender = null)
    {
        var copy = new Intent(intent);
        if (copy.Component is { } c && c.PackageName != PackageName || copy.Package is { } p && p != PackageName)
            SendToOtherApp(copy);
        else
            Post(() => Deliver(copy, sender));
    }

    // The system reaches every receiver; the app its own, where it holds the permission they ask for;
    // another app only exported receivers that ask for no permission (it holds none of this app's).
    private static bool Reaches(string? sender, bool exported, string? permission)
        => sender is null || (sender == PackageName ? permission is null || _ownPermissions.Contains(permission) : exported && permission is null);

    private static bool Reaches(string? sender, System.Type receiver)
        => receiver.GetCustomAttribute<BroadcastReceiverAttribute>() is var a && Reaches(sender, a?.Exported == true, a?.Permission);

    /// <summary>
    /// Unlike Android 8 and later, implicit broadcasts reach manifest receivers for any action, not
    /// only for exempted ones such as BOOT_COMPLETED.
    /// </summary>
    private static void Deliver(Intent intent, string? sender)
    {
        var targets = new List<(BroadcastReceiver, Context)>();
        if (Resolve(intent) is { } type && Reaches(sender, type))
            targets.Add(((BroadcastReceiver)Activator.CreateInstance(type)!, EnsureProcess()));
        else if (intent.Component is null)
        {
            lock (_gate)
                targets.AddRange(_registered.Where(r => r.Filter.HasAction(intent.Action) && Reaches(sender, r.Exported, r.Permission)).Select(r => (r.Receiver, r.Context)));
            foreach (var t in Components<BroadcastReceiver>()
                         .Select(t => (Type: t, Filter: t.GetCustomAttributes<IntentFilterAttribute>().FirstOrDefault(f => f.Actions.Contains(intent.Action))))
                         .Where(x => x.Filter is not null && Reaches(sender, x.Type)).OrderByDescending(x => x.Filter!.Priority))
                targets.Add(((BroadcastReceiver)Activator.CreateInstance(t.Type)!, EnsureProcess()));
        }
        Touch();
        foreach (var (receiver, context) in targets)
            Guard(() => receiver.OnReceive(context, intent));
    }

    internal static void RegisterReceiver(Context context, BroadcastReceiver? receiver, IntentFilter? filter, bool exported, string? permission)
    {
        if (receiver is not null && filter is not null)
            lock (_gate) _registered.Add((receiver, filter, context, exported, permission));
    }

    internal static void UnregisterReceiver(BroadcastReceiver? receiver)
    {
        lock (_gate)
            if (_registered.RemoveAll(r => r.Receiver == receiver) == 0)
                throw new Java.Lang.IllegalArgumentException("Receiver not registered: " + receiver);
    }

    internal static BroadcastReceiver.PendingResult NewPendingResult()
    {
        var result = new BroadcastReceiver.PendingResult();
        lock (_gate) _pendingResults.Add(result);
        return result;
    }

    /// <summary>
    /// Only UpdateCurrent is acted on. NoCreate, CancelCurrent and OneShot have no effect, and no
    /// mutability flag is required, unlike Android 12 and later.
    /// </summary>
    internal static PendingIntent? GetPendingIntent(string kind, int requestCode, Intent? intent, PendingIntentFlags flags)
    {
        ArgumentNullException.ThrowIfNull(intent);
        lock (_gate)
        {
            if (_pendingIntents.FirstOrDefault(p => p.Kind == kind && p.RequestCode == requestCode && p.Intent.FilterEquals(intent)) is { } existing)
            {
                if (flags.HasFlag(PendingIntentFlags.UpdateCurrent)) existing.Intent = new Intent(intent);
                return existing;
            }
            var created = new PendingIntent(kind, requestCode, new Intent(intent));
            _pendingIntents.Add(created);
            return created;
        }
    }

    internal static void SendPendingIntent(PendingIntent pending)
    {
        var intent = new Intent(pending.Intent);
        if (pending.Kind == "activity")
            StartActivity(EnsureProcess(), intent, fromPending: true);
        else
            SendBroadcast(intent, fromPending: true);
    }

    /// <summary>
    /// The type is ignored, and FireDueAlarms compares every trigger time with the wall clock.
    /// Android reads elapsed-realtime types against time since boot.
    /// </summary>
    internal static void SetAlarm(AlarmType type, long triggerAtMillis, PendingIntent operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        lock (_gate) _alarms[operation] = new AlarmInfo(triggerAtMillis, operation);
        Touch();
    }

    internal static NotificationChannel? GetChannel(string? id) { lock (_gate) return _channels.GetValueOrDefault(id ?? ""); }
    /// <summary>
    /// An id already present keeps its first channel, whereas Android would update that channel's
    /// name and description.
    /// </summary>
    internal static void AddChannel(NotificationChannel channel) { lock (_gate) _channels.TryAdd(channel.Id ?? "", channel); }

    internal static void Notify(int id, Notification? notification)
    {
        if (notification is null) return;
        lock (_gate) _notifications[id] = notification;
        Touch();
    }

    internal static void CancelNotification(int id) { lock (_gate) _notifications.Remove(id); Touch(); }

    private sealed class MainLooper : SynchronizationContext
    {
        private readonly System.Collections.Concurrent.BlockingCollection<Action> _queue = new();
        private readonly Thread _thread;
        private int _pending;

        public MainLooper()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            _thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == _thread;
        public bool IsIdle => Volatile.Read(ref _pending) == 0;
        public override void Post(SendOrPostCallback d, object? state) => Post(() => d(state));
        public override void Send(SendOrPostCallback d, object? state) => Run(() => d(state), drain: false);

        public void Post(Action action)
        {
            Interlocked.Increment(ref _pending);
            _queue.Add(action);
        }

        private void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                Guard(action);
                Interlocked.Decrement(ref _pending);
            }
        }

        public void Run(Action action, bool drain)
        {
            if (IsCurrent)
            {
                action();
                return;
            }
            Exception? error = null;
            using var done = new ManualResetEventSlim();
            Post(() =>
            {
                try { action(); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            });
            done.Wait();
            if (error is not null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(error);
            for (var deadline = DateTime.UtcNow.AddSeconds(5); drain && !IsIdle && DateTime.UtcNow < deadline;)
                Thread.Sleep(2);
        }
    }
}

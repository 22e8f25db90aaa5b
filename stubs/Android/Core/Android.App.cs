// Stand-in for Mono.Android's Android.App types: Activity, Application, Service, alarms, pending intents, notifications and manifest attributes.
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidStandIn;

namespace Android.App;

public class ContextThemeWrapper : ContextWrapper
{
}

public class Activity : ContextThemeWrapper
{
    private Window? _window;
    internal bool Resumed;
    internal View? Content;
    public virtual Intent? Intent { get; set; }
    public virtual Window? Window => _window ??= new Window();
    public virtual bool IsFinishing { get; private set; }
    protected virtual void OnCreate(Bundle? savedInstanceState) { }
    protected virtual void OnResume() { }
    protected virtual void OnPause() { }
    protected virtual void OnDestroy() { }
    protected virtual void OnNewIntent(Intent? intent) { }
    public virtual void OnBackPressed() => Finish();
    public virtual void SetContentView(View? view) => Content = view;
    /// <summary>
    /// Both methods are empty here; on Android they let the activity show over the lock screen and
    /// turn the screen on.
    /// </summary>
    public virtual void SetShowWhenLocked(bool showWhenLocked) { }
    public virtual void SetTurnScreenOn(bool turnScreenOn) { }

    public virtual void Finish()
    {
        if (IsFinishing)
            return;
        IsFinishing = true;
        Device.Post(() => Device.FinishActivity(this));
    }

    public virtual void FinishAndRemoveTask() => Finish();
    /// <summary>
    /// The saved state is always null here, so OnCreate never gets a restored bundle, as it can on
    /// Android after recreation.
    /// </summary>
    internal void PerformCreate() => OnCreate(null);
    internal void PerformResume() { Resumed = true; OnResume(); }
    internal void PerformPause() { Resumed = false; OnPause(); }
    internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);
    internal void PerformDestroy() => OnDestroy();
}

public class Application : ContextWrapper
{
    /// <summary>
    /// Both arguments are ignored here, while Mono.Android uses them to bind the managed object to
    /// its Java peer.
    /// </summary>
    protected Application(IntPtr javaReference, JniHandleOwnership transfer) { }
    public static Context Context => Device.EnsureProcess();
    public virtual void OnCreate() { }
}

[Flags]
public enum StartCommandFlags { }

[Flags]
public enum StartCommandResult { Sticky = 1, NotSticky = 2 }

public enum StopForegroundFlags { Remove = 1 }

public abstract class Service : ContextWrapper
{
    internal int StartId;
    internal StartCommandResult LastResult;
    internal int? ForegroundId;
    public abstract IBinder? OnBind(Intent? intent);
    public virtual void OnCreate() { }
    public virtual StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
    public virtual void OnDestroy() { }

    public void StartForeground(int id, Notification? notification)
    {
        ForegroundId = id;
        Device.Notify(id, notification);
    }

    public void StopForeground(StopForegroundFlags flags)
    {
        if (ForegroundId is int id && flags == StopForegroundFlags.Remove)
            Device.CancelNotification(id);
        ForegroundId = null;
    }

    public void StopSelf() => Device.Post(() => Device.StopService(this));
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class ActivityAttribute : Attribute
{
    public string? Name { get; set; }
    public string? Label { get; set; }
    public string? Theme { get; set; }
    public bool MainLauncher { get; set; }
    public bool Exported { get; set; }
    public LaunchMode LaunchMode { get; set; }
    public string? LockTaskMode { get; set; }
    public bool ExcludeFromRecents { get; set; }
    public ConfigChanges ConfigurationChanges { get; set; }
    public bool ShowWhenLocked { get; set; }
    public bool TurnScreenOn { get; set; }
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
public sealed class ApplicationAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class ServiceAttribute : Attribute
{
    public string? Name { get; set; }
    public bool Enabled { get; set; }
    public bool Exported { get; set; }
    public ForegroundService ForegroundServiceType { get; set; }
    public bool DirectBootAware { get; set; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class IntentFilterAttribute : Attribute
{
    public IntentFilterAttribute(string[] actions) => Actions = actions;
    public string[] Actions { get; }
    public int Priority { get; set; }
}

public enum AlarmType { RtcWakeup = 0 }

public class AlarmManager : Java.Lang.Object
{
    internal AlarmManager() { }
    public virtual void Set(AlarmType type, long triggerAtMillis, PendingIntent operation) => Device.SetAlarm(type, triggerAtMillis, operation);
    /// <summary>
    /// This behaves the same as Set here; on Android this variant may still fire while the device
    /// is idle in Doze, when Set may be deferred.
    /// </summary>
    public virtual void SetAndAllowWhileIdle(AlarmType type, long triggerAtMillis, PendingIntent operation) => Device.SetAlarm(type, triggerAtMillis, operation);
}

[Flags]
public enum PendingIntentFlags { UpdateCurrent = 134217728, Immutable = 67108864 }

public sealed class PendingIntent : Java.Lang.Object, IParcelable
{
    internal readonly string Kind;
    internal readonly int RequestCode;
    internal Intent Intent;
    internal PendingIntent(string kind, int requestCode, Intent intent) => (Kind, RequestCode, Intent) = (kind, requestCode, intent);

    /// <summary>
    /// The context is not used here; on Android, the pending intent is created for that context's
    /// package.
    /// </summary>
    public static PendingIntent? GetActivity(Context? context, int requestCode, Intent? intent, PendingIntentFlags flags)
        => Device.GetPendingIntent("activity", requestCode, intent, flags);

    public static PendingIntent? GetBroadcast(Context? context, int requestCode, Intent intent, PendingIntentFlags flags)
        => Device.GetPendingIntent("broadcast", requestCode, intent, flags);

    public void Send() => Device.SendPendingIntent(this);
    public override string ToString() => $"PendingIntent{{{Kind} #{RequestCode} {Intent}}}";
}

public class Notification : Java.Lang.Object, IParcelable
{
    internal string? ChannelId, Title, Text, BigText;
    internal int SmallIcon, Priority;
    internal bool Ongoing, AutoCancel, OnlyAlertOnce, Silent;
    internal PendingIntent? ContentIntent;
    internal List<(string? Title, PendingIntent? Intent)> Actions = new();
    internal Notification() { }

    internal Notification Copy()
    {
        var copy = (Notification)MemberwiseClone();
        copy.Actions = Actions.ToList();
        return copy;
    }
}

public enum NotificationImportance { Low = 2, High = 4 }

public sealed class NotificationChannel : Java.Lang.Object, IParcelable
{
    public NotificationChannel(string? id, string? name, NotificationImportance importance) => (Id, Name, Importance) = (id, name, importance);
    public string? Id { get; }
    public string? Name { get; set; }
    public NotificationImportance Importance { get; set; }
    public string? Description { get; set; }
}

public class NotificationManager : Java.Lang.Object
{
    internal NotificationManager() { }
    public virtual NotificationChannel? GetNotificationChannel(string? channelId) => Device.GetChannel(channelId);
    public virtual void CreateNotificationChannel(NotificationChannel channel) => Device.AddChannel(channel);
}

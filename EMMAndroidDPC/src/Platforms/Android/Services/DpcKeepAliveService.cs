/*
 * Runs a foreground service that repeatedly asks BackgroundCommandDispatcher to poll for and run
 * pending commands, waiting an interval from DpcRuntimeOptions between passes. OnCreate registers
 * the notification channel. Each OnStartCommand posts the foreground notification, schedules the
 * next alarm through KeepAliveAlarmScheduler, and starts the polling loop only when none is
 * running. OnDestroy cancels the loop's token, which ends the loop at its next delay or cancelled
 * pass. Other code starts the service through the static EnsureStarted.
 */
using Android.App;
using Android.Content;
using EMM.AndroidDPC.Platforms.Android.Receivers;
using EMM.AndroidDPC.Services;
using Microsoft.Extensions.DependencyInjection;

namespace EMM.AndroidDPC.Platforms.Android.Services;

[Service(
    Name = "com.velreria.dpc.DpcKeepAliveService",
    Enabled = true,
    Exported = false,
    ForegroundServiceType = global::Android.Content.PM.ForegroundService.TypeDataSync)]
public class DpcKeepAliveService : global::Android.App.Service
{
    /// <summary>
    /// Shared by CreateChannel and BuildNotification; on API 26+ the notification only shows if a
    /// channel with this id exists.
    /// </summary>
    private const string ChannelId = "emm_dpc_keepalive";
    /// <summary>
    /// Passed to StartForeground and reused as the request code of the tap PendingIntent.
    /// </summary>
    private const int NotificationId = 4201;

    /// <summary>
    /// A new source is created for each new loop, and OnDestroy cancels whichever one is current.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _loopTask;

    public override global::Android.OS.IBinder? OnBind(Intent? intent)
    {
        return null;
    }

    public override void OnCreate()
    {
        base.OnCreate();
        CreateChannel();
    }

    public override StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
    {
        // Runs before any other work, because a service started with StartForegroundService must
        // call StartForeground promptly.
        StartForeground(NotificationId, BuildNotification());

        // Alarm fallback — re-wakes the service even if process is killed.
        KeepAliveAlarmScheduler.ScheduleNext(this);

        // Repeated start commands from the alarm or EnsureStarted reuse the running loop. A new
        // loop starts only when there is none yet or the previous one has finished, for example
        // after a cancel.
        if (_loopTask is null || _loopTask.IsCompleted)
        {
            _cts = new CancellationTokenSource();
            _loopTask = Task.Run(() => RunLoopAsync(_cts.Token));
        }

        // Sticky asks the system to recreate the service after killing it, which runs
        // OnStartCommand again.
        return StartCommandResult.Sticky;
    }

    public override void OnDestroy()
    {
        _cts?.Cancel();
        base.OnDestroy();
    }

    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        // Options come from the MAUI service container when the app host exists; otherwise the
        // default options are used.
        var options = Microsoft.Maui.IPlatformApplication.Current?.Services.GetService<DpcRuntimeOptions>()
            ?? new DpcRuntimeOptions();
        // Floors the interval at 10 seconds: a configured 3 gives 10, and 30 stays 30.
        var interval = TimeSpan.FromSeconds(Math.Max(10, options.BackgroundPollIntervalSeconds));

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var executedCount = await BackgroundCommandDispatcher.PollAndExecuteOnceAsync("keepalive");
                if (executedCount > 0)
                    DebugLogger.Log($"KeepAliveService executed {executedCount} command(s).");
            }
            catch (OperationCanceledException)
            {
                // Cancellation means shutdown, so the loop ends instead of logging it.
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is logged, and the loop still waits and tries again.
                DebugLogger.Log(ex, "KeepAliveService loop failed");
            }

            // The delay takes the token, so OnDestroy stops the loop without waiting out the full
            // interval.
            try { await Task.Delay(interval, cancellationToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void CreateChannel()
    {
        if (OperatingSystem.IsAndroidVersionAtLeast(26))
        {
            // If the manager is unavailable, no channel is created.
            if (GetSystemService(NotificationService) is not NotificationManager manager)
                return;

            // An existing channel is left as it is, so repeated service creation does not recreate
            // it.
            if (manager.GetNotificationChannel(ChannelId) is not null)
                return;

            var channel = new NotificationChannel(
                ChannelId,
                "Device Protection",
                NotificationImportance.Low)
            {
                Description = "Keeps finance protection active in background."
            };
            manager.CreateNotificationChannel(channel);
        }
    }

    private Notification BuildNotification()
    {
        // Use raw resource ID to avoid compile-time drawable name mismatch
        var builder = new AndroidX.Core.App.NotificationCompat.Builder(this, ChannelId)
            .SetSmallIcon(2131558400)
            .SetContentTitle("Device protection active")
            .SetContentText("EMI policy protection is running in background.")
            .SetOngoing(true)
            .SetOnlyAlertOnce(true)
            .SetSilent(true);

        var options = Microsoft.Maui.IPlatformApplication.Current?.Services.GetService<DpcRuntimeOptions>()
            ?? new DpcRuntimeOptions();

        // Only show tap intent in debug mode
        if (options.ShowDeveloperScreen)
        {
            var launchIntent = new Intent(this, typeof(MainActivity));
            launchIntent.AddFlags(ActivityFlags.NewTask | ActivityFlags.SingleTop | ActivityFlags.ClearTop);

            // Immutable marks the PendingIntent as unchangeable by other apps. UpdateCurrent
            // replaces the extras of an existing PendingIntent that has the same request code.
            var pendingIntent = PendingIntent.GetActivity(
                this,
                NotificationId,
                launchIntent,
                PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);

            builder.SetContentIntent(pendingIntent);
        }

        return builder.Build();
    }

    public static void EnsureStarted(Context context)
    {
        var serviceIntent = new Intent(context, typeof(DpcKeepAliveService));
        // From API 26 a background start must use StartForegroundService; OnStartCommand then
        // meets its StartForeground requirement.
        if (OperatingSystem.IsAndroidVersionAtLeast(26))
            context.StartForegroundService(serviceIntent);
        else
            context.StartService(serviceIntent);
    }
}

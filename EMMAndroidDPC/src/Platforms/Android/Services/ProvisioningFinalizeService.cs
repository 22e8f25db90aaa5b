/*
 * A one-shot foreground service that finishes device setup after provisioning and then stops
 * itself. OnStartCommand posts its notification and runs a single background task. That task
 * starts DpcKeepAliveService, schedules the keep-alive alarm, blocks factory reset when the app is
 * device owner, runs one command poll, and can open MainActivity after a short pause. The finally
 * block removes the notification and stops the service whether or not the steps succeeded.
 * EnsureStarted passes the show-UI choice as an intent extra.
 */
using Android.App;
using Android.Content;
using EMM.AndroidDPC.Platforms.Android.Receivers;
using EMM.AndroidDPC.Services;

namespace EMM.AndroidDPC.Platforms.Android.Services;

[Service(
    Name = "com.velreria.dpc.ProvisioningFinalizeService",
    Enabled = true,
    Exported = false,
    ForegroundServiceType = global::Android.Content.PM.ForegroundService.TypeDataSync)]
public class ProvisioningFinalizeService : global::Android.App.Service
{
    private const string ChannelId = "emm_dpc_provisioning";
    private const int NotificationId = 4202;
    /// <summary>
    /// Extra key written by EnsureStarted and read by OnStartCommand.
    /// </summary>
    private const string ExtraShowUi = "show_provisioning_ui";

    public override global::Android.OS.IBinder? OnBind(Intent? intent) => null;

    public override void OnCreate()
    {
        base.OnCreate();
        CreateChannel();
    }

    public override StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
    {
        StartForeground(NotificationId, BuildNotification());

        // A missing extra defaults to true. A null intent gives false, so no screen is launched.
        var shouldShowUi = intent?.GetBooleanExtra(ExtraShowUi, true) ?? false;

        // The work runs off the main thread and is not awaited, so OnStartCommand returns at once.
        _ = Task.Run(async () =>
        {
            try
            {
                // Started first, so the keep-alive service runs even if a later step throws.
                DpcKeepAliveService.EnsureStarted(this);

                KeepAliveAlarmScheduler.ScheduleNext(this);
                await ApplyDefaultDeviceOwnerRestrictionsAsync();
                await BackgroundCommandDispatcher.PollAndExecuteOnceAsync("post_provisioning");
                if (shouldShowUi)
                {
                    await Task.Delay(1500);
                    TryLaunchProtectedScreen();
                }
            }
            catch (Exception ex)
            {
                EMM.AndroidDPC.Services.DebugLogger.Log(ex, "ProvisioningFinalizeService failed");
            }
            finally
            {
                // Runs on success and on failure, so the foreground notification is never left
                // behind.
                StopForeground(StopForegroundFlags.Remove);
                StopSelf();
            }
        });

        // NotSticky: if the system kills the service, it is not recreated, because this work is
        // meant to run once.
        return StartCommandResult.NotSticky;
    }

    private static async Task ApplyDefaultDeviceOwnerRestrictionsAsync()
    {
        try
        {
            // Creates its own DevicePolicyService instance, because this static method has no
            // injected dependencies.
            var policyService = new DevicePolicyService();
            var isDeviceOwner = await policyService.IsDeviceOwnerAsync();
            // Only a device owner sets the restriction; otherwise the method returns without
            // error.
            if (!isDeviceOwner)
                return;

            await policyService.SetFactoryResetBlockedAsync(true);
        }
        catch (Exception ex)
        {
            // Logged rather than rethrown, so the command poll and the screen launch still run.
            EMM.AndroidDPC.Services.DebugLogger.Log(ex, "ProvisioningFinalizeService could not apply default reset restriction.");
        }
    }

    private void TryLaunchProtectedScreen()
    {
        var launchIntent = new Intent(this, typeof(MainActivity));
        launchIntent.AddFlags(
            ActivityFlags.NewTask |
            ActivityFlags.SingleTop |
            ActivityFlags.ClearTop);

        launchIntent.PutExtra("complete_provisioning_registration", true);
        launchIntent.PutExtra("show_provisioning_success", true);

        // A launch failure is only logged; the finally block in OnStartCommand still stops the
        // service.
        try { StartActivity(launchIntent); }
        catch (Exception ex)
        {
            EMM.AndroidDPC.Services.DebugLogger.Log(ex, "ProvisioningFinalizeService could not launch MainActivity.");
        }
    }

    private void CreateChannel()
    {
        if (OperatingSystem.IsAndroidVersionAtLeast(26))
        {
            if (GetSystemService(NotificationService) is not NotificationManager manager)
                return;
            if (manager.GetNotificationChannel(ChannelId) is not null)
                return;

            var channel = new NotificationChannel(
                ChannelId,
                "Provisioning Finalization",
                NotificationImportance.Low)
            {
                Description = "Completes managed-device setup after provisioning."
            };
            manager.CreateNotificationChannel(channel);
        }
    }

    private Notification BuildNotification()
    {
        var builder = new AndroidX.Core.App.NotificationCompat.Builder(this, ChannelId)
            .SetSmallIcon(2131558400)
            .SetContentTitle("Finalizing device setup")
            .SetContentText("Registering the device and preparing protection services.")
            .SetOngoing(true)
            .SetOnlyAlertOnce(true)
            .SetSilent(true);

        return builder.Build();
    }

    public static void EnsureStarted(Context context, bool showUi = true)
    {
        var intent = new Intent(context, typeof(ProvisioningFinalizeService));
        intent.PutExtra(ExtraShowUi, showUi);
        if (OperatingSystem.IsAndroidVersionAtLeast(26))
            context.StartForegroundService(intent);
        else
            context.StartService(intent);
    }
}

/*
 * Restarts background work after the device boots or this app's package is replaced. The receiver
 * keeps the broadcast open with GoAsync and does its work on a background task. On that task it
 * starts the keep-alive service, schedules the next keep-alive alarm, polls and runs pending
 * commands once, and reports the SIM state. If an EMI lock JSON is stored in the app's private
 * preferences, it then reopens MainActivity with a flag that asks for the lock screen. Failures
 * are logged, and the broadcast is always finished in the finally block.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using EMM.AndroidDPC.Platforms.Android.Services;
using Microsoft.Extensions.DependencyInjection;

namespace EMM.AndroidDPC.Platforms.Android.Receivers;

[BroadcastReceiver(
    Name = "com.velreria.dpc.BootCompletedReceiver",
    Enabled = true,
    Exported = true,
    DirectBootAware = false)]
[IntentFilter(new[]
{
    Intent.ActionBootCompleted,
    Intent.ActionMyPackageReplaced
})]
public class BootCompletedReceiver : BroadcastReceiver
{
    private const string Tag = "EMI_DPC_BOOT";

    public override void OnReceive(Context? context, Intent? intent)
    {
        if (context == null)
        {
            Log.Warn(Tag, "BootCompletedReceiver received null context.");
            return;
        }

        // GoAsync lets the broadcast stay pending after OnReceive returns; Finish in the finally
        // block must run on every path, including the early return, or the broadcast is never
        // released.
        var pendingResult = GoAsync();

        _ = Task.Run(async () =>
        {
            try
            {
                Log.Info(Tag, $"Received broadcast: {intent?.Action}");

                DpcKeepAliveService.EnsureStarted(context);
                KeepAliveAlarmScheduler.ScheduleNext(context);

                // Polling swallows its own errors, so a failed poll still lets the SIM report and
                // the lock-screen relaunch run.
                await PollCommandsAsync();
                await SimStateReporter.ReportAsync(context);

                // The same preferences file and key must be used wherever the lock state is
                // written, or the relaunch check never sees a lock.
                var prefs = context.GetSharedPreferences("emi_dpc_prefs", FileCreationMode.Private);
                var lockJson = prefs?.GetString("emi_lock_json", null);

                if (string.IsNullOrWhiteSpace(lockJson))
                {
                    Log.Info(Tag, "No EMI lock state found. Skipping launch.");
                    return;
                }

                var launchIntent = new Intent(context, typeof(MainActivity));
                // NewTask is needed to start an activity from a receiver context; ClearTop and
                // SingleTop reuse an existing MainActivity instead of stacking another copy.
                launchIntent.AddFlags(ActivityFlags.NewTask | ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                launchIntent.PutExtra("open_emi_lock", true);

                context.StartActivity(launchIntent);

                Log.Info(Tag, "MainActivity launched after boot/package replace.");
            }
            catch (Exception ex)
            {
                Log.Error(Tag, $"BootCompletedReceiver failed: {ex}");
                EMM.AndroidDPC.Services.DebugLogger.Log(ex, "BootCompletedReceiver failed");
            }
            finally
            {
                pendingResult?.Finish();
            }
        });
    }

    // Wraps the dispatcher call so its exceptions are only logged, tagging the poll with "boot" as
    // its source.
    private static async Task PollCommandsAsync()
    {
        try
        {
            var count = await BackgroundCommandDispatcher.PollAndExecuteOnceAsync("boot");
            EMM.AndroidDPC.Services.DebugLogger.Log($"Boot/package-replace command polling completed. Executed={count}");
        }
        catch (Exception ex)
        {
            EMM.AndroidDPC.Services.DebugLogger.Log(ex, "Boot/package-replace command polling failed");
        }
    }
}

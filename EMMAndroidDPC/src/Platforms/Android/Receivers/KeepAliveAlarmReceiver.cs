/*
 * Handles the periodic keep-alive alarm. On each alarm it starts the keep-alive service if needed
 * and runs one command poll tagged "alarm" on a background task. It then schedules the next alarm
 * in the finally block, so the chain of alarms continues even when the poll throws.
 */
using Android.App;
using Android.Content;
using Android.Util;
using EMM.AndroidDPC.Models;
using EMM.AndroidDPC.Platforms.Android.Services;

namespace EMM.AndroidDPC.Platforms.Android.Receivers;

[BroadcastReceiver(
    Name = "com.velreria.dpc.KeepAliveAlarmReceiver",
    Enabled = true,
    Exported = false)]
public class KeepAliveAlarmReceiver : BroadcastReceiver
{
    private const string Tag = "EMI_DPC_KEEPALIVE_ALARM";

    public override void OnReceive(Context? context, Intent? intent)
    {
        if (context is null)
            return;

        // Keeps the broadcast open while the background task runs; Finish is called in the finally
        // block after the next alarm is scheduled.
        var pendingResult = GoAsync();

        _ = Task.Run(async () =>
        {
            try
            {
                DpcKeepAliveService.EnsureStarted(context);
                await PollCommandsAsync();
            }
            catch (Exception ex)
            {
                Log.Error(Tag, $"KeepAliveAlarmReceiver failed: {ex}");
                EMM.AndroidDPC.Services.DebugLogger.Log(ex, "KeepAliveAlarmReceiver failed");
            }
            finally
            {
                // Rescheduling here is what makes the alarm repeat: each alarm is one-shot, and
                // skipping this step would stop further polls.
                KeepAliveAlarmScheduler.ScheduleNext(context);
                pendingResult?.Finish();
            }
        });
    }

    /// <summary>
    /// Exceptions are not caught here and reach the receiver's catch; only runs that executed at
    /// least one command are logged.
    /// </summary>
    private static async Task PollCommandsAsync()
    {
        var count = await BackgroundCommandDispatcher.PollAndExecuteOnceAsync("alarm");

        if (count > 0)
        {
            EMM.AndroidDPC.Services.DebugLogger.Log($"KeepAliveAlarmReceiver executed {count} command(s).");
        }
    }
}

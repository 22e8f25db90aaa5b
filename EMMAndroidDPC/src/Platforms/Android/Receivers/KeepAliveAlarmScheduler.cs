/*
 * Sets the single one-shot wake-up alarm that triggers KeepAliveAlarmReceiver. The interval comes
 * from DpcRuntimeOptions in the app's service container, or from default options when none is
 * registered. It is never shorter than 30 seconds. A fixed request code with UpdateCurrent makes
 * each call replace the pending alarm instead of adding one. The receiver calls this again after
 * every alarm, which creates a repeating chain. Errors are logged and never thrown.
 */
using Android.App;
using Android.Content;
using Android.OS;
using EMM.AndroidDPC.Models;
using EMM.AndroidDPC.Services;
using Microsoft.Maui.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace EMM.AndroidDPC.Platforms.Android.Receivers;

public static class KeepAliveAlarmScheduler
{
    /// <summary>
    /// Reusing one request code and the same intent means AlarmManager sees the same PendingIntent
    /// and replaces the earlier alarm, so at most one keep-alive alarm is pending.
    /// </summary>
    private const int RequestCode = 4202;

    public static void ScheduleNext(Context context)
    {
        try
        {
            var runtimeOptions =
                Microsoft.Maui.IPlatformApplication.Current?.Services?.GetService<DpcRuntimeOptions>()
                ?? new DpcRuntimeOptions();
            // Clamps to at least 30 seconds: a setting of 10 gives max(30000, 10000) = 30000 ms,
            // and 300 gives 300000 ms. The long arithmetic avoids int overflow for large settings.
            var intervalMilliseconds = Math.Max(30 * 1000L, runtimeOptions.KeepAliveAlarmIntervalSeconds * 1000L);
            // The trigger is wall-clock milliseconds, which matches the RtcWakeup alarm type used
            // below.
            var triggerAtMilliseconds = Java.Lang.JavaSystem.CurrentTimeMillis() + intervalMilliseconds;

            var intent = new Intent(context, typeof(KeepAliveAlarmReceiver));
            var pendingIntent = PendingIntent.GetBroadcast(
                context,
                RequestCode,
                intent,
                PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);

            var alarmManager = (AlarmManager?)context.GetSystemService(Context.AlarmService);
            if (alarmManager is null)
                return;

            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                // From Android M onward this lets the alarm fire during Doze; the system may still
                // delay or throttle it. RtcWakeup also wakes the device.
                alarmManager.SetAndAllowWhileIdle(
                    AlarmType.RtcWakeup,
                    triggerAtMilliseconds,
                    pendingIntent);
            }
            else
            {
                alarmManager.Set(
                    AlarmType.RtcWakeup,
                    triggerAtMilliseconds,
                    pendingIntent);
            }
        }
        catch (Exception ex)
        {
            EMM.AndroidDPC.Services.DebugLogger.Log(ex, "KeepAliveAlarmScheduler.ScheduleNext failed");
        }
    }
}

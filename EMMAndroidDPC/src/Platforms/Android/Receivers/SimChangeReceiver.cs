/*
 * Responds to SIM, service, subscription, carrier and phone-state broadcasts. It starts the
 * keep-alive service, ignoring any failure, and reports the current SIM state on a background
 * task. ReportAsync catches its own errors.
 */
using Android.App;
using Android.Content;
using EMM.AndroidDPC.Platforms.Android.Services;

namespace EMM.AndroidDPC.Platforms.Android.Receivers;

[BroadcastReceiver(
    Name = "com.velreria.dpc.SimChangeReceiver",
    Enabled = true,
    Exported = true)]
[IntentFilter(new[]
{
    "android.intent.action.SIM_STATE_CHANGED",
    "android.intent.action.SERVICE_STATE",
    "android.telephony.action.DEFAULT_SUBSCRIPTION_CHANGED",
    "android.telephony.action.CARRIER_CONFIG_CHANGED",
    "android.intent.action.PHONE_STATE"
})]
public class SimChangeReceiver : BroadcastReceiver
{
    public override void OnReceive(Context? context, Intent? intent)
    {
        if (context is null)
            return;

        try
        {
            DpcKeepAliveService.EnsureStarted(context);
        }
        catch
        {
            // The received broadcast is best effort and must not crash on vendor restrictions.
        }

        // Not awaited: OnReceive returns at once while the report runs, and ReportAsync swallows
        // its own exceptions.
        _ = Task.Run(() => SimStateReporter.ReportAsync(context));
    }
}

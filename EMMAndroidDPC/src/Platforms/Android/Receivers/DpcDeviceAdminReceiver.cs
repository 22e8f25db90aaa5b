/*
 * Receives device-admin broadcasts for this app. Enabling is only logged. Profile provisioning
 * completion copies three known admin-extra strings into the "emm_provisioning" preferences and
 * relaunches MainActivity with the whole bundle. It then starts the provisioning finalize service.
 * Because the finalize call sits outside the try block, it runs whether extras arrived, were
 * missing or failed to save.
 */
using Android.App;
using Android.App.Admin;
using Android.Content;
using Android.OS;
using EMM.AndroidDPC.Platforms.Android.Services;

namespace EMM.AndroidDPC.Platforms.Android.Receivers;

[BroadcastReceiver(
    Name = "com.velreria.dpc.DpcDeviceAdminReceiver",
    Permission = "android.permission.BIND_DEVICE_ADMIN",
    Exported = true)]
[MetaData("android.app.device_admin", Resource = "@xml/device_admin")]
[IntentFilter(new[]
{
    "android.app.action.DEVICE_ADMIN_ENABLED",
    "android.app.action.PROFILE_PROVISIONING_COMPLETE"
})]
public class DpcDeviceAdminReceiver : DeviceAdminReceiver
{
    // Only these keys are stored by the receiver; any other extras still reach MainActivity
    // through the launch intent.
    private static readonly string[] ProvisioningKeys = { "enrollmentToken", "deviceEnrollmentId", "apiBaseUrl" };

    public override void OnEnabled(Context context, Intent intent)
    {
        base.OnEnabled(context, intent);
        EMM.AndroidDPC.Services.DebugLogger.Log("Device admin enabled.");
    }

    public override void OnProfileProvisioningComplete(Context context, Intent intent)
    {
        base.OnProfileProvisioningComplete(context, intent);
        try
        {
            if (intent.GetParcelableExtra(DevicePolicyManager.ExtraProvisioningAdminExtrasBundle) is not PersistableBundle extras)
            {
                EMM.AndroidDPC.Services.DebugLogger.Log("Provisioning completed without admin extras.");
            }
            else
            {
                var editor = context.GetSharedPreferences("emm_provisioning", FileCreationMode.Private)?.Edit();
                foreach (var key in ProvisioningKeys)
                {
                    var value = extras.GetString(key);
                    // Blank values are skipped, so a value stored earlier for that key stays in
                    // place. Values that are kept are trimmed first.
                    if (!string.IsNullOrWhiteSpace(value))
                        editor?.PutString(key, value.Trim());
                }

                editor?.Apply();
                EMM.AndroidDPC.Services.DebugLogger.Log("Provisioning admin extras saved.");

                // MainActivity keeps a debug copy of the extras it is started with.
                var launchIntent = new Intent(context, typeof(MainActivity));
                // NewTask is required to start an activity from a receiver context. SingleTop
                // reuses a MainActivity already at the top instead of stacking another.
                launchIntent.AddFlags(ActivityFlags.NewTask | ActivityFlags.SingleTop);
                launchIntent.PutExtra(DevicePolicyManager.ExtraProvisioningAdminExtrasBundle, extras);
                context.StartActivity(launchIntent);
            }
        }
        catch (Exception ex)
        {
            EMM.AndroidDPC.Services.DebugLogger.Log(ex, "Provisioning admin extras could not be saved");
        }

        ProvisioningFinalizeService.EnsureStarted(context);
    }
}

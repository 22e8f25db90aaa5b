/*
 * Hosts the MAUI app and can appear over the lock screen. It passes intent requests to the rest of
 * the app through static flags. Both creation and new intents set a flag when the matching boolean
 * extra is present. They also store any provisioning admin extras bundle. A flag is only set true
 * here and only cleared by its Consume method, so a request stays pending until a caller consumes
 * it. Being static, the flags outlast recreation of this activity within the same process.
 */
using Android.App;
using Android.App.Admin;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Microsoft.Maui;

namespace EMM.AndroidDPC;

/// <summary>
/// With if_whitelisted, the activity enters lock task mode on launch if the package is allowed by
/// the device policy. The listed configuration changes are handled in place instead of recreating
/// the activity.
/// </summary>
[Activity(
    Theme = "@style/Maui.SplashTheme",
    MainLauncher = false,
    Exported = true,
    LaunchMode = LaunchMode.SingleTop,
    LockTaskMode = "if_whitelisted",
    ExcludeFromRecents = true,
    ConfigurationChanges =
        ConfigChanges.ScreenSize |
        ConfigChanges.Orientation |
        ConfigChanges.UiMode |
        ConfigChanges.ScreenLayout |
        ConfigChanges.SmallestScreenSize |
        ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
    public static bool ShouldOpenEmiLockOnResume { get; private set; }
    public static bool ShouldCompleteProvisioningRegistrationOnResume { get; private set; }
    public static bool ShouldShowProvisioningSuccessMessageOnResume { get; private set; }

    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        ConfigureLockScreenPresentation();
        ReadIntentFlags(Intent);
        SaveProvisioningExtras(Intent, "MainActivity.OnCreate");
    }

    protected override void OnNewIntent(Intent? intent)
    {
        base.OnNewIntent(intent);
        ReadIntentFlags(intent);
        SaveProvisioningExtras(intent, "MainActivity.OnNewIntent");
    }

    private void ReadIntentFlags(Intent? intent)
    {
        // A false or missing extra leaves an earlier pending request in place rather than clearing
        // it.
        if (intent?.GetBooleanExtra("open_emi_lock", false) == true)
        {
            ShouldOpenEmiLockOnResume = true;
        }

        if (intent?.GetBooleanExtra("complete_provisioning_registration", false) == true)
        {
            ShouldCompleteProvisioningRegistrationOnResume = true;
        }

        if (intent?.GetBooleanExtra("show_provisioning_success", false) == true)
        {
            ShouldShowProvisioningSuccessMessageOnResume = true;
        }
    }

    private void SaveProvisioningExtras(Intent? intent, string source)
    {
        try
        {
            if (intent is null)
            {
                return;
            }

            // Only a PersistableBundle under the admin extras key is saved. Any other value, or
            // none, returns without writing.
            if (intent.GetParcelableExtra(DevicePolicyManager.ExtraProvisioningAdminExtrasBundle) is not PersistableBundle bundle)
            {
                return;
            }

            // The source string records which lifecycle path saved the bundle. Errors are
            // swallowed so startup continues.
            EMM.AndroidDPC.Platforms.Android.ProvisioningDebugStore.Save(this, source, bundle);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Unlike the other Consume methods, this one returns nothing. Callers read
    /// ShouldOpenEmiLockOnResume before clearing it.
    /// </summary>
    public static void ConsumeOpenEmiLockFlag()
    {
        ShouldOpenEmiLockOnResume = false;
    }

    public static bool ConsumeCompleteProvisioningRegistrationFlag()
    {
        // Reads and then clears, so only the first caller after a request sees true. For example,
        // two calls after one intent return true and then false.
        var shouldRegister = ShouldCompleteProvisioningRegistrationOnResume;
        ShouldCompleteProvisioningRegistrationOnResume = false;
        return shouldRegister;
    }

    public static bool ConsumeProvisioningSuccessMessageFlag()
    {
        var shouldShow = ShouldShowProvisioningSuccessMessageOnResume;
        ShouldShowProvisioningSuccessMessageOnResume = false;
        return shouldShow;
    }

    private void ConfigureLockScreenPresentation()
    {
        // API 27 and later use the activity methods. Older versions fall back to the equivalent
        // window flags.
        if (Build.VERSION.SdkInt >= BuildVersionCodes.OMr1)
        {
            SetShowWhenLocked(true);
            SetTurnScreenOn(true);
            return;
        }

        Window?.AddFlags(
            WindowManagerFlags.ShowWhenLocked |
            WindowManagerFlags.TurnScreenOn);
    }
}

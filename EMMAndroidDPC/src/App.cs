/*
 * Hosts the MAUI app's window and, on each start and resume, acts on one-shot flags that
 * MainActivity exposes. Depending on the flags, it swaps the window's page to the EMI lock page,
 * finishes provisioning registration and then refreshes the managed root page, and shows a success
 * alert. Page changes go through ShowPage, which edits the first window's Page. Flag handling is
 * fire-and-forget, and its exceptions are caught and logged rather than thrown into the lifecycle
 * callbacks.
 */
using EMM.AndroidDPC.Platforms.Android.Services;
using EMM.AndroidDPC.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace EMM.AndroidDPC;

public class App : Application
{
    /// <summary>
    /// Each new window starts on the managed root page; ShowPage later replaces the page of the
    /// first window only.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState) => new(new Views.ManagedRootPage());

    protected override void OnStart()
    {
        base.OnStart();
        // The task is discarded, so OnStart does not wait for flag handling; exceptions are caught
        // inside HandleMainActivityFlagsAsync.
        _ = HandleMainActivityFlagsAsync();
    }

    protected override void OnResume()
    {
        base.OnResume();
        // Resume runs the same check, so a flag raised after start is acted on when the app comes
        // back to the foreground.
        _ = HandleMainActivityFlagsAsync();
    }

    public void ShowManagedRoot() => ShowPage(new Views.ManagedRootPage());

    // MainPage is never set: once set, a later CreateWindow throws.
    private void ShowPage(Page page)
    {
        // Before CreateWindow has produced a window there is nothing to update, and the requested
        // page is dropped.
        if (Windows.Count > 0)
            Windows[0].Page = page;
    }

    private async Task HandleMainActivityFlagsAsync()
    {
        try
        {
            if (MainActivity.ShouldOpenEmiLockOnResume)
            {
                // The flag is consumed before the page is shown, so a later resume does not open
                // the lock page again.
                MainActivity.ConsumeOpenEmiLockFlag();
                ShowPage(new Views.EmiLockPage());
            }

            if (MainActivity.ConsumeCompleteProvisioningRegistrationFlag())
            {
                try
                {
                    await CompleteProvisioningRegistrationAsync();
                }
                finally
                {
                    // The refresh runs in finally, so the root page is updated even when
                    // registration throws; that exception still reaches the outer catch
                    // afterwards.
                    if (Windows.Count > 0 && Windows[0].Page is Views.ManagedRootPage root)
                        await root.RefreshAsync();
                }
            }

            // The flag is consumed before the window check, so with no window or page the success
            // message is dropped rather than kept for later.
            if (MainActivity.ConsumeProvisioningSuccessMessageFlag() && Windows.Count > 0 && Windows[0].Page is { } page)
                await page.DisplayAlert("Provisioning", "Device setup completed successfully.", "OK");
        }
        catch (Exception ex)
        {
            DebugLogger.Log(ex, "App could not handle the MainActivity flags");
        }
    }

    private static async Task CompleteProvisioningRegistrationAsync()
    {
        // If there is no current platform application or no registered policy service,
        // registration is skipped without logging.
        var devicePolicyService = IPlatformApplication.Current?.Services.GetService<IDevicePolicyService>();
        if (devicePolicyService is null)
            return;

        var provisioningService = new ProvisioningService(devicePolicyService);
        // The outcome is only logged; push token sync below runs whether or not registration
        // succeeded.
        var registered = await provisioningService.CompleteProvisioningRegistrationAsync();
        DebugLogger.Log("Provisioning registration completed=" + registered);

        var backendApiService = new BackendApiService(devicePolicyService, provisioningService);
        await new FcmPushRegistrationService(backendApiService, devicePolicyService).SyncCurrentTokenAsync("provisioning");
    }
}

/*
 * Shows a device summary in a scrolling label on a page titled for a managed device. Each time the
 * page appears, it asks the app's registered device policy service for the summary text. If no
 * such service is registered, the label is left as it is. A failed load is logged instead of
 * thrown.
 */
using EMM.AndroidDPC.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace EMM.AndroidDPC.Views;

public class ManagedRootPage : ContentPage
{
    private readonly Label _summaryLabel = new() { Margin = 24 };

    public ManagedRootPage()
    {
        Title = "Managed device";
        Content = new ScrollView { Content = _summaryLabel };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        var devicePolicyService = IPlatformApplication.Current?.Services.GetService<IDevicePolicyService>();
        if (devicePolicyService is null)
            return;

        try
        {
            _summaryLabel.Text = await devicePolicyService.GetDeviceSummaryAsync();
        }
        catch (Exception ex)
        {
            DebugLogger.Log(ex, "ManagedRootPage could not load the device summary");
        }
    }
}

/*
 * Lock screen shown while an EMI payment is pending. Each time the page appears, it gets the
 * device policy service and runtime options from the app's services, turns on EMI lock mode, and
 * fills its labels from the current lock info. The info is kept in _info so the call button can
 * read the retailer phone later. The refresh button reports the payment to the backend. A debug
 * button clears the restrictions and returns to the managed root.
 */
using EMM.AndroidDPC.Models;
using EMM.AndroidDPC.Services;
using EMM.AndroidDPC.Platforms.Android.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
namespace EMM.AndroidDPC.Views;

public partial class EmiLockPage : ContentPage
{
    private IDevicePolicyService? _devicePolicyService;
    private DpcRuntimeOptions? _runtimeOptions;

    private EmiLockInfo? _info;

    public EmiLockPage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Because of ??=, the services are resolved only once. If no service provider is found,
        // the field stays null and every handler returns early.
        _devicePolicyService ??= IPlatformApplication.Current?.Services?.GetService<IDevicePolicyService>();
        _runtimeOptions ??= IPlatformApplication.Current?.Services?.GetService<DpcRuntimeOptions>();

        if (_devicePolicyService is null)
            return;

        // The debug button shows only when ShowDeveloperScreen is true, so missing options hide
        // it.
        DebugClearRestrictionsButton.IsVisible = _runtimeOptions?.ShowDeveloperScreen == true;

        // Lock mode is turned on again on every appearance. If the info is then null, the labels
        // keep their old text.
        await _devicePolicyService.EnableEmiLockModeAsync();

        _info = await _devicePolicyService.GetCurrentEmiLockInfoAsync();

        if (_info is null)
            return;

        AgreementLabel.Text = $"Agreement No: {_info.AgreementNo}";
        CustomerLabel.Text = $"Customer: {_info.CustomerName}";
        // N0 gives group separators and no decimals, e.g. 12500 becomes "12,500" under a comma
        // culture.
        AmountLabel.Text = $"₹ {_info.EmiAmount:N0}";
        DueDateLabel.Text = _info.DueDateText;
        RetailerLabel.Text = $"Retailer: {_info.RetailerName}";
        RetailerPhoneLabel.Text = $"Retailer Phone: {_info.RetailerPhone}";

        // A blank support message is replaced by a fixed Hindi notice. Otherwise a fixed Hindi
        // suffix is added after a blank line.
        SupportEditor.Text =
            string.IsNullOrWhiteSpace(_info.SupportMessage)
                ? "भुगतान के बाद डिवाइस अनलॉक करवाने के लिए डीलर से संपर्क करें।"
                : _info.SupportMessage +
                  "\n\nईएमआई भुगतान लंबित होने के कारण डिवाइस लॉक है। भुगतान के बाद डीलर से संपर्क करें।";

        CallRetailerButton.Text = string.IsNullOrWhiteSpace(_info.RetailerPhone)
            ? "Call Dealer"
            : $"Call Dealer: {_info.RetailerPhone}";
    }

    /// <summary>
    /// Returning true consumes the back press, so the page can't be left this way.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        return true;
    }

    private async void OnCallRetailerClicked(object sender, EventArgs e)
    {
        // With no phone number, or when the launcher fails, the tap does nothing.
        if (!string.IsNullOrWhiteSpace(_info?.RetailerPhone))
        {
            try
            {
                await Launcher.OpenAsync($"tel:{_info.RetailerPhone}");
            }
            catch
            {
            }
        }
    }

    private async void OnRefreshStatusClicked(object sender, EventArgs e)
    {
        if (_devicePolicyService is null)
            return;

        try
        {
         // Both helper services are built again on each tap and share the page's policy service.
         var provisioningService = new ProvisioningService(_devicePolicyService);
         var api = new BackendApiService(_devicePolicyService, provisioningService);

         var enrollment = await _devicePolicyService.GetEnrollmentInfoAsync();
         var provisioning = await provisioningService.GetProvisioningPayloadAsync();

         // This check runs after both fetches. A blank enrollment id stops the handler before any
         // backend call.
         if (enrollment is null || string.IsNullOrWhiteSpace(enrollment.DeviceEnrollmentId))
         {
             await DisplayAlert("Payment Status", "Device registration was not found. Please contact dealer.", "OK");
             return;
         }

         // A missing provisioning payload or token is sent as an empty string.
         var reported = await api.ReportPaymentAsync(new EMM.Shared.Models.Device.PaymentReportedRequest
         {
             DeviceEnrollmentId = enrollment.DeviceEnrollmentId,
             EnrollmentToken = provisioning?.EnrollmentToken ?? "",
             Source = "dpc-emi-lock-page",
             ReportedAtUtc = DateTime.UtcNow
         });

         await DisplayAlert("Payment Status", reported ? "Dealer has been notified." : "Unable to notify dealer right now. Please call dealer.", "OK");
        }
        catch
        {
            // Any exception shows the same message as a false result.
            await DisplayAlert("Payment Status", "Unable to notify dealer right now. Please call dealer.", "OK");
        }
    }

    private async void OnDebugClearRestrictionsClicked(object sender, EventArgs e)
    {
        if (_devicePolicyService is null)
            return;

        var result = await _devicePolicyService.ClearEmiRestrictionsAsync();

        await DisplayAlert(
            "Debug Clear EMI Restrictions",
            result ? "Restrictions cleared." : "Failed.",
            "OK");

        // Only a successful clear leaves the lock page. If the current application is not App,
        // nothing changes.
        if (result)
        {
            if (Microsoft.Maui.Controls.Application.Current is App app)
            {
                app.ShowManagedRoot();
            }
        }
    }
}

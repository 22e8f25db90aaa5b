/*
 * Completes device registration from values stored in the emm_provisioning shared preferences.
 * GetProvisioningPayloadAsync reads the enrollment token, enrollment id and API base URL, and
 * returns null if any of them is blank or reading fails. CompleteProvisioningRegistrationAsync
 * returns true at once when the saved enrollment already has the same id. Otherwise it fetches the
 * enrollment record from the backend and builds an EnrollmentInfo with offline EMI defaults and a
 * six-digit offline unlock code. It then saves that record, ensures core runtime permissions and,
 * when an FRP user id is present, configures the FRP policy.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using EMM.AndroidDPC.Models;
using EMM.AndroidDPC.Models.Provisioning;
using EMM.AndroidDPC.Services;
using EMM.Shared.Models.Enrollment;

namespace EMM.AndroidDPC.Platforms.Android.Services;

public class ProvisioningService : IProvisioningService
{
    private readonly global::Android.Content.Context _context;
    private readonly IDevicePolicyService _devicePolicyService;

    public ProvisioningService(IDevicePolicyService devicePolicyService)
    {
        // Uses the application context, so the stored reference is not tied to any activity's
        // lifetime.
        _context = global::Android.App.Application.Context;
        _devicePolicyService = devicePolicyService;
    }

    public Task<ProvisioningPayload?> GetProvisioningPayloadAsync()
    {
        try
        {
            var prefs = _context.GetSharedPreferences("emm_provisioning", global::Android.Content.FileCreationMode.Private);
            var enrollmentToken = prefs?.GetString("enrollmentToken", "") ?? "";
            var deviceEnrollmentId = prefs?.GetString("deviceEnrollmentId", "") ?? "";
            var apiBaseUrl = prefs?.GetString("apiBaseUrl", "") ?? "";

            if (string.IsNullOrWhiteSpace(enrollmentToken) ||
                string.IsNullOrWhiteSpace(deviceEnrollmentId) ||
                string.IsNullOrWhiteSpace(apiBaseUrl))
            {
                // All three values are required; a partial set counts as no payload.
                return Task.FromResult<ProvisioningPayload?>(null);
            }

            return Task.FromResult<ProvisioningPayload?>(new ProvisioningPayload
            {
                EnrollmentToken = enrollmentToken,
                DeviceEnrollmentId = deviceEnrollmentId,
                ApiBaseUrl = apiBaseUrl,
            });
        }
        catch
        {
            // Any exception while reading preferences also yields null.
            return Task.FromResult<ProvisioningPayload?>(null);
        }
    }

    public async Task<bool> CompleteProvisioningRegistrationAsync()
    {
        var payload = await GetProvisioningPayloadAsync();
        if (payload is null)
            return false;

        var existing = await _devicePolicyService.GetEnrollmentInfoAsync();
        // A matching saved enrollment ends the call here without a network request, so repeated
        // calls return true cheaply.
        if (existing?.DeviceEnrollmentId == payload.DeviceEnrollmentId)
            return true;

        if (string.IsNullOrWhiteSpace(payload.ApiBaseUrl))
            return false;

        using var client = new HttpClient { BaseAddress = new Uri(payload.ApiBaseUrl) };
        // The token is used as a path segment. GetFromJsonAsync throws on a non-success status,
        // and these exceptions reach the caller.
        var enrollment = await client.GetFromJsonAsync<EnrollmentRecordDto>($"/api/dpc/enrollment/{payload.EnrollmentToken}");
        if (enrollment == null)
            return false;

        var (offlineEmiAmount, offlineDueDateText, offlineSupportMessage) = BuildOfflineEmiDefaults(enrollment);

        var enrollmentInfo = new EnrollmentInfo
        {
            DeviceEnrollmentId = enrollment.DeviceEnrollmentId,
            RetailerId = enrollment.RetailerId,
            RetailerName = enrollment.RetailerName,
            RetailerPhone = enrollment.RetailerPhone,
            CustomerId = enrollment.CustomerName,
            RegisteredMobileNumber = enrollment.MobileNumber,
            Imei1 = enrollment.Imei1,
            Imei2 = enrollment.Imei2,
            OfflineUnlockCode = BuildUnlockCode(enrollment),
            OfflineEmiAmount = offlineEmiAmount,
            OfflineDueDateText = offlineDueDateText,
            OfflineSupportMessage = offlineSupportMessage,
            LoanId = enrollment.LoanId,
            RecoveryEmail = enrollment.RecoveryEmail,
            FrpUserId = enrollment.FrpUserId,
            EnrolledAtUtc = DateTime.UtcNow,
            IsReEnrollment = false
        };

        // Saved before the permission and FRP steps. If those steps throw, the enrollment stays
        // saved, and the next call returns true early.
        await _devicePolicyService.SaveEnrollmentInfoAsync(enrollmentInfo);

        await _devicePolicyService.EnsureCoreRuntimePermissionsAsync();

        if (!string.IsNullOrWhiteSpace(enrollment.FrpUserId))
        {
            await _devicePolicyService.ConfigureFrpPolicyAsync(
                enrollment.FrpUserId,
                enrollment.RecoveryEmail,
                enrollment.RetailerName);
        }

        return true;
    }

    private static (decimal OfflineEmiAmount, string OfflineDueDateText, string OfflineSupportMessage) BuildOfflineEmiDefaults(EnrollmentRecordDto enrollment)
    {
        var loanDetails = enrollment.LoanDetails;
        // The amount is the next actionable EMI if positive, else the loan's ActualEmiAmount if
        // positive, else zero. For example, a next EMI of 0 with an actual EMI of 2500 gives 2500.
        // The due date is the next EMI's date, falling back to the first EMI date.
        var currentEmi = LoanEmiScheduleCalculator.GetNextActionableEmi(loanDetails);
        var fallbackEmiAmount = currentEmi?.Amount > 0
            ? currentEmi.Amount
            : loanDetails?.ActualEmiAmount > 0
                ? loanDetails.ActualEmiAmount
                : decimal.Zero;
        var fallbackDueDate = currentEmi?.DueDate ?? loanDetails?.FirstEmiDate;
        var customerName = string.IsNullOrWhiteSpace(enrollment.CustomerName)
            ? "customer"
            : enrollment.CustomerName.Trim();

        // Invariant culture gives a two-digit day, an English three-letter month and a four-digit
        // year. With no date at all, the fixed text is used instead.
        var offlineDueDateText = fallbackDueDate?.ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "Dealer action required";
        // Only a positive amount gives the message that names the customer; zero gives the fixed
        // fallback text.
        var offlineSupportMessage = fallbackEmiAmount > decimal.Zero
            ? $"EMI payment for {customerName} is pending."
            : "EMI payment pending hai. Device unlock karne ke liye dealer se sampark karein.";

        return (fallbackEmiAmount, offlineDueDateText, offlineSupportMessage);
    }

    private static string BuildUnlockCode(EnrollmentRecordDto enrollment)
    {
        // Joins the four fields with "|"; string.Join turns null fields into empty strings.
        var seed = string.Join("|",
            enrollment.DeviceEnrollmentId,
            enrollment.Imei1,
            enrollment.Imei2,
            enrollment.MobileNumber);

        // When all four fields are blank the seed is only separators, and no unlock code is
        // produced.
        if (string.IsNullOrWhiteSpace(seed.Replace("|", "", StringComparison.Ordinal)))
            return "";

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        // Takes the first four hash bytes as a uint in machine byte order. The remainder after
        // dividing by 900000 is 0 to 899999, so adding 100000 always gives six digits. For
        // example, 1234567 % 900000 = 334567, and adding 100000 gives 434567.
        var numeric = BitConverter.ToUInt32(hash, 0) % 900000 + 100000;
        return numeric.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}

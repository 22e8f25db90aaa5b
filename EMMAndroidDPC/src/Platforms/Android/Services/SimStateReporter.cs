/*
 * Builds and sends a SIM state report for the enrolled device. ReportAsync creates the policy,
 * provisioning and backend services and reads the enrollment and provisioning token. It stops when
 * the device has no enrollment id, and otherwise sends the request from BuildRequest. BuildRequest
 * collects the phone number and carrier from TelephonyManager and from the first active
 * subscription, using the first non-blank value in a fixed order. It hashes the available SIM
 * identity fields into a SHA-256 base64url string, so raw identifiers such as the ICCID are not
 * put in the request. Values behind the phone-state permission are read only when that permission
 * is granted; otherwise they stay empty. Every read is guarded, so missing data gives empty fields
 * rather than an exception.
 */
using Android.Content;
using Android.Provider;
using Android.Telephony;
using EMM.AndroidDPC.Platforms.Android.Services;
using EMM.AndroidDPC.Models;
using EMM.AndroidDPC.Models.Provisioning;
using EMM.Shared.Models.Device;
using System.Security.Cryptography;
using System.Text;

namespace EMM.AndroidDPC.Platforms.Android.Services;

public static class SimStateReporter
{
    public static async Task ReportAsync(Context context)
    {
        try
        {
            var devicePolicyService = new DevicePolicyService();
            var provisioningService = new ProvisioningService(devicePolicyService);
            var backendApiService = new BackendApiService(devicePolicyService, provisioningService);

            var enrollment = await devicePolicyService.GetEnrollmentInfoAsync();
            var provisioning = await provisioningService.GetProvisioningPayloadAsync();

            // An unenrolled device has nothing to report against, so nothing is sent; a missing
            // provisioning payload only leaves the token empty.
            if (enrollment is null || string.IsNullOrWhiteSpace(enrollment.DeviceEnrollmentId))
                return;

            var request = BuildRequest(
                context,
                enrollment.DeviceEnrollmentId,
                provisioning?.EnrollmentToken ?? "");

            await backendApiService.ReportSimStateAsync(request);
        }
        catch
        {
            // System broadcast receivers should never crash the DPC process.
        }
    }

    /// <summary>
    /// Always returns a request carrying the enrollment id, token and timestamp; if any read below
    /// throws, the fields not yet set keep their empty defaults.
    /// </summary>
    public static SimStateReportRequest BuildRequest(
        Context context,
        string enrollmentId,
        string token)
    {
        var request = new SimStateReportRequest
        {
            DeviceEnrollmentId = enrollmentId,
            EnrollmentToken = token,
            ReportedAtUtc = DateTime.UtcNow
        };

        try
        {
            var telephony = context.GetSystemService(Context.TelephonyService) as TelephonyManager;
            var subscription = ReadActiveSubscription(context);

            // Prefers the line number from TelephonyManager and falls back to the subscription's
            // number.
            request.PhoneNumber = Clean(FirstNonEmpty(
                ReadLineNumber(context, telephony),
                subscription.PhoneNumber));

            // Order of preference: network operator, SIM operator, subscription carrier name, then
            // display name.
            request.CarrierName = Clean(FirstNonEmpty(
                telephony?.NetworkOperatorName,
                telephony?.SimOperatorName,
                subscription.CarrierName,
                subscription.DisplayName));

            request.SubscriptionId = subscription.SubscriptionId;
            request.SlotIndex = subscription.SlotIndex;

            // Blank parts are dropped before joining, so parts "A", "", "B" join to "A|B". The
            // hash therefore changes whenever a field becomes readable or unreadable, such as
            // after a permission change, and not only when the SIM changes.
            var identityParts = new[]
            {
                ReadSimSerial(context, telephony),
                telephony?.SimOperator,
                telephony?.SimCountryIso,
                subscription.SubscriptionId,
                subscription.SlotIndex,
                subscription.IccId,
                subscription.CarrierName,
                subscription.DisplayName
            };

            request.SimSerialHash = Hash(string.Join("|", identityParts.Where(part => !string.IsNullOrWhiteSpace(part))));
        }
        catch
        {
        }

        return request;
    }

    /// <summary>
    /// Returns empty without the phone permission or a manager, and also when the platform throws
    /// on access.
    /// </summary>
    private static string ReadLineNumber(Context context, TelephonyManager? manager)
    {
        if (!HasPhonePermission(context) || manager is null)
            return "";

        try
        {
            return manager.Line1Number ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Same guards as ReadLineNumber; newer Android versions may throw or return nothing here, and
    /// both cases give empty.
    /// </summary>
    private static string ReadSimSerial(Context context, TelephonyManager? manager)
    {
        if (!HasPhonePermission(context) || manager is null)
            return "";

        try
        {
            return manager.SimSerialNumber ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Below Android M permissions are granted at install time, so the check is skipped; on newer
    /// versions either of the two phone permissions is enough.
    /// </summary>
    private static bool HasPhonePermission(Context context)
    {
        if (global::Android.OS.Build.VERSION.SdkInt < global::Android.OS.BuildVersionCodes.M)
            return true;

        return context.CheckSelfPermission(global::Android.Manifest.Permission.ReadPhoneState) == global::Android.Content.PM.Permission.Granted
            || context.CheckSelfPermission(global::Android.Manifest.Permission.ReadPhoneNumbers) == global::Android.Content.PM.Permission.Granted;
    }

    /// <summary>
    /// Only the first active subscription is read, so on a dual-SIM device the second SIM's details
    /// do not appear in the report.
    /// </summary>
    private static SimSnapshot ReadActiveSubscription(Context context)
    {
        if (!HasPhonePermission(context))
            return new SimSnapshot();

        try
        {
            var manager = SubscriptionManager.From(context);
            var subscriptions = manager?.ActiveSubscriptionInfoList;
            if (subscriptions is null || subscriptions.Count == 0)
                return new SimSnapshot();

            var active = subscriptions[0];
            return new SimSnapshot
            {
                PhoneNumber = Clean(active.Number),
                CarrierName = Clean(active.CarrierName?.ToString()),
                DisplayName = Clean(active.DisplayName?.ToString()),
                IccId = Clean(active.IccId),
                SubscriptionId = active.SubscriptionId.ToString(),
                SlotIndex = active.SimSlotIndex.ToString()
            };
        }
        catch
        {
            return new SimSnapshot();
        }
    }

    /// <summary>
    /// Returns the first non-blank value as is; callers trim it with Clean.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value!;
        }

        return "";
    }

    private static string Clean(string? value)
    {
        return value?.Trim() ?? "";
    }

    /// <summary>
    /// Blank input returns empty rather than the hash of an empty string. Otherwise the 32-byte
    /// SHA-256 digest becomes 44 base64 characters; trimming the single '=' and swapping '+' and
    /// '/' for '-' and '_' gives a 43-character URL-safe string.
    /// </summary>
    private static string Hash(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Every field defaults to empty, so the failure paths can return a new instance and callers
    /// read fields without null checks.
    /// </summary>
    private sealed class SimSnapshot
    {
        public string PhoneNumber { get; set; } = "";
        public string CarrierName { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string IccId { get; set; } = "";
        public string SubscriptionId { get; set; } = "";
        public string SlotIndex { get; set; } = "";
    }
}

/*
 * Handles incoming SMS and acts on two fixed phrases sent from the enrolled retailer's number.
 * Enrolment is checked first: without enrollment info every message is ignored. The sender is
 * matched by its last ten digits against the stored retailer phone. A lock phrase applies the EMI
 * restrictions with the current lock info, or with info built from the offline enrollment values,
 * and then reports the locked state to the backend. An unlock phrase opens OfflineUnlockActivity.
 * Only the first matching message in a broadcast is acted on. All work runs on a background task
 * under GoAsync, and every exception is swallowed.
 */
using Android.App;
using Android.Content;
using Android.Provider;
using EMM.AndroidDPC.Platforms.Android.Services;

namespace EMM.AndroidDPC.Platforms.Android.Receivers;

[BroadcastReceiver(
    Name = "com.velreria.dpc.OfflineSmsCommandReceiver",
    Enabled = true,
    Exported = true,
    Permission = "android.permission.BROADCAST_SMS")]
[IntentFilter(new[] { Telephony.Sms.Intents.SmsReceivedAction }, Priority = 999)]
public class OfflineSmsCommandReceiver : BroadcastReceiver
{
    // Matched as substrings, ignoring case, so extra text around the phrase still triggers the
    // command.
    private const string LockCommand = "VELRERIA LOCK ME";
    private const string UnlockCommand = "VELRERIA UNLOCK ME";

    public override void OnReceive(Context? context, Intent? intent)
    {
        if (context is null || intent is null)
            return;

        var pendingResult = GoAsync();
        _ = Task.Run(async () =>
        {
            try
            {
                var service = new DevicePolicyService();
                // Reads the stored enrollment, which supplies the retailer phone used to check
                // each sender; without it the message cannot be checked and is ignored.
                var enrollment = await service.GetEnrollmentInfoAsync();
                if (enrollment is null)
                    return;

                // A long SMS can arrive as several parts, and each part is checked on its own.
                var messages = Telephony.Sms.Intents.GetMessagesFromIntent(intent);
                foreach (var message in messages)
                {
                    var body = Normalize(message?.MessageBody);
                    // Example: a sender "+91 12345 67890" becomes digits "911234567890" and then
                    // "1234567890", which matches a stored dealer phone of "01234567890".
                    if (!IsKnownDealer(Last10(DigitsOnly(message?.OriginatingAddress)), enrollment.RetailerPhone))
                        continue;

                    // Lock is tested before unlock, so a body containing both phrases locks.
                    if (body.Contains(LockCommand, StringComparison.OrdinalIgnoreCase))
                    {
                        await ApplyOfflineRestrictionAsync(service, enrollment);
                        await ReportProtectionStateAsync(
                            service,
                            enrollment,
                            isLocked: true,
                            "offline-sms",
                            "Dealer SMS lock command");
                        // Stops after the first command so later parts of the same broadcast are
                        // not acted on.
                        break;
                    }

                    if (body.Contains(UnlockCommand, StringComparison.OrdinalIgnoreCase))
                    {
                        OfflineUnlockActivity.Open(context);
                        break;
                    }
                }
            }
            catch
            {
                // Never throw from the receiver; Android can disable repeated failures.
            }
            finally
            {
                pendingResult?.Finish();
            }
        });
    }

    // Uses the current lock info when one exists and otherwise builds one from enrollment data.
    // Blank offline due date and support text fall back to fixed wording, and the retailer phone
    // is used as the admin phone too.
    private static async Task ApplyOfflineRestrictionAsync(
        DevicePolicyService service,
        EMM.AndroidDPC.Models.EnrollmentInfo enrollment)
    {
        var lockInfo = await service.GetCurrentEmiLockInfoAsync()
            ?? new EMM.AndroidDPC.Models.EmiLockInfo
            {
                CustomerName = enrollment.CustomerId,
                DeviceId = enrollment.DeviceEnrollmentId,
                AgreementNo = enrollment.LoanId,
                EmiAmount = enrollment.OfflineEmiAmount,
                DueDateText = string.IsNullOrWhiteSpace(enrollment.OfflineDueDateText)
                    ? "Dealer action required"
                    : enrollment.OfflineDueDateText,
                RetailerName = enrollment.RetailerName,
                RetailerPhone = enrollment.RetailerPhone,
                AdminPhone = enrollment.RetailerPhone,
                SupportMessage = string.IsNullOrWhiteSpace(enrollment.OfflineSupportMessage)
                    ? "Hindi: EMI payment pending hai. Device unlock karne ke liye dealer se sampark karein."
                    : enrollment.OfflineSupportMessage
            };

        // Forced to true so stored info that was unlocked is still applied as a lock.
        lockInfo.IsLocked = true;
        await service.ApplyEmiRestrictionsAsync(lockInfo);
    }

    // Report failures are swallowed, so a backend or network error never undoes or blocks the lock
    // already applied. The token is sent empty and only the enrollment id identifies the device.
    private static async Task ReportProtectionStateAsync(
        DevicePolicyService service,
        EMM.AndroidDPC.Models.EnrollmentInfo enrollment,
        bool isLocked,
        string source,
        string reason)
    {
        try
        {
            var backend = new BackendApiService(service, new ProvisioningService(service));
            await backend.ReportProtectionStateAsync(new EMM.Shared.Models.Device.ProtectionStateReportRequest
            {
                DeviceEnrollmentId = enrollment.DeviceEnrollmentId,
                EnrollmentToken = "",
                IsLocked = isLocked,
                Source = source,
                Reason = reason,
                ReportedAtUtc = DateTime.UtcNow
            });
        }
        catch
        {
        }
    }

    // Both numbers must be non-empty, so a device with no stored retailer phone rejects every
    // sender.
    private static bool IsKnownDealer(string senderLast10, string dealerPhone)
    {
        var dealerLast10 = Last10(DigitsOnly(dealerPhone));
        return !string.IsNullOrWhiteSpace(senderLast10)
            && !string.IsNullOrWhiteSpace(dealerLast10)
            && string.Equals(senderLast10, dealerLast10, StringComparison.OrdinalIgnoreCase);
    }

    // Line breaks become spaces, so a phrase split across lines in a multi-line SMS can still
    // match.
    private static string Normalize(string? value)
        => (value ?? string.Empty).Trim().Replace("\r", " ").Replace("\n", " ");

    private static string DigitsOnly(string? value)
        => string.IsNullOrWhiteSpace(value) ? "" : new string(value.Where(char.IsDigit).ToArray());

    // Numbers of ten digits or fewer are kept whole, so a short code only matches an identical
    // stored number.
    private static string Last10(string value)
        => value.Length > 10 ? value[^10..] : value;
}

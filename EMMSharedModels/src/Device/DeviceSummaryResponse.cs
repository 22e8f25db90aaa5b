/*
 * Device list row combining enrollment, customer, loan, SIM and protection data with computed
 * display labels and hex color pairs. Callers set the raw fields, and every computed property is
 * recalculated on each read, so changing ProtectionStatus, Status or LoanDetails immediately
 * changes the dependent labels and colors. Protection text is ranked through IsReleased and the
 * Is* status checks. Loan text is ranked through HasLoan, IsReleased and LoanEmiScheduleCalculator
 * results.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using EMM.Shared.Models.Enrollment;

namespace EMM.Shared.Models.Device;

using System;

/// <summary>
/// Under default System.Text.Json settings the get-only computed properties are serialized along
/// with the data, while members marked JsonIgnore stay out of the payload.
/// </summary>
public class DeviceSummaryResponse
{
    public string DeviceEnrollmentId { get; set; } = "";
    public string EnrollmentMethod { get; set; } = "QR";
    public string DeviceOem { get; set; } = "";
    public string OwnerUserId { get; set; } = "";
    public string OwnerUserName { get; set; } = "";
    public string OwnerRole { get; set; } = "";

    public string CustomerName { get; set; } = "";
    public string MobileNumber { get; set; } = "";
    public string Email { get; set; } = "";
    public string LoanId { get; set; } = "";
    public LoanDetailsDto? LoanDetails { get; set; }
    public string RetailerId { get; set; } = "";
    public string RetailerName { get; set; } = "";

    public string RecoveryEmail { get; set; } = "";
    public string FrpUserId { get; set; } = "";

    public string DeviceId { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Model { get; set; } = "";
    public string AndroidVersion { get; set; } = "";
    public string Imei1 { get; set; } = "";
    public string Imei2 { get; set; } = "";

    public bool IsDeviceOwner { get; set; }
    public bool IsAdminActive { get; set; }
    public string AgentMode { get; set; } = "DeviceOwner";
    public bool HasRuntimePermission { get; set; } = true;
    public bool HasNotificationPermission { get; set; } = true;
    public bool HasOverlayPermission { get; set; } = true;
    public bool HasUsageAccessPermission { get; set; } = true;
    public bool HasWriteSettingsPermission { get; set; } = true;
    public bool HasAccessibilityPermission { get; set; }
    public bool IsBatteryUnrestricted { get; set; }
    public string ProtectionStatus { get; set; } = "Pending";
    public string MissingPermissions { get; set; } = "";
    public DateTime? LastHeartbeatAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }

    public string Status { get; set; } = "ACTIVE";
    public bool IsEmiLocked { get; set; }
    public bool HasPendingAutoReminder { get; set; }
    public bool HasPendingAutoLock { get; set; }
    public DateTime? LastAutoReminderQueuedAtUtc { get; set; }
    public DateTime? LastAutoLockQueuedAtUtc { get; set; }
    public bool IsSimChanged { get; set; }
    public DateTime? SimChangedAtUtc { get; set; }
    public string DetectedSimNumber { get; set; } = "";
    public string DetectedSimCarrier { get; set; } = "";
    public string DetectedSimSlot { get; set; } = "";
    public string DetectedSimSignature { get; set; } = "";

    public string StatusBackgroundColor { get; set; } = "#DCFCE7";
    public string StatusTextColor { get; set; } = "#166534";
    /// <summary>
    /// Highlight is a client-side flag; it and the three card styles derived from it are excluded
    /// from JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsHighlighted { get; set; }
    [JsonIgnore]
    public string CardBackgroundColor => IsHighlighted ? "#FFF7ED" : "White";
    [JsonIgnore]
    public string CardStrokeColor => IsHighlighted ? "#F59E0B" : "#DCE6F3";
    [JsonIgnore]
    public double CardStrokeThickness => IsHighlighted ? 2 : 1;
    /// <summary>
    /// Any method other than SAMSUNG_KME (compared case-insensitively), including a blank one, is
    /// shown as custom QR.
    /// </summary>
    public string EnrollmentMethodLabel => string.Equals(EnrollmentMethod, "SAMSUNG_KME", StringComparison.OrdinalIgnoreCase)
        ? "Samsung KME"
        : "Custom QR";
    public string EnrollmentActionLabel => string.Equals(EnrollmentMethod, "SAMSUNG_KME", StringComparison.OrdinalIgnoreCase)
        ? "KME"
        : "QR Code";
    /// <summary>
    /// An unset CreatedAtUtc (the DateTime default) shows "-"; otherwise the format is dd/MM/yyyy
    /// regardless of the current culture.
    /// </summary>
    public string CreatedDateLabel => CreatedAtUtc == default
        ? "-"
        : CreatedAtUtc.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
    /// <summary>
    /// Derives a code by joining enrollment ID, both IMEIs and mobile number with "|" and hashing
    /// the result with SHA-256. The same four values always give the same code, and changing any of
    /// them changes the hash input.
    /// </summary>
    public string UnlockCodeLabel
    {
        get
        {
            var source = string.Join("|", DeviceEnrollmentId, Imei1, Imei2, MobileNumber);
            // If every field is blank or whitespace, the joined string minus its separators is
            // whitespace-only, so "-" is returned instead of a code.
            if (string.IsNullOrWhiteSpace(source.Replace("|", "", StringComparison.Ordinal)))
            {
                return "-";
            }

            var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(source));
            // Reads the first four hash bytes as an unsigned integer in machine byte order, then
            // maps it into 100000–999999. For example, 1234567 % 900000 = 334567, and adding
            // 100000 gives 434567, so the code always has exactly six digits.
            var code = BitConverter.ToUInt32(hash, 0) % 900000 + 100000;
            return code.ToString(CultureInfo.InvariantCulture);
        }
    }
    public string OemDisplay => string.IsNullOrWhiteSpace(DeviceOem) ? Manufacturer : DeviceOem;
    /// <summary>
    /// A blank owner name gives an empty label; a set name with a blank role still yields the name
    /// followed by the separator.
    /// </summary>
    public string OwnershipLabel => string.IsNullOrWhiteSpace(OwnerUserName) ? "" : $"{OwnerUserName} • {OwnerRole}";
    public string AdminActiveLabel => IsAdminActive ? "Admin Active On" : "Admin Active Off";
    public string DeviceOwnerLabel => IsDeviceOwner ? "Device Owner On" : "Device Owner Off";
    public string AdminActiveBackgroundColor => IsAdminActive ? "#DBEAFE" : "#E5E7EB";
    public string AdminActiveTextColor => IsAdminActive ? "#1D4ED8" : "#475569";
    public string DeviceOwnerBackgroundColor => IsDeviceOwner ? "#DCFCE7" : "#E5E7EB";
    public string DeviceOwnerTextColor => IsDeviceOwner ? "#166534" : "#475569";

    /// <summary>
    /// A blank status is treated as Pending for both display and color lookup.
    /// </summary>
    public string ProtectionStatusLabel => string.IsNullOrWhiteSpace(ProtectionStatus) ? "Pending" : ProtectionStatus;
    public bool IsProtectionOffline => string.Equals(ProtectionStatus, "Offline", StringComparison.OrdinalIgnoreCase);
    public bool IsProtectionRestricted => string.Equals(ProtectionStatus, "Restricted", StringComparison.OrdinalIgnoreCase);
    public bool IsProtectionPending => string.Equals(ProtectionStatus, "Pending", StringComparison.OrdinalIgnoreCase);
    public bool IsProtectionNeedsAttention => string.Equals(ProtectionStatus, "Needs Attention", StringComparison.OrdinalIgnoreCase);
    public bool IsProtectionLimited => string.Equals(ProtectionStatus, "Limited Protection", StringComparison.OrdinalIgnoreCase);
    public bool IsAgentMissing => string.Equals(ProtectionStatus, "Agent Missing", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Released if any of three sources says so: the loan details flag, a RELEASED device status,
    /// or a Released protection status. A null LoanDetails contributes false.
    /// </summary>
    public bool IsReleased => (LoanDetails?.IsReleased ?? false)
                              || string.Equals(Status, "RELEASED", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(ProtectionStatus, "Released", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Delegates to the schedule calculator, passing LoanDetails even when it is null.
    /// </summary>
    public bool IsLoanFullyPaid => LoanEmiScheduleCalculator.AreAllEmisPaid(LoanDetails);
    public bool IsProtectionHealthy => string.Equals(ProtectionStatus, "Healthy", StringComparison.OrdinalIgnoreCase)
                                       || string.Equals(ProtectionStatus, "DeviceOwner", StringComparison.OrdinalIgnoreCase);
    public bool ShouldShowProtectionAlert => IsProtectionLimited || IsAgentMissing;
    /// <summary>
    /// Agent Missing takes precedence; the label is empty when neither alert applies, matching
    /// ShouldShowProtectionAlert being false.
    /// </summary>
    public string ProtectionAlertLabel => IsAgentMissing
        ? "Agent Missing / Suspected Uninstall"
        : IsProtectionLimited
            ? "Limited Protection"
            : "";

    /// <summary>
    /// Switches on the displayed label with exact, case-sensitive matching, unlike the Is* checks.
    /// Lowercase "healthy", Needs Attention and any unlisted status therefore fall to the amber
    /// default; the text color switch below uses the same keys.
    /// </summary>
    public string ProtectionStatusBackgroundColor => ProtectionStatusLabel switch
    {
        "DeviceOwner" => "#DCFCE7",
        "Healthy" => "#DCFCE7",
        "Released" => "#E0F2FE",
        "Limited Protection" => "#FEF3C7",
        "Agent Missing" => "#FEE2E2",
        "Restricted" => "#FEE2E2",
        "Offline" => "#FEE2E2",
        "Pending" => "#F1F5F9",
        _ => "#FEF3C7"
    };

    public string ProtectionStatusTextColor => ProtectionStatusLabel switch
    {
        "DeviceOwner" => "#166534",
        "Healthy" => "#166534",
        "Released" => "#0369A1",
        "Limited Protection" => "#92400E",
        "Agent Missing" => "#B91C1C",
        "Restricted" => "#B91C1C",
        "Offline" => "#B91C1C",
        "Pending" => "#475569",
        _ => "#92400E"
    };

    /// <summary>
    /// Checked top to bottom and the first match wins: Agent Missing beats release, and release
    /// beats Limited, Offline, Restricted and the rest. For example, an Offline device whose loan
    /// is released shows the released text. Needs Attention shows the reported missing-permission
    /// text when present, and an unlisted status is echoed back as its label.
    /// </summary>
    public string ProtectionStatusDetail => IsAgentMissing
        ? "Running Agent heartbeat stopped. App may be uninstalled, force-stopped, offline, or restricted by the customer device."
        : IsReleased
            ? "Loan is released. EMI automation and dealer restrictions should remain off for this device."
        : IsProtectionLimited
            ? "Xiaomi/Redmi/POCO running-device mode cannot guarantee uninstall prevention. Use Device Owner for full protection."
            : IsProtectionOffline
                ? "No recent heartbeat. Ask customer to keep internet on."
                : IsProtectionRestricted
                    ? "Device is restricted. EMI lock or security verification may be active."
                    : IsProtectionNeedsAttention && !string.IsNullOrWhiteSpace(MissingPermissions)
                        ? MissingPermissions
                        : IsProtectionNeedsAttention
                            ? "One or more protection permissions need attention."
                            : IsProtectionPending
                                ? "Device setup has not completed yet."
                                : IsProtectionHealthy
                                    ? "Protection heartbeat is healthy."
                                    : ProtectionStatusLabel;

    /// <summary>
    /// A loan counts as present with either captured details or just a non-blank loan ID.
    /// </summary>
    public bool HasLoan => LoanDetails != null || !string.IsNullOrWhiteSpace(LoanId);

    /// <summary>
    /// The order decides the label: no loan, then released, then fully paid, then ID-only, then the
    /// next actionable EMI's overdue or due-today flags. For example, a released loan with an
    /// overdue EMI reads "Loan released".
    /// </summary>
    public string LoanStatusLabel
    {
        get
        {
            if (!HasLoan)
            {
                return "No loan";
            }

            if (IsReleased)
            {
                return "Loan released";
            }

            if (IsLoanFullyPaid)
            {
                return "Loan completed";
            }

            // Reached only when HasLoan was satisfied by LoanId alone, so there is no schedule to
            // inspect.
            if (LoanDetails == null)
            {
                return "Loan ID only";
            }

            var nextActionableEmi = LoanEmiScheduleCalculator.GetNextActionableEmi(LoanDetails);
            if (nextActionableEmi?.IsOverdue == true)
            {
                return "EMI overdue";
            }

            if (nextActionableEmi?.IsDueToday == true)
            {
                return "EMI due today";
            }

            return "Loan active";
        }
    }

    /// <summary>
    /// Keyed on the exact strings returned by LoanStatusLabel, so renaming a label there needs the
    /// same change here and in the text color switch. "No loan" takes the grey default.
    /// </summary>
    public string LoanStatusBackgroundColor => LoanStatusLabel switch
    {
        "EMI overdue" => "#FEE2E2",
        "EMI due today" => "#FEF3C7",
        "Loan released" => "#E0F2FE",
        "Loan completed" => "#DCFCE7",
        "Loan active" => "#ECFDF5",
        "Loan ID only" => "#EFF6FF",
        _ => "#F1F5F9"
    };

    public string LoanStatusTextColor => LoanStatusLabel switch
    {
        "EMI overdue" => "#B91C1C",
        "EMI due today" => "#92400E",
        "Loan released" => "#0369A1",
        "Loan completed" => "#166534",
        "Loan active" => "#166534",
        "Loan ID only" => "#1D4ED8",
        _ => "#475569"
    };

    /// <summary>
    /// Without details, shows the loan ID or a not-captured note; with details, shows the product
    /// name even when an ID is also set.
    /// </summary>
    public string LoanSummaryLabel
    {
        get
        {
            if (LoanDetails == null)
            {
                return string.IsNullOrWhiteSpace(LoanId) ? "Loan not captured" : $"Loan ID: {LoanId}";
            }

            return !string.IsNullOrWhiteSpace(LoanDetails.ProductName)
                ? LoanDetails.ProductName
                : "Product not captured";
        }
    }

    /// <summary>
    /// The property pattern makes a null LoanDetails or a non-positive amount show "-".
    /// </summary>
    public string LoanAmountLabel => LoanDetails is { LoanAmount: > 0 }
        ? FormatMoney(LoanDetails.LoanAmount)
        : "-";

    /// <summary>
    /// Shows EMI amount times count, with a negative count clamped to 0; for example, 2500 and 6
    /// give "Rs. 2,500 x 6".
    /// </summary>
    public string LoanEmiLabel => LoanDetails is { ActualEmiAmount: > 0 }
        ? $"{FormatMoney(LoanDetails.ActualEmiAmount)} x {Math.Max(LoanDetails.NumberOfEmis, 0)}"
        : "-";

    /// <summary>
    /// Formats the calculator's next actionable EMI date in invariant culture, or "-" when it
    /// returns none.
    /// </summary>
    public string LoanNextDueLabel => LoanEmiScheduleCalculator.GetNextActionableEmi(LoanDetails) is { } nextEmi
        ? $"Next EMI: {nextEmi.DueDate.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)}"
        : "Next EMI: -";

    /// <summary>
    /// Counts distinct positive installment numbers among payments, so repeated or zero-numbered
    /// payments add nothing. For example, installments 1, 1, 2 and 0 against 6 EMIs give "Paid:
    /// 2/6".
    /// </summary>
    public string LoanPaidSummaryLabel => LoanDetails is { NumberOfEmis: > 0 }
        ? $"Paid: {LoanDetails.Payments.Where(x => x.InstallmentNumber > 0).Select(x => x.InstallmentNumber).Distinct().Count()}/{LoanDetails.NumberOfEmis}"
        : "Paid: -";

    /// <summary>
    /// Follows the same early order as LoanStatusLabel, then a queued lock before a queued
    /// reminder. With details and nothing queued, it lists the enabled automations; both on gives
    /// "Monitoring: auto lock + auto reminder".
    /// </summary>
    public string LoanAutomationStatusLabel
    {
        get
        {
            if (!HasLoan)
            {
                return "";
            }

            if (IsReleased)
            {
                return "Released";
            }

            if (IsLoanFullyPaid)
            {
                return "Completed - release pending";
            }

            if (HasPendingAutoLock)
            {
                return "Auto lock queued";
            }

            if (HasPendingAutoReminder)
            {
                return "Auto reminder queued";
            }

            if (LoanDetails == null)
            {
                return "Manual EMI control";
            }

            var enabled = new List<string>();
            if (LoanDetails.AutoLockEnabled)
            {
                enabled.Add("auto lock");
            }

            if (LoanDetails.AutoReminderEnabled)
            {
                enabled.Add("auto reminder");
            }

            return enabled.Count > 0
                ? $"Monitoring: {string.Join(" + ", enabled)}"
                : "Manual EMI control";
        }
    }

    /// <summary>
    /// Mirrors the label's order but has no HasLoan check, so queued flags still color the text
    /// when there is no loan. Without details and nothing queued, the result is grey.
    /// </summary>
    public string LoanAutomationStatusTextColor
    {
        get
        {
            if (IsReleased)
            {
                return "#0369A1";
            }

            if (IsLoanFullyPaid)
            {
                return "#166534";
            }

            if (HasPendingAutoLock)
            {
                return "#B91C1C";
            }

            if (HasPendingAutoReminder)
            {
                return "#92400E";
            }

            return LoanDetails?.AutoLockEnabled == true || LoanDetails?.AutoReminderEnabled == true
                ? "#166534"
                : "#475569";
        }
    }

    public string SimStatusLabel => IsSimChanged ? "SIM changed" : "SIM verified";
    public string SimStatusBackgroundColor => IsSimChanged ? "#FEE2E2" : "#DCFCE7";
    public string SimStatusTextColor => IsSimChanged ? "#B91C1C" : "#166534";
    public string SimChangedDateLabel => SimChangedAtUtc?.ToString("dd MMM yyyy HH:mm", CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Shows the detected number only for a changed SIM. Otherwise it shows the carrier when known,
    /// even for an unchanged SIM, or else the no-change note.
    /// </summary>
    public string SimDetailLabel => IsSimChanged && !string.IsNullOrWhiteSpace(DetectedSimNumber)
        ? $"Detected SIM: {DetectedSimNumber}"
        : string.IsNullOrWhiteSpace(DetectedSimCarrier)
            ? "No SIM change reported"
            : DetectedSimCarrier;

    /// <summary>
    /// Non-positive amounts give "-"; others use invariant N0, so 12500 becomes "Rs. 12,500" with
    /// no decimal places.
    /// </summary>
    private static string FormatMoney(decimal amount)
    {
        return amount <= 0 ? "-" : $"Rs. {amount.ToString("N0", CultureInfo.InvariantCulture)}";
    }
}

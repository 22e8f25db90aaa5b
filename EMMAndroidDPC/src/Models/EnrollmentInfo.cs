/*
 * Data carriers for the enrollment record kept on the device, the apps it manages, Factory Reset
 * Protection (FRP) debug details and a saved restore state. EnrollmentInfo holds the retailer
 * contact and the Offline* values. OfflineSmsCommandReceiver uses these to check a dealer SMS
 * sender and to fill a lock screen when no current lock info exists. RestoreState groups a lock
 * flag, optional lock info, FRP identity and the restriction switches, with the time it was saved.
 * Its FRP and restriction parts start as empty objects.
 */
namespace EMM.AndroidDPC.Models;

public class EnrollmentInfo
{
    public string DeviceEnrollmentId { get; set; } = "";
    public string RetailerId { get; set; } = "";
    public string RetailerName { get; set; } = "";
    public string RetailerPhone { get; set; } = "";
    public string CustomerId { get; set; } = "";
    public string RegisteredMobileNumber { get; set; } = "";
    public string Imei1 { get; set; } = "";
    public string Imei2 { get; set; } = "";
    public string OfflineUnlockCode { get; set; } = "";
    /// <summary>
    /// OfflineEmiAmount, OfflineDueDateText and OfflineSupportMessage feed the lock info that
    /// OfflineSmsCommandReceiver builds when no current lock info is available; blank text there is
    /// replaced by fixed fallback wording.
    /// </summary>
    public decimal OfflineEmiAmount { get; set; }
    public string OfflineDueDateText { get; set; } = "";
    public string OfflineSupportMessage { get; set; } = "";
    public string LoanId { get; set; } = "";
    public string RecoveryEmail { get; set; } = "";
    public string FrpUserId { get; set; } = "";
    public DateTime EnrolledAtUtc { get; set; }
    public bool IsReEnrollment { get; set; }
}

public class ManagedAppInfo
{
    public string AppName { get; set; } = "";
    public string PackageName { get; set; } = "";
    public bool IsSystemApp { get; set; }
}

public class FrpDebugInfo
{
    public string FrpUserId { get; set; } = "";
    public string RecoveryEmail { get; set; } = "";
    public string RetailerName { get; set; } = "";
    public bool IsConfigured { get; set; }
    public DateTime ConfiguredAtUtc { get; set; }
    public string LastResultMessage { get; set; } = "";
}

public class RestoreFrpInfo
{
    public string RecoveryEmail { get; set; } = "";

    public string FrpUserId { get; set; } = "";

    public string RetailerName { get; set; } = "";
}

public class RestoreRestrictions
{
    public bool CameraDisabled { get; set; }

    public bool ScreenCaptureDisabled { get; set; }

    public bool FactoryResetBlocked { get; set; }

    public bool SafeBootBlocked { get; set; }

    public bool DebuggingBlocked { get; set; }

    public bool LockTaskMode { get; set; }
}

public class RestoreState
{
    /// <summary>
    /// False means no saved state was located, and the remaining fields then hold their defaults.
    /// </summary>
    public bool Found { get; set; }

    public bool ShouldLockDevice { get; set; }

    public bool IsEmiOverdue { get; set; }

    /// <summary>
    /// Nullable, unlike Frp and Restrictions, so a state can be saved without lock screen details.
    /// </summary>
    public EmiLockInfo? EmiLockInfo { get; set; }

    /// <summary>
    /// Initialised to empty objects so a freshly created state never has null FRP or restriction
    /// parts.
    /// </summary>
    public RestoreFrpInfo Frp { get; set; } = new();

    public RestoreRestrictions Restrictions { get; set; } = new();

    public DateTime SavedAtUtc { get; set; }
}

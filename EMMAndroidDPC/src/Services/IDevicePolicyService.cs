/*
 * Declares the policy surface the agent works through: admin and device-owner checks, device
 * restrictions, reboots, wallpaper and lock-screen text, EMI lock mode, FRP settings, app hiding
 * and suspension, location, reminders, telemetry, and stored enrollment, EMI lock and restore
 * records. Most actions report their outcome as a bool, and stored records come back nullable, so
 * callers must handle null.
 */
using EMM.AndroidDPC.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EMM.AndroidDPC.Services
{
    public interface IDevicePolicyService
    {
        Task<bool> IsAdminActiveAsync();
        Task<bool> IsDeviceOwnerAsync();
        Task<bool> RequestAdminActivationAsync();
        Task<bool> LockDeviceAsync();
        Task<bool> SetCameraDisabledAsync(bool disabled);
        Task<bool> SetScreenCaptureDisabledAsync(bool disabled);
        Task<string> GetDeviceSummaryAsync();
        Task<bool> SetFactoryResetBlockedAsync(bool blocked);
        Task<bool> SetResetOptionsDisabledAsync(bool disabled);
        Task<bool> SetSafeBootBlockedAsync(bool blocked);
        Task<bool> SetDebuggingFeaturesBlockedAsync(bool blocked);
        Task<bool> SetNotificationConfigBlockedAsync(bool blocked);
        Task<bool> SetUsbFileTransferDisabledAsync(bool disabled);
        Task<bool> RebootDeviceAsync();
        /// <summary>
        /// The delay is given in seconds, while ScheduleTestReminderAsync takes its delay in
        /// minutes.
        /// </summary>
        Task<bool> ScheduleRebootWithWarningAsync(
    string message,
    int delaySeconds);

        Task<bool> CancelPendingRebootAsync();
        /// <summary>
        /// The lock info defaults to null, so callers may set the wallpaper without passing EMI
        /// details.
        /// </summary>
        Task<bool> SetGlobalPrinevioWallpaperAsync(EmiLockInfo? info = null);
        Task<bool> ClearWallpaperAsync();
        Task<bool> ClearPasswordPolicyAsync();
        Task<bool> SetLockScreenInfoAsync(string message);

        Task<bool> EnableEmiLockModeAsync();
        Task<bool> DisableEmiLockModeAsync();
        Task<bool> ShowEmiLockScreenAsync();
        Task<bool> ApplyEmiRestrictionsAsync(EmiLockInfo info);
        Task<bool> ClearEmiRestrictionsAsync();
        Task<bool> ReleaseDeviceAsync();
        /// <summary>
        /// Get, save and clear act on the same EmiLockInfo record, and get may return null.
        /// </summary>
        Task<EmiLockInfo?> GetCurrentEmiLockInfoAsync();
        Task SaveCurrentEmiLockInfoAsync(EmiLockInfo info);
        Task ClearCurrentEmiLockInfoAsync();

        /// <summary>
        /// Only the FRP user id is required; the recovery email and retailer name may be null.
        /// </summary>
        Task<bool> ConfigureFrpPolicyAsync(
    string frpUserId,
    string? recoveryEmail,
    string? retailerName);

        Task<bool> ClearFrpPolicyAsync();
        Task<FrpDebugInfo?> GetFrpDebugInfoAsync();

        Task SaveEnrollmentInfoAsync(EnrollmentInfo info);
        Task<EnrollmentInfo?> GetEnrollmentInfoAsync();
        Task ClearEnrollmentInfoAsync();
        Task<string> GenerateDeviceEnrollmentIdAsync();
        /// <summary>
        /// The saved RestoreState is the same type that ApplyRestoreStateAsync accepts, so a stored
        /// state can be passed straight to it.
        /// </summary>
        Task SaveMockRestoreStateAsync(EMM.AndroidDPC.Models.RestoreState state);
        Task<EMM.AndroidDPC.Models.RestoreState?> GetMockRestoreStateAsync();
        Task ClearMockRestoreStateAsync();

        Task<bool> ApplyRestoreStateAsync(EMM.AndroidDPC.Models.RestoreState state);

        Task<List<ManagedAppInfo>> GetInstalledAppsAsync();
        Task<bool> HideAppAsync(string packageName, bool hidden);
        Task<bool> SuspendAppAsync(string packageName, bool suspended);

Task<DeviceLocationInfo?> GetLastKnownLocationAsync();

Task<bool> ShowEmiReminderNowAsync(EmiReminderInfo reminder);
Task<bool> ScheduleTestReminderAsync(EmiReminderInfo reminder, int delayMinutes);

Task<DeviceTelemetryInfo?> GetDeviceTelemetryAsync();

Task<bool> OpenExactAlarmSettingsAsync();
Task<bool> EnsureCoreRuntimePermissionsAsync();

/// <summary>
/// These are synchronous counterparts of IsAdminActiveAsync and IsDeviceOwnerAsync, for callers
/// that cannot await.
/// </summary>
bool IsAdminActive();
bool IsDeviceOwner();

    }
}

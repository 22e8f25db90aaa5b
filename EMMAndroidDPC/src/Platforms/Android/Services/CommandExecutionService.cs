/*
 * Maps a command type string to a device policy action and wraps the outcome in a result record.
 * The type is trimmed and matched against the handler table ignoring case. An unknown type gives a
 * failed result without throwing. A handler exception becomes a failed result whose message
 * carries the exception text. The EMI lock handler builds its lock details from the saved
 * enrolment plus the command's amounts and contacts.
 */
using EMM.AndroidDPC.Models;
using EMM.AndroidDPC.Services;
using EMM.Shared.Models.Protect;

namespace EMM.AndroidDPC.Platforms.Android.Services;

public class CommandExecutionService : ICommandExecutionService
{
    public const string EmiLock = "EMI_LOCK";
    public const string EmiUnlock = "EMI_UNLOCK";
    public const string EmiReminder = "EMI_REMINDER";
    public const string LockDevice = "LOCK_DEVICE";
    public const string HideApp = "HIDE_APP";
    public const string UnhideApp = "UNHIDE_APP";
    public const string SuspendApp = "SUSPEND_APP";
    public const string UnsuspendApp = "UNSUSPEND_APP";
    public const string DisableCamera = "DISABLE_CAMERA";
    public const string EnableCamera = "ENABLE_CAMERA";
    public const string Reboot = "REBOOT";
    public const string ReleaseDevice = "RELEASE_DEVICE";

    /// <summary>
    /// Keys compare ignoring case, so "emi_lock" selects the EMI lock handler. The initializer uses
    /// the indexer, so a repeated key would replace the earlier entry instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, Func<IDevicePolicyService, DeviceCommand, Task<bool>>> Handlers =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [EmiLock] = ApplyEmiLockAsync,
            [EmiUnlock] = (s, _) => s.ClearEmiRestrictionsAsync(),
            [EmiReminder] = (s, c) => s.ShowEmiReminderNowAsync(ToReminder(c)),
            [ProtectCommandTypes.VisibleReminder] = (s, c) => s.ShowEmiReminderNowAsync(ToReminder(c)),
            [LockDevice] = (s, _) => s.LockDeviceAsync(),
            [HideApp] = (s, c) => s.HideAppAsync(c.PackageName, true),
            [UnhideApp] = (s, c) => s.HideAppAsync(c.PackageName, false),
            [SuspendApp] = (s, c) => s.SuspendAppAsync(c.PackageName, true),
            [UnsuspendApp] = (s, c) => s.SuspendAppAsync(c.PackageName, false),
            [DisableCamera] = (s, _) => s.SetCameraDisabledAsync(true),
            [EnableCamera] = (s, _) => s.SetCameraDisabledAsync(false),
            [Reboot] = (s, _) => s.RebootDeviceAsync(),
            [ReleaseDevice] = (s, _) => s.ReleaseDeviceAsync(),
        };

    private readonly IDevicePolicyService _devicePolicyService;

    public CommandExecutionService(IDevicePolicyService devicePolicyService)
    {
        _devicePolicyService = devicePolicyService;
    }

    public async Task<DeviceCommandResult> ExecuteAsync(DeviceCommand command)
    {
        // A null type becomes empty, which matches no handler. For example, " lock_device " trims
        // to "lock_device" and finds LOCK_DEVICE.
        var type = command.Type?.Trim() ?? "";
        // The result carries the trimmed type, not the raw value from the command.
        var result = new DeviceCommandResult { CommandId = command.CommandId, Type = type };

        if (!Handlers.TryGetValue(type, out var handler))
        {
            result.Message = $"Unknown command type: {type}";
        }
        else
        {
            try
            {
                result.Success = await handler(_devicePolicyService, command);
                // A handler returning false gives a "was not applied" message; only exceptions
                // produce the "failed" message with details.
                result.Message = result.Success ? $"{type} executed." : $"{type} was not applied.";
            }
            catch (Exception ex)
            {
                DebugLogger.Log(ex, $"Command {command.CommandId} ({type}) failed");
                result.Message = $"{type} failed: {ex.Message}";
            }
        }

        // Stamped after any handler has run, so it is the completion time in every branch,
        // including unknown types.
        result.ExecutedAtUtc = DateTime.UtcNow;
        return result;
    }

    private static async Task<bool> ApplyEmiLockAsync(IDevicePolicyService service, DeviceCommand command)
    {
        // The command carries the dues; who and which agreement come from the saved enrolment.
        var enrollment = await service.GetEnrollmentInfoAsync();
        // With no saved enrolment the identity fields become empty strings. The retailer phone is
        // also used as the admin phone.
        return await service.ApplyEmiRestrictionsAsync(new EmiLockInfo
        {
            IsLocked = true,
            CustomerName = enrollment?.CustomerId ?? "",
            DeviceId = enrollment?.DeviceEnrollmentId ?? "",
            AgreementNo = enrollment?.LoanId ?? "",
            EmiAmount = command.EmiAmount,
            DueDateText = command.DueDateText,
            RetailerName = command.RetailerName,
            RetailerPhone = command.RetailerPhone,
            AdminPhone = command.RetailerPhone,
            SupportMessage = command.Message,
        });
    }

    /// <summary>
    /// A blank title falls back to "EMI Reminder"; every other field is copied unchanged, including
    /// null message or due date.
    /// </summary>
    private static EmiReminderInfo ToReminder(DeviceCommand command) => new()
    {
        Title = string.IsNullOrWhiteSpace(command.Title) ? "EMI Reminder" : command.Title,
        Message = command.Message,
        RetailerName = command.RetailerName,
        RetailerPhone = command.RetailerPhone,
        DueDateText = command.DueDateText,
        EmiAmount = command.EmiAmount,
    };
}

/*
 * Calls DevicePolicyService and BackendApiService directly, outside the UI, and checks their
 * effects in three places. These are the device-owner state printed by SystemState.Describe, the
 * backend's report log and pending-command queue, and the offline EMI details saved at
 * provisioning. Services are built anew at each use, so whatever a later step reads must have been
 * persisted on the device. The no-loan fallbacks and an unknown command type are covered too.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Android.Locations;
using Android.OS;
using AndroidStandIn;
using EMM.AndroidDPC;
using EMM.AndroidDPC.Models;
using EMM.AndroidDPC.Platforms.Android.Services;
using EMM.Shared.Models.Backend;
using EMM.Shared.Models.Commands;
using EMM.Shared.Models.Device;
using EMM.Shared.Models.Enrollment;
using EMM.Stubs.Backend;

namespace EMM.Tests.App;

public class PolicyAndBackendTests : DeviceTest
{
    private static DevicePolicyService P => new();

    /// <summary>
    /// Awaits the operation, requires it to report success, then requires each expected text in the
    /// state dump. Including the trailing \n pins a value to the end of its line; for example,
    /// "lock task packages: \n" only matches an empty list.
    /// </summary>
    private static async Task Applied(Task<bool> operation, params string[] lines)
    {
        Assert.True(await operation);
        Assert.All(lines, line => Assert.Contains(line, SystemState.Describe()));
    }

    /// <summary>
    /// Only waits for the root page to show the enrolment; the caller must provision first.
    /// </summary>
    private static void Enrol(string id = "DEV-001") => WaitFor(() => Screen.Contains("Enrollment: " + id), "enrolled");

    [Fact]
    public async Task Policy_operations_change_the_device_owner_state()
    {
        // Before provisioning the app is not device owner, so the policy call returns false.
        Assert.False(await P.SetScreenCaptureDisabledAsync(true));
        Provision();
        Enrol();
        var p = P;
        await Applied(p.SetCameraDisabledAsync(true), "camera disabled: True");
        await Applied(p.SetScreenCaptureDisabledAsync(true), "screen capture disabled: True");
        // Four restrictions are turned on, then factory-reset blocking is turned off. The full
        // restrictions line must hold exactly these plus no_network_reset, and it must no longer
        // contain the no_factory_reset that provisioning added.
        Assert.True(await p.SetResetOptionsDisabledAsync(true) && await p.SetSafeBootBlockedAsync(true)
            && await p.SetDebuggingFeaturesBlockedAsync(true) && await p.SetUsbFileTransferDisabledAsync(true));
        await Applied(p.SetFactoryResetBlockedAsync(false), "restrictions: no_debugging_features, no_network_reset, no_safe_boot, no_usb_file_transfer\n");
        await Applied(p.SetNotificationConfigBlockedAsync(true), "features: SecureNotifications, UnredactedNotifications");
        await Applied(p.LockDeviceAsync(), "lock now count: 1");
        await Applied(p.SetLockScreenInfoAsync("Call the dealer"), "lock screen info: Call the dealer");
        await Applied(p.SetGlobalPrinevioWallpaperAsync(), "wallpaper: This device is managed and protected.");
        await Applied(p.ClearPasswordPolicyAsync(), "password quality: Unspecified");
        // Lock mode both lists the app for lock task and disables the status bar; disabling it
        // empties the list and re-enables the status bar.
        await Applied(p.EnableEmiLockModeAsync(), "lock task packages: com.velreria.dpc", "status bar disabled: True");
        await Applied(p.DisableEmiLockModeAsync(), "lock task packages: \n", "status bar disabled: False");

        // Applying EMI restrictions enters lock-task mode, sets the lock-screen info from the
        // retailer name and shows a screen naming the customer. GetCurrentEmiLockInfoAsync reports
        // the device locked until ClearEmiRestrictionsAsync, which also clears the info and the
        // wallpaper.
        await Applied(p.ApplyEmiRestrictionsAsync(new EmiLockInfo { CustomerName = "Asha", EmiAmount = 2084, RetailerName = "Sharma" }),
            "lock task packages: com.velreria.dpc", "info: EMI payment pending. Contact Sharma\n", "Customer: Asha");
        WaitFor(() => Screen.Contains("Customer: Asha"), "lock screen shown");
        Assert.True((await p.GetCurrentEmiLockInfoAsync())!.IsLocked);
        await Applied(p.ClearEmiRestrictionsAsync(), "lock task packages: \n", "lock screen info: \n", "wallpaper: none");
        WaitFor(() => Device.ForegroundActivity is MainActivity, "lock screen closed");
        Assert.Null(await p.GetCurrentEmiLockInfoAsync());

        await Applied(p.ConfigureFrpPolicyAsync("42", null, null), "frp policy: enabled=True accounts=42");
        await Applied(p.ClearFrpPolicyAsync(), "frp policy: none");
        Assert.False((await p.GetFrpDebugInfoAsync())!.IsConfigured);

        await Applied(p.HideAppAsync("com.android.camera2", true), "hidden packages: com.android.camera2");
        await Applied(p.SuspendAppAsync("com.android.dialer", true), "suspended packages: com.android.dialer");
        Assert.Contains(await p.GetInstalledAppsAsync(), a => a is { AppName: "Camera", IsSystemApp: true });
        // A restore with Found set reapplies lock-task mode and re-enables the camera disabled
        // above. A default RestoreState is refused.
        await Applied(p.ApplyRestoreStateAsync(new RestoreState { Found = true, Restrictions = { LockTaskMode = true } }),
            "camera disabled: False", "lock task packages: com.velreria.dpc");
        Assert.False(await p.ApplyRestoreStateAsync(new RestoreState()));

        SystemState.LastKnownLocation = new Location("gps") { Latitude = 28.6, Longitude = 77.2, Time = 1 };
        var telemetry = (await p.GetDeviceTelemetryAsync())!;
        Assert.Equal((80, "WiFi", SystemState.AndroidId, 28.6), (telemetry.BatteryPercent, telemetry.NetworkType, telemetry.AndroidId, telemetry.Location!.Latitude));
        Assert.True(await p.OpenExactAlarmSettingsAsync());
        Assert.Contains(Device.SentIntents, i => i.Action == "android.settings.REQUEST_SCHEDULE_EXACT_ALARM");

        // A scheduled reboot posts warning notification 3102 and cancelling removes it; the reboot
        // itself is counted in the device state.
        Assert.True(await p.ScheduleRebootWithWarningAsync("Restarting", 60));
        Assert.Contains(Device.Notifications, n => n.Id == 3102);
        Assert.True(await p.CancelPendingRebootAsync());
        Assert.DoesNotContain(Device.Notifications, n => n.Id == 3102);
        await Applied(p.RebootDeviceAsync(), "reboot count: 1");
        // Release drops device ownership and clears hidden packages and user restrictions.
        await Applied(p.ReleaseDeviceAsync(), "device owner: none", "hidden packages: \n", "user restrictions: \n");
        await p.ClearEnrollmentInfoAsync();
        Assert.Null(await p.GetEnrollmentInfoAsync());
    }

    /// <summary>
    /// Builds a fresh API service on fresh policy and provisioning services. No base URL is passed
    /// here, and every call fails until Provision has run.
    /// </summary>
    private BackendApiService Api => new(P, new ProvisioningService(P));

    /// <summary>
    /// Runs the seven report calls one after another for one enrolment id and returns their results
    /// in order. commandId defaults to "none" when no real command exists.
    /// </summary>
    private async Task<bool[]> PostAll(string id, string commandId = "none") =>
    [
        await Api.SendHeartbeatAsync(new DeviceHeartbeatRequest { DeviceEnrollmentId = id }),
        await Api.RegisterDeviceAsync(new RegisterDeviceRequest { DeviceEnrollmentId = id }),
        await Api.RegisterPushTokenAsync(new RegisterPushTokenRequest { DeviceEnrollmentId = id }),
        await Api.SendCommandResultAsync(new CommandResultRequest { DeviceEnrollmentId = id, CommandId = commandId }),
        await Api.ReportSimStateAsync(new SimStateReportRequest { DeviceEnrollmentId = id }),
        await Api.ReportPaymentAsync(new PaymentReportedRequest { DeviceEnrollmentId = id }),
        await Api.ReportProtectionStateAsync(new ProtectionStateReportRequest { DeviceEnrollmentId = id }),
    ];

    [Fact]
    public async Task Backend_calls_succeed_and_are_reported()
    {
        Provision();
        var command = Backend.QueueCommand("DEV-001", "LOCK_DEVICE");
        // The queued command is the only pending one. Once its result is posted, the queue is
        // empty.
        Assert.Equal(command.CommandId, Assert.Single(await Api.GetPendingCommandsAsync("DEV-001")).CommandId);
        var before = Backend.Reports.Count;
        Assert.All(await PostAll("DEV-001", command.CommandId), Assert.True);
        var reports = string.Join("\n", Backend.Reports.Skip(before));
        // Each call must leave its own report kind for DEV-001 among the reports written after the
        // count was taken.
        Assert.All(new[] { "heartbeat", "register", "push-token", "command-result", "sim-state", "payment-reported", "protection-state" },
            r => Assert.Contains($"[backend] {r} DEV-001", reports));
        Assert.Empty(await Api.GetPendingCommandsAsync("DEV-001"));
    }

    [Fact]
    public async Task Backend_calls_fail_without_a_payload_or_on_a_server_error()
    {
        // Before Provision every call returns false and fetching pending commands gives an empty
        // list. After it, an id the backend doesn't know, DEV-999, fails in the same way.
        Assert.All(await PostAll("DEV-001"), Assert.False);
        Assert.Empty(await Api.GetPendingCommandsAsync("DEV-001"));
        Provision();
        Assert.All(await PostAll("DEV-999"), Assert.False);
        Assert.Empty(await Api.GetPendingCommandsAsync("DEV-999"));
    }

    [Fact]
    public async Task Provisioning_saves_the_offline_emi_and_unlock_code()
    {
        Provision();
        Enrol();
        // Reads the first sample enrolment with the web JSON options (camelCase names) and
        // computes the next EMI with the same shared calculator. The stored amount, due date in
        // dd-MMM-yyyy invariant form, support message and unlock code must all match it.
        var record = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample-data.json")))!["enrollments"]![0]
            .Deserialize<DeviceSummaryResponse>(JsonSerializerOptions.Web)!;
        var emi = LoanEmiScheduleCalculator.GetNextActionableEmi(record.LoanDetails)!;
        var info = (await P.GetEnrollmentInfoAsync())!;
        Assert.Equal((emi.Amount, emi.DueDate.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture), "EMI payment for Asha Verma is pending.", record.UnlockCodeLabel),
            (info.OfflineEmiAmount, info.OfflineDueDateText, info.OfflineSupportMessage, info.OfflineUnlockCode));
    }

    [Fact]
    public async Task Provisioning_without_a_loan_saves_the_fallbacks()
    {
        // A minimal data file with one enrolment and no loan, served by a separate backend whose
        // URL goes into the extras instead of the base class's.
        var data = Path.Combine(Device.DataFolder, "data.json");
        File.WriteAllText(data, """{"enrollments":[{"deviceEnrollmentId":"DEV-009","enrollmentToken":"TOKEN-009","mobileNumber":"9000000009"}]}""");
        var backend = await BackendServer.StartAsync(data, 0);
        var extras = new PersistableBundle();
        extras.PutString("enrollmentToken", "TOKEN-009");
        extras.PutString("deviceEnrollmentId", "DEV-009");
        extras.PutString("apiBaseUrl", backend.BaseUrl);
        Device.ProvisioningComplete(extras);
        Enrol("DEV-009");
        // The backend is stopped before reading, so the fallbacks come from the app's stored
        // enrolment: a zero amount, the dealer-action due text and the fallback message.
        await backend.StopAsync();
        var info = (await P.GetEnrollmentInfoAsync())!;
        Assert.Equal((0m, "Dealer action required"), (info.OfflineEmiAmount, info.OfflineDueDateText));
        Assert.StartsWith("EMI payment pending hai.", info.OfflineSupportMessage);
    }

    [Fact]
    public async Task Unknown_command_type_fails_naming_the_type()
    {
        // No provisioning is needed here: an unknown type fails, and its message names the type.
        var result = await new CommandExecutionService(P).ExecuteAsync(new DeviceCommand { Type = "SELF_DESTRUCT" });
        Assert.False(result.Success);
        Assert.Contains("SELF_DESTRUCT", result.Message);
    }
}

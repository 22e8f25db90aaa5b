/*
 * Checks the EMI lock flow end to end: a queued command running once on a poll, and the lock
 * activity holding the device in lock-task mode until an unlock command. It also covers the lock
 * page shown inside MainActivity and recovery after a simulated process restart. Lock and unlock
 * commands are queued on the backend and also announced by push. Lock state is read from the
 * device owner's lock-task package list in SystemState.
 */
using Android.Content;
using AndroidStandIn;
using EMM.AndroidDPC;

namespace EMM.Tests.App;

public class LockTests : DeviceTest
{
    /// <summary>
    /// True while the app's package is in the lock-task package list, which is how these tests tell
    /// that lock-task mode is on.
    /// </summary>
    private static bool LockMode => SystemState.Describe().Contains("lock task packages: " + Device.PackageName);

    /// <summary>
    /// The lock page lives in MainActivity and is told apart from EmiLockActivity by the
    /// restriction title and the EMI amount.
    /// </summary>
    private static bool LockPageShown => Device.ForegroundActivity is MainActivity && Screen.Contains("Device Temporarily Restricted") && Screen.Contains("₹ 2,084");

    /// <summary>
    /// Queues the command for DEV-001 and sends a push that names only its type, so the app reaches
    /// the command through the backend.
    /// </summary>
    private void Push(string commandType)
    {
        Backend.QueueCommand("DEV-001", commandType);
        Device.PushMessage(new Dictionary<string, string> { ["commandType"] = commandType });
    }

    private void Lock()
    {
        Provision();
        Push("EMI_LOCK");
        WaitFor(() => Device.ForegroundActivity is EmiLockActivity && Screen.Contains("₹ 2,084"), "the lock activity shows the EMI");
    }

    [Fact]
    public void Queued_command_runs_on_the_next_alarm_poll_once()
    {
        Provision();
        var command = Backend.QueueCommand("DEV-001", "DISABLE_CAMERA");
        Device.FireDueAlarms(all: true);
        WaitFor(() => Reported($"command-result DEV-001 {command.CommandId} DISABLE_CAMERA success=True"), "the result is reported");
        Assert.Contains("camera disabled: True", SystemState.Describe());

        // After the result is reported, a second poll must add a heartbeat but no second report
        // naming the command id. A command runs once even though polling continues.
        var heartbeats = Backend.Reports.Count(r => r.Contains("heartbeat"));
        Device.FireDueAlarms(all: true);
        WaitFor(() => Backend.Reports.Count(r => r.Contains("heartbeat")) > heartbeats, "a second poll runs");
        Assert.Single(Backend.Reports, r => r.Contains(command.CommandId));
    }

    // Below API 33 the clear receiver can't be registered not-exported: another app's clear broadcast must not reach it either.
    [Theory]
    [InlineData(34)]
    [InlineData(32)]
    public void Emi_lock_activity_holds_the_device_until_the_unlock_command(int sdkInt)
    {
        // The API level is set before provisioning, so every registration the app makes sees it.
        Device.SetBuild(sdkInt);
        Lock();
        Assert.Contains("Retailer: Sharma Mobiles", Screen);
        Assert.True(LockMode);
        // Neither Back nor a clear broadcast sent as another package may take EmiLockActivity out
        // of the front.
        Device.Back();
        Device.SendBroadcast(new Intent("com.velreria.dpc.CLEAR_EMI_LOCK"), "com.example.other");
        Device.WaitIdle();
        Assert.IsType<EmiLockActivity>(Device.ForegroundActivity);

        Device.Tap("Call Dealer");
        WaitFor(() => Device.SentIntents.Any(i => i.Data?.ToString() == "tel:+91 98100 12345"), "the dialler is asked to call the dealer");
        // The paid button shows a toast and reports the payment with source dpc-emi-lock. The lock
        // page reports dpc-emi-lock-page, so the source tells the two screens apart.
        Device.Tap("I Have Paid - Refresh Status");
        WaitFor(() => Device.Toasts.Contains("Dealer has been notified."), "the payment toast");
        Assert.True(Reported("payment-reported DEV-001 source=dpc-emi-lock"));

        // The unlock command must both close the lock activity and end lock-task mode.
        Push("EMI_UNLOCK");
        WaitFor(() => Device.ForegroundActivity is MainActivity, "the clear broadcast closes the lock");
        Assert.False(LockMode);
    }

    [Fact]
    public void Emi_lock_page_reports_payment_and_debug_clear_returns_to_the_root_page()
    {
        Lock();
        // Reopens MainActivity with the open_emi_lock extra. ClearTop together with SingleTop asks
        // Android to reuse a running MainActivity rather than stack another one.
        Device.StartActivity(new Intent(Device.Application!, typeof(MainActivity)).PutExtra("open_emi_lock", true)
            .AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop));
        WaitFor(() => LockPageShown, "the EMI lock page shows the lock");

        Device.Tap("I Have Paid");
        WaitFor(() => Device.Dialogs.Any(d => d is { Title: "Payment Status", Message: "Dealer has been notified." }), "the payment dialog");
        Assert.True(Reported("payment-reported DEV-001 source=dpc-emi-lock-page"));

        // Tap's result is asserted true, so the debug button must be found. Clearing must end
        // lock-task mode and delete the saved lock JSON from emi_dpc_prefs.
        Assert.True(Device.Tap("Debug: Clear Restrictions"));
        WaitFor(() => Screen.Contains("Enrollment: DEV-001"), "the managed root page is back");
        Assert.False(LockMode);
        Assert.Null(Device.Application!.GetSharedPreferences("emi_dpc_prefs", FileCreationMode.Private)!.GetString("emi_lock_json", null));
    }

    // The process restarts (reboot or app update): services, alarms and activities go; data, device owner and grants stay.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Restart_resumes_background_work_and_reopens_only_a_saved_lock(bool locked)
    {
        if (locked) Lock(); else Provision();
        // Boot on the same data folder starts a new process. What survives a restart is
        // snapshotted here and restored by hand below, and the report count marks where the
        // restart's reports begin.
        var (owner, admins, grants, reports) = (SystemState.DeviceOwnerPackage, SystemState.ActiveAdmins.ToList(), Device.GrantedPermissions.ToList(), Backend.Reports.Count);
        Device.Boot(Device.DataFolder);
        InstallApp();
        SystemState.DeviceOwnerPackage = owner;
        SystemState.ActiveAdmins.UnionWith(admins);
        Device.GrantedPermissions.UnionWith(grants);
        // A SIM added after the restart gives the test a SIM report from the restarted app to wait
        // for.
        Device.Sims.Add(new SimCard("9876543210", "Jio", IccId: "8991000001"));

        (locked ? (Action)Device.PackageReplaced : Device.BootCompleted)();
        WaitFor(() => Reported("sim-state DEV-001 phone=9876543210 carrier=Jio"), "the SIM is reported");
        Device.WaitIdle();
        Assert.Contains(Backend.Reports.Skip(reports), r => r.Contains("heartbeat DEV-001"));
        Assert.Contains("com.velreria.dpc.DpcKeepAliveService", Device.RunningServices);
        Assert.NotEmpty(Device.Alarms);
        // Only a lock saved before the restart reopens the lock page; without one, no MainActivity
        // may be started.
        if (locked)
            WaitFor(() => LockPageShown, "the EMI lock page is reopened");
        else
            Assert.DoesNotContain(Device.Activities, a => a is MainActivity);
    }
}

/*
 * Drives the offline SMS commands and the offline unlock screen. A lock SMS from the dealer's
 * number applies the EMI lock, and an unlock SMS opens OfflineUnlockActivity. Only the code stored
 * at provisioning unlocks the device, which clears lock-task mode and the saved lock. EnterCode
 * types into the screen and taps the unlock button, and fails the test if either step finds
 * nothing.
 */
using AndroidStandIn;
using EMM.AndroidDPC;
using EMM.AndroidDPC.Platforms.Android;
using EMM.Shared.Models.Device;

namespace EMM.Tests.App;

public class SmsAndUnlockTests : DeviceTest
{
    /// <summary>
    /// Text shown for any rejected entry, whether the code is wrong or none is stored.
    /// </summary>
    private const string Invalid = "Invalid unlock code. Contact your dealer.";

    // The sample record's code, as the shared library labels it.
    private static readonly string Code = new DeviceSummaryResponse
    {
        DeviceEnrollmentId = "DEV-001", Imei1 = "356938035643809", Imei2 = "356938035643817", MobileNumber = "9876543210",
    }.UnlockCodeLabel;

    private void EnterCode(string code)
    {
        Assert.True(Device.Type(code));
        Assert.True(Device.Tap("Unlock Device"));
        Device.WaitIdle();
    }

    // The dealer's number "+91 98100 12345" matches on its last ten digits.
    [Theory]
    [InlineData("+919810012345", true)]
    [InlineData("09810012345", true)]
    [InlineData("9810012345", true)]
    [InlineData("9810012346", false)]
    [InlineData("", false)]
    public void Lock_sms_applies_the_offline_restriction_only_from_the_dealer(string sender, bool applies)
    {
        Provision();
        Device.ReceiveSms(sender, "VELRERIA LOCK ME");
        Device.WaitIdle();
        // The rejected rows must leave no lock activity and no protection-state report of any
        // kind.
        if (applies)
            WaitFor(() => Device.ForegroundActivity is EmiLockActivity && Reported("protection-state DEV-001 locked=True source=offline-sms"),
                "the lock shows and is reported");
        else
            Assert.False(Device.ForegroundActivity is EmiLockActivity || Reported("protection-state"));
    }

    [Fact]
    public void Unlock_sms_opens_offline_unlock_which_takes_only_the_right_code()
    {
        Provision();
        Device.ReceiveSms("+919810012345", "VELRERIA LOCK ME");
        WaitFor(() => Device.ForegroundActivity is EmiLockActivity, "the lock shows");
        Device.ReceiveSms("+919810012345", "VELRERIA UNLOCK ME");
        WaitFor(() => Device.ForegroundActivity is OfflineUnlockActivity, "the unlock screen opens");

        EnterCode("111111");
        Assert.Contains(Invalid, Screen);

        // The right code is typed with " - " after its third character, so the check must ignore
        // those separators; a code "abcdef" goes in as "abc - def".
        EnterCode($"{Code[..3]} - {Code[3..]}");
        WaitFor(() => Device.Toasts.Contains("Device unlocked."), "the unlock toast");
        WaitFor(() => Reported("protection-state DEV-001 locked=False"), "the unlock is reported");
        WaitFor(() => Device.ForegroundActivity is MainActivity, "the unlock and lock screens close");
        // Unlocking must end lock-task mode, re-enable the status bar and delete the saved lock
        // JSON.
        Assert.Contains("lock task packages: \nstatus bar disabled: False", SystemState.Describe());
        Assert.Null(Device.Application!.GetSharedPreferences("emi_dpc_prefs", Android.Content.FileCreationMode.Private)!.GetString("emi_lock_json", null));
    }

    [Fact]
    public void Without_a_stored_code_every_entry_is_rejected()
    {
        // Opened directly on an unprovisioned device, so no code is stored. Both an empty entry
        // and the sample code are rejected, and no toast appears.
        Device.StartActivity(typeof(OfflineUnlockActivity));
        foreach (var entry in new[] { "", Code })
        {
            EnterCode(entry);
            Assert.Contains(Invalid, Screen);
            Assert.IsType<OfflineUnlockActivity>(Device.ForegroundActivity);
        }

        Assert.Empty(Device.Toasts);
    }
}

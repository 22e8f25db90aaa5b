/*
 * Covers first start and provisioning: the root page before enrolment, a provisioning that
 * registers, reports and applies the first policies, and one the backend refuses.
 */
using AndroidStandIn;
using EMM.AndroidDPC;

namespace EMM.Tests.App;

public class StartAndProvisioningTests : DeviceTest
{
    [Fact]
    public void Start_shows_the_managed_root_page()
    {
        Assert.IsType<MainActivity>(Device.ForegroundActivity);
        Assert.Contains("Enrollment: not enrolled", Screen);
    }

    [Fact]
    public void Provisioning_registers_the_enrolment_and_reports_to_the_backend()
    {
        Provision();

        WaitFor(() => Screen.Contains("Enrollment: DEV-001"), "the root page shows the enrolment");
        // The first heartbeat is checked without waiting, so it must already be sent when
        // Provision's idle wait returns; the push token may come later.
        Assert.True(Reported("heartbeat DEV-001 owner=True"));
        WaitFor(() => Reported("push-token DEV-001 fcm"), "the push token is registered");
        Assert.Contains(Device.Dialogs, d => d.Title == "Provisioning");
        Assert.Contains("no_factory_reset", SystemState.Describe());
        Assert.Contains("frp policy: enabled=True accounts=112233445566778899", SystemState.Describe());
        Assert.Contains("android.permission.READ_PHONE_STATE", Device.GrantedPermissions);
        // The admin extras are also kept as JSON in a separate debug preferences file.
        var debugCopy = Device.Application!.GetSharedPreferences("emm_provisioning_debug", Android.Content.FileCreationMode.Private);
        Assert.Contains("TOKEN-001", debugCopy!.GetString("admin_extras_json", null));
    }

    [Fact]
    public void Provisioning_that_the_backend_refuses_leaves_the_enrolment_unsaved_and_refreshes_the_root_page()
    {
        Provision("TOKEN-404", "DEV-404");

        // After the refusal the app is still device owner, but the enrolment is not saved and
        // nothing is registered.
        WaitFor(() => Screen.Contains("Device owner: Yes"), "the root page shows the device owner");
        Assert.Contains("Enrollment: not enrolled", Screen);
        Assert.False(Reported("register"));
    }
}

using Android.OS;
using AndroidStandIn;
using EMM.AndroidDPC;
using EMM.Stubs.Backend;

namespace EMM.Tests.App;

// The app's tests share one process and the stand-in device: they run one at a time.
[CollectionDefinition("device", DisableParallelization = true)]
public sealed class DeviceCollection
{
}

// Each test gets a fresh device data folder with the app installed and started, and its own backend stand-in.
[Collection("device")]
public abstract class DeviceTest : IAsyncLifetime
{
    protected BackendServer Backend { get; private set; } = null!;

    protected static string Screen => string.Join("\n", Device.ScreenText());

    public async Task InitializeAsync()
    {
        Backend = await BackendServer.StartAsync(Path.Combine(AppContext.BaseDirectory, "sample-data.json"), 0);
        // A new process: MainActivity's static flags start cleared.
        MainActivity.ConsumeOpenEmiLockFlag();
        MainActivity.ConsumeCompleteProvisioningRegistrationFlag();
        MainActivity.ConsumeProvisioningSuccessMessageFlag();
        Device.Boot(Path.Combine(Path.GetTempPath(), "emm-tests", Guid.NewGuid().ToString("N")));
        InstallApp();
        Device.StartApp();
        Device.LaunchMainActivity();
        Device.WaitIdle();
    }

    public async Task DisposeAsync()
    {
        Device.WaitIdle();
        await Backend.StopAsync();
    }

    protected static void InstallApp()
        => Device.Install(typeof(MainApplication).Assembly, Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));

    // Provisioning as the shell does it: the admin extras carry the token, the enrolment id and the backend's URL.
    protected void Provision(string token = "TOKEN-001", string enrollmentId = "DEV-001")
    {
        var extras = new PersistableBundle();
        extras.PutString("enrollmentToken", token);
        extras.PutString("deviceEnrollmentId", enrollmentId);
        extras.PutString("apiBaseUrl", Backend.BaseUrl);
        Device.ProvisioningComplete(extras);
        Device.WaitIdle(TimeSpan.FromSeconds(20));
    }

    protected bool Reported(string start) => Backend.Reports.Any(r => r.StartsWith("[backend] " + start, StringComparison.Ordinal));

    protected static void WaitFor(Func<bool> condition, string what)
    {
        for (var i = 0; i < 100 && !condition(); i++)
        {
            Device.WaitIdle(TimeSpan.FromSeconds(1));
            Thread.Sleep(50);
        }

        Assert.True(condition(), what);
    }
}

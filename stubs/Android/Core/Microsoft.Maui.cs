// Stand-in for MAUI's Android-only glue: MauiApplication (builds the app) and MauiAppCompatActivity (hosts its window).
using Android.Content;
using Android.OS;
using Android.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui;

public abstract class MauiApplication : Android.App.Application, IPlatformApplication
{
    protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership) { }
    public IServiceProvider Services { get; protected set; } = null!;
    public IApplication Application { get; protected set; } = null!;
    protected abstract MauiApp CreateMauiApp();

    public override void OnCreate()
    {
        AndroidStandIn.MauiSupport.Install();
        Services = CreateMauiApp().Services;
        IPlatformApplication.Current = this;
        Application = Services.GetRequiredService<IApplication>();
        base.OnCreate();
    }
}

/// <summary>
/// Derives from a plain Activity, while MAUI's MauiAppCompatActivity derives from AndroidX
/// AppCompatActivity.
/// </summary>
public class MauiAppCompatActivity : Android.App.Activity
{
    internal IWindow? MauiWindow { get; private set; }

    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        if (MauiWindow is not null)
            return;
        MauiWindow = AndroidStandIn.MauiSupport.CreateWindow(IPlatformApplication.Current
            ?? throw new InvalidOperationException("The MAUI application has not been created."));
        MauiWindow.Created();
    }

    protected override void OnNewIntent(Intent? intent) => base.OnNewIntent(intent);

    protected override void OnResume()
    {
        base.OnResume();
        MauiWindow?.Activated();
        MauiWindow?.Resumed();
    }

    /// <summary>
    /// Raises both Deactivated and Stopped on pause, while MAUI raises Stopped from OnStop instead.
    /// </summary>
    protected override void OnPause()
    {
        MauiWindow?.Deactivated();
        MauiWindow?.Stopped();
        base.OnPause();
    }

    protected override void OnDestroy()
    {
        MauiWindow?.Destroying();
        base.OnDestroy();
    }

    public override void OnBackPressed()
    {
        if (MauiWindow?.BackButtonClicked() != true)
            base.OnBackPressed();
    }
}

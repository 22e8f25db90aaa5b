/*
 * Builds the MAUI app with App as its root and registers one shared DevicePolicyService behind
 * IDevicePolicyService, plus a singleton DpcRuntimeOptions; App resolves the policy service from
 * this container.
 */
using EMM.AndroidDPC.Platforms.Android.Services;
using EMM.AndroidDPC.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;

namespace EMM.AndroidDPC;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        builder.Services.AddSingleton<IDevicePolicyService, DevicePolicyService>();
        builder.Services.AddSingleton<DpcRuntimeOptions>();
        return builder.Build();
    }
}

// Stand-in plumbing for MAUI on this device: main-thread dispatcher, Launcher via ACTION_VIEW intents, window/page handlers and alert dialogs.
using System.Reflection;
using Android.Content;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace AndroidStandIn;

internal static class MauiSupport
{
    private const string DisplayAlertKey = "Microsoft.Maui.Controls.DisplayAlert";

    public static void Install()
    {
        DispatcherProvider.SetCurrent(new MainDispatcher());
        typeof(Launcher).GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [new IntentLauncher()]);
    }

    public static IWindow CreateWindow(IPlatformApplication platformApp)
    {
        var context = new MauiContext(new AlertServices(platformApp.Services));
        var window = platformApp.Application.CreateWindow(new ActivationState(context));
        var handler = new WindowHandler();
        handler.SetMauiContext(context);
        window.Handler = handler;
        return window;
    }

    private sealed class MainDispatcher : IDispatcher, IDispatcherProvider
    {
        public IDispatcher? GetForCurrentThread() => this;
        public bool IsDispatchRequired => !Device.IsMainThread;
        public bool Dispatch(Action action) { Device.Post(action); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action) { Task.Delay(delay).ContinueWith(_ => Device.Post(action)); return true; }
        /// <summary>
        /// Throws instead of returning a timer, unlike the MAUI dispatcher on Android, which
        /// provides dispatcher timers.
        /// </summary>
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException("Dispatcher timers are not part of this stand-in.");
    }

    private sealed class IntentLauncher : ILauncher
    {
        /// <summary>
        /// Reports true for any URI, unlike the MAUI launcher, which checks whether some app can
        /// handle it.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
        /// <summary>
        /// Opens no file and gives false, where MAUI would hand the file to another app.
        /// </summary>
        public Task<bool> OpenAsync(OpenFileRequest request) => Task.FromResult(false);
        public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);

        public Task<bool> OpenAsync(Uri uri)
        {
            var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(uri.OriginalString));
            intent.AddFlags(ActivityFlags.NewTask);
            Android.App.Application.Context.StartActivity(intent);
            return Task.FromResult(true);
        }
    }

    private sealed class AlertServices(IServiceProvider inner) : IServiceProvider, IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => inner.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey)
            => DisplayAlertKey.Equals(serviceKey) && serviceType == typeof(Func<Page, AlertArguments, Task<bool>>)
                ? new Func<Page, AlertArguments, Task<bool>>(ShowAlertAsync)
                : (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
            => GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service for type '{serviceType}' has been registered.");

        /// <summary>
        /// Completes with false at once, so the awaiting page always gets the cancel answer; in
        /// MAUI the task finishes only when the user taps a button.
        /// </summary>
        private static Task<bool> ShowAlertAsync(Page page, AlertArguments arguments)
        {
            Device.AddDialog(new AlertDialogInfo(arguments.Title, arguments.Message, arguments.Accept, arguments.Cancel));
            return Task.FromResult(false);
        }
    }

    private sealed class WindowHandler : ElementHandler<IWindow, object>
    {
        private static readonly PropertyMapper<IWindow, WindowHandler> _mapper = new()
        {
            [nameof(IWindow.Content)] = (handler, window) =>
            {
                if (window.Content is { Handler: null } page)
                {
                    var pageHandler = new PageHandler();
                    pageHandler.SetMauiContext(handler.MauiContext!);
                    page.Handler = pageHandler;
                }
            },
        };

        public WindowHandler() : base(_mapper) { }
        protected override object CreatePlatformElement() => new();
    }

    private sealed class PageHandler : ViewHandler<IView, object>
    {
        public PageHandler() : base(new PropertyMapper<IView, PageHandler>()) { }
        protected override object CreatePlatformView() => new();
    }
}

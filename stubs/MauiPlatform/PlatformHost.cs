// Stand-in for the MAUI platform (WinUI on the desktop, Android): it does the platform's part and no more.
// It plugs in the dispatcher and the device services, calls MauiProgram.CreateMauiApp(), creates the window,
// gives the window and the page it shows plain handlers so alerts work, answers alerts with OK and prints
// every page as it appears.
using System.Collections.Concurrent;
using ElleVex;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;

namespace MauiPlatform;

public sealed class PlatformHost
{
    public UiDispatcher Ui { get; } = new();
    public MauiApp MauiApp { get; private set; } = null!;
    public Application App { get; private set; } = null!;
    public Window Window { get; private set; } = null!;

    /// <summary>Every alert shown, as "title | message", in order.</summary>
    public ConcurrentQueue<string> Alerts { get; } = new();

    /// <summary>Completes when the app asks to quit.</summary>
    public TaskCompletionSource Quit { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Starts the app: ELLEVEX_PLATFORM (WinUI or Android) picks the platform, ELLEVEX_DATA_DIR the app's folder
    /// (default ./ellevex-data), which also becomes the working directory as when the platform launches the app.
    /// </summary>
    public static async Task<PlatformHost> StartAsync()
    {
        var platform = string.Equals(Environment.GetEnvironmentVariable("ELLEVEX_PLATFORM"), "Android", StringComparison.OrdinalIgnoreCase)
            ? DevicePlatform.Android : DevicePlatform.WinUI;
        var dataFolder = Path.GetFullPath(Environment.GetEnvironmentVariable("ELLEVEX_DATA_DIR") ?? "ellevex-data");
        Directory.CreateDirectory(dataFolder);
        Directory.SetCurrentDirectory(dataFolder);

        var host = new PlatformHost();
        DispatcherProvider.SetCurrent(host.Ui);
        Essentials.PlugAll(platform, dataFolder);
        await host.Ui.InvokeAsync(() => Task.FromResult(host.Launch()));
        return host;
    }

    private bool Launch()
    {
        MauiApp = MauiProgram.CreateMauiApp();
        var services = new AlertServices(MauiApp.Services, this);
        var context = new MauiContext(services);

        App = (Application)services.GetRequiredService<IApplication>();
        App.PageAppearing += (_, page) =>
        {
            Console.WriteLine($"[page] {page.GetType().Name} shown");
            page.Handler ??= new PageHandler(context, page);
        };
        App.Handler = new PlainHandler<IApplication>(context, App, "Terminate",
            (_, _) => { Console.WriteLine("[app] quit"); Quit.TrySetResult(); });

        Window = (Window)((IApplication)App).CreateWindow(new ActivationState(context));
        Window.Handler = new PlainHandler<IWindow>(context, Window);
        Window.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Window.Page))
                GivePageHandler(context);
        };
        GivePageHandler(context);
        return true;
    }

    private void GivePageHandler(IMauiContext context)
    {
        if (Window.Page is { } page)
            page.Handler = new PageHandler(context, page);
    }

    /// <summary>Makes the device report another platform, as when the app runs on the desktop or on Android.</summary>
    public static void UsePlatform(DevicePlatform platform) =>
        Essentials.Plug(typeof(DeviceInfo), "SetCurrent", new DeviceInfoStandIn(platform));

    /// <summary>Runs work on the UI thread and waits for it.</summary>
    public Task<T> OnUi<T>(Func<Task<T>> work) => Ui.InvokeAsync(work);

    public Task OnUi(Action work) => Ui.InvokeAsync(work);

    /// <summary>A handler whose platform element is a plain object, answering one command if given.</summary>
    private sealed class PlainHandler<TElement> : ElementHandler<TElement, object> where TElement : class, IElement
    {
        public PlainHandler(IMauiContext context, TElement element, string? command = null, Action<TElement, object?>? action = null)
            : base(new PropertyMapper<TElement, PlainHandler<TElement>>(ElementMapper), Commands(command, action))
        {
            SetMauiContext(context);
            SetVirtualView(element);
        }

        private static CommandMapper<TElement, PlainHandler<TElement>> Commands(string? command, Action<TElement, object?>? action)
        {
            var mapper = new CommandMapper<TElement, PlainHandler<TElement>>(ElementCommandMapper);
            if (command != null && action != null)
                mapper[command] = (_, element, arg) => action(element, arg);
            return mapper;
        }

        protected override object CreatePlatformElement() => new();
    }

    /// <summary>A page's handler; on a NavigationPage it finishes each navigation at once.</summary>
    private sealed class PageHandler : ViewHandler<IView, object>
    {
        public PageHandler(IMauiContext context, IView page)
            : base(new PropertyMapper<IView, PageHandler>(ViewMapper), new CommandMapper<IView, PageHandler>(ViewCommandMapper)
            {
                ["RequestNavigation"] = (_, view, arg) =>
                    ((IStackNavigation)view).NavigationFinished(((NavigationRequest)arg!).NavigationStack)
            })
        {
            SetMauiContext(context);
            SetVirtualView(page);
        }

        protected override object CreatePlatformView() => new();
    }

    /// <summary>The app's services, plus the platform's answer to alerts: it prints them and answers OK.</summary>
    private sealed class AlertServices(IServiceProvider inner, PlatformHost host) : IKeyedServiceProvider
    {
        private readonly Func<Page, AlertArguments, Task<bool>> alert = (_, args) =>
        {
            Console.WriteLine($"[alert] {args.Title} | {args.Message}");
            host.Alerts.Enqueue($"{args.Title} | {args.Message}");
            args.SetResult(true);
            return Task.FromResult(true);
        };

        public object? GetService(Type serviceType) => inner.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) =>
            Equals(serviceKey, "Microsoft.Maui.Controls.DisplayAlert") && serviceType == alert.GetType()
                ? alert
                : (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for {serviceKey}");
    }
}

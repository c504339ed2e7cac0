using System.Net;
using System.Net.Sockets;
using MauiPlatform;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElleVex.Tests;

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture>;

/// <summary>One app per test run (MAUI keeps it in static state), started as the platform stand-in starts it.</summary>
public sealed class AppFixture : IAsyncLifetime
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "ellevex-tests-" + Guid.NewGuid().ToString("N"));
    public PlatformHost Host { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("ELLEVEX_SIGN_PORT", FreePort().ToString());
        Environment.SetEnvironmentVariable("ELLEVEX_DATA_DIR", Path.Combine(Folder, "app"));
        Host = await PlatformHost.StartAsync();
    }

    public Task DisposeAsync() => Task.CompletedTask;

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public Page? CurrentPage => (Host.Window.Page as NavigationPage)?.CurrentPage ?? Host.Window.Page;

    /// <summary>Waits until the condition, read on the UI thread, holds.</summary>
    public async Task<T> WaitFor<T>(Func<T?> read, int seconds = 30) where T : class
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var value = await Host.OnUi(() => Task.FromResult(read()));
            if (value != null)
                return value;
            if (DateTime.UtcNow > until)
                throw new TimeoutException("The app did not get there in time.");
            await Task.Delay(50);
        }
    }

    public static T Named<T>(Element root, string name) where T : Element =>
        (T)root.FindByName(name);

    public static IEnumerable<T> All<T>(IVisualTreeElement root) =>
        root.GetVisualTreeDescendants().OfType<T>();
}

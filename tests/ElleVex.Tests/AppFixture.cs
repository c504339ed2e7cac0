using System.Net;
using System.Net.Sockets;
using CommunityToolkit.Maui.Views;
using ElleVex.Pages;
using LanleRex.Database;
using LanleRex.Database.Models;
using MauiPlatform;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using OutsideServers;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElleVex.Tests;

/// <summary>
/// xUnit gives every test class marked [Collection("app")] this one shared AppFixture instance.
/// </summary>
[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture>;

/// <summary>
/// One app per test run (MAUI keeps it in static state), started as the platform stand-in starts it, against the
/// stand-in servers on free loopback ports.
/// </summary>
public sealed class AppFixture : IAsyncLifetime
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "ellevex-tests-" + Guid.NewGuid().ToString("N"));
    public PlatformHost Host { get; private set; } = null!;
    public StandInServers Servers { get; private set; } = null!;
    public IServiceProvider Services => Host.MauiApp.Services;

    public async Task InitializeAsync()
    {
        var signPort = FreePort();
        // Port 0 everywhere makes StandInServers pick free loopback ports, so the fixed defaults
        // such as 9101 are not needed.
        Servers = await StandInServers.StartAsync(new StandInSettings
        {
            R4bPort = 0, CertPort = 0, FrontPort = 0, IpPort = 0, SmtpPort = 0,
            AppSignUri = $"http://localhost:{signPort}/sign",
            DataDir = Path.Combine(Folder, "stub-data"),
            MailDir = Path.Combine(Folder, "stub-mail"),
        });
        Environment.SetEnvironmentVariable("ELLEVEX_R4B_API_URI", Servers.R4bApiUri);
        Environment.SetEnvironmentVariable("ELLEVEX_PUBLIC_IP_URI", Servers.PublicIpUri);
        Environment.SetEnvironmentVariable("ELLEVEX_SIGN_PORT", signPort.ToString());
        Environment.SetEnvironmentVariable("ELLEVEX_DATA_DIR", Path.Combine(Folder, "app"));
        Host = await PlatformHost.StartAsync();
    }

    public async Task DisposeAsync() => await Servers.DisposeAsync();

    /// <summary>
    /// Binding port 0 lets the OS choose a free port, which is read back and then released for the
    /// caller to use.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// With a NavigationPage this is the page on top of its stack; otherwise it is the window's
    /// page itself.
    /// </summary>
    public Page? CurrentPage => (Host.Window.Page as NavigationPage)?.CurrentPage ?? Host.Window.Page;

    /// <summary>The popup shown on top, if it is a <typeparamref name="T"/>.</summary>
    public T? Popup<T>() where T : Popup => (Host.Window.Navigation.ModalStack.LastOrDefault() as ContentPage)?.Content as T;

    /// <summary>Waits until the value, read on the UI thread, is there.</summary>
    public async Task<T> WaitFor<T>(Func<T?> read, int seconds = 30) where T : class
    {
        // Polls every 50 ms. The deadline is checked after each read, so a value that turns up
        // right at the deadline is still returned; with the default 30 seconds that is roughly 600
        // reads.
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

    /// <summary>
    /// The bool is mapped to "yes" or null so that WaitFor, which needs a class type and waits for
    /// non-null, can be reused.
    /// </summary>
    public Task WaitUntil(Func<bool> condition, int seconds = 30) =>
        WaitFor(() => condition() ? "yes" : null, seconds);

    /// <summary>
    /// The result is null when no element has that name; an element of another type throws an
    /// InvalidCastException.
    /// </summary>
    public static T Named<T>(Element root, string name) where T : Element =>
        (T)root.FindByName(name);

    public static IEnumerable<T> All<T>(IVisualTreeElement root) =>
        root.GetVisualTreeDescendants().OfType<T>();

    /// <summary>
    /// Presses the first button whose text matches exactly; First throws when there is none.
    /// </summary>
    public static void Click(Element root, string text) =>
        All<Button>(root).First(b => b.Text == text).SendClicked();

    public UserData? User(string login)
    {
        // A new context for each call reads the database as the app last saved it, with the user's
        // Certificate loaded.
        using var db = new ApplicationContext();
        return db.UserData.Include(u => u.Certificate).FirstOrDefault(u => u.Login == login);
    }

    /// <summary>Shows LoginPage as a new start of the app does, with no user signed in.</summary>
    public async Task<LoginPage> ShowLoginPage()
    {
        await Host.OnUi(() =>
        {
            using (var db = new ApplicationContext())
            {
                // Clearing CurrentUser on every user makes the app act as if nobody were signed
                // in.
                foreach (var user in db.UserData.Where(u => u.CurrentUser))
                    user.CurrentUser = false;
                db.SaveChanges();
            }
            // A new LoginPage from the app's services is used as the root of a fresh
            // NavigationPage, which replaces whatever page was shown.
            Host.Window.Page = new NavigationPage(Services.GetRequiredService<LoginPage>());
        });
        return await WaitFor(() => CurrentPage as LoginPage);
    }

    /// <summary>Types the login and password on LoginPage and presses Enter in the password field.</summary>
    public async Task<LoginPage> SignIn(string login, string? password = null)
    {
        var page = await ShowLoginPage();
        password ??= Servers.GetUser(login).Password;
        // Alerts are cleared so the test sees only alerts raised after this sign-in.
        Host.Alerts.Clear();
        await Host.OnUi(() =>
        {
            Named<Entry>(page, "Login").Text = login;
            var entry = Named<Entry>(page, "Password");
            entry.Text = password;
            // Raises Completed as pressing Enter would, which starts the sign-in.
            entry.SendCompleted();
        });
        return page;
    }

    /// <summary>Signs in and, when the user has no certificate yet, lets the app issue one with the PIN.</summary>
    public async Task<Certificates> SignInWithCertificate(string login, string pin = "123456")
    {
        await SignIn(login);
        var page = await WaitFor(() => CurrentPage as Certificates);
        // A certificate with InstalledBy set is already installed on a device, so no PinSetup
        // popup is expected and the page is returned at once.
        if (Servers.GetCertificates(login).Any(c => !string.IsNullOrEmpty(c.InstalledBy)))
            return page;
        // Issuing can be slow, so the wait for the popup is 60 seconds.
        var popup = await WaitFor(() => Popup<ElleVex.Pages.PopUps.PinSetup>(), 60);
        await Host.OnUi(() =>
        {
            Named<Entry>(popup, "pin").Text = pin;
            Named<Entry>(popup, "confirm_pin").Text = pin;
            Named<Button>(popup, "btnOK").SendClicked();
        });
        // The app stores the PIN hash only once issuing is done, so this waits until the
        // certificate is ready.
        await WaitUntil(() => User(login)?.Certificate?.UserPin != null);
        return page;
    }
}

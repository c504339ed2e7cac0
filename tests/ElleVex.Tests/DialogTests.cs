/*
 * Drives the app's popups, tray icon, log sending and logger on the shared host's UI thread and
 * checks what each one shows and returns. A popup is built and shown through app.Host.OnUi, and
 * the pending show task is kept. Buttons are clicked in a later OnUi call, and only then is the
 * show task awaited for its result. Tests that switch the platform, capture the console or set an
 * environment variable put it back in a finally block, because every test in the collection uses
 * the same host.
 */
using System.Globalization;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using ElleVex.Localization;
using ElleVex.Pages.ContentViews;
using ElleVex.Pages.PopUps;
using H.NotifyIcon;
using LanleRex.Database.Models;
using LanleRex.Enums;
using LanleRex.GlobalModels;
using LanleRex.Services;

namespace ElleVex.Tests;

/// <summary>
/// The shared "app" collection runs these tests one at a time against one AppFixture host and its
/// database.
/// </summary>
[Collection("app")]
public class DialogTests(AppFixture app)
{
    /// <summary>
    /// Looks the key up in the current culture, so each assertion compares against whatever
    /// language is active rather than fixed text.
    /// </summary>
    private static string Text(string key) =>
        LocalizationResourceManager.Instance[key];

    /// <summary>
    /// Clicks the first button anywhere under root whose text matches exactly; First throws when
    /// none matches, which fails the test.
    /// </summary>
    private static void Click(Element root, string text) =>
        AppFixture.All<Button>(root).First(b => b.Text == text).SendClicked();

    [Fact]
    public async Task TextInputShowsLocalizedTextsAndReturnsWhatIsTyped()
    {
        var popup = await app.Host.OnUi(() => Task.FromResult(new TextInput("title_cert_info", "Enter_cert_pass")));
        // The show task is wrapped in FromResult so OnUi returns it still pending. Awaiting it
        // here would wait for the popup to close, and only the clicks below close it.
        var shown = await app.Host.OnUi(() => Task.FromResult(app.CurrentPage!.ShowPopupAsync<string>(popup)));

        await app.Host.OnUi(() =>
        {
            Assert.Equal(Text("title_cert_info"), AppFixture.Named<Label>(popup, "lblTitle").Text);
            Assert.Equal(Text("Enter_cert_pass"), AppFixture.Named<Label>(popup, "lbl").Text);
            var box = AppFixture.Named<Entry>(popup, "txtBox");
            // OK with an empty box must not close the popup; it turns the placeholder red and
            // shows the not-filled message instead.
            AppFixture.Named<Button>(popup, "btnOK").SendClicked();
            Assert.Equal(Colors.Red, box.PlaceholderColor);
            Assert.Equal(Text("Pass_not_filled"), box.Placeholder);
            box.Text = "secret";
            AppFixture.Named<Button>(popup, "btnOK").SendClicked();
        });
        // The second OK, after text is typed, closes the popup, and the show task's result is the
        // typed text.
        Assert.Equal("secret", (await shown).Result);

        var cancelled = new TextInput("Error", "Error");
        var second = await app.Host.OnUi(() => Task.FromResult(app.CurrentPage!.ShowPopupAsync<string>(cancelled)));
        // Cancel closes with a null result, so a cancel can be told apart from a typed value.
        await app.Host.OnUi(() => AppFixture.Named<Button>(cancelled, "btnCancel").SendClicked());
        Assert.Null((await second).Result);
    }

    [Fact]
    public async Task CertificateInformationInstallsThePickedFileAndXClosesWithNoAction()
    {
        var certificate = new Certificate
        {
            IssuedDate = new DateTime(2026, 1, 2), ExpirationDate = new DateTime(2027, 1, 2),
            IssuedBy = "CN=Test CA", CertificateStatus = CertificateStatusEnum.Installed
        };
        var picked = Path.Combine(app.Folder, "user.pfx");
        // The Install result is expected to carry this path, supplied through the pick-file
        // variable. It is cleared in finally so later tests don't inherit it.
        Environment.SetEnvironmentVariable("ELLEVEX_PICK_FILE", picked);
        try
        {
            var popup = await app.Host.OnUi(() => Task.FromResult(new CertificateInformation(certificate)));
            var shown = await app.Host.OnUi(() => Task.FromResult(app.CurrentPage!.ShowPopupAsync<CertificateInformationResult>(popup)));
            await app.Host.OnUi(() =>
            {
                // The expiration date is shown as two-digit day, two-digit month and four-digit
                // year, separated by dots.
                Assert.Equal("02.01.2027", AppFixture.Named<Label>(popup, "ExpirationDate").Text);
                Assert.Equal("CN=Test CA", AppFixture.Named<Label>(popup, "IssuedBy").Text);
                // Each status has its own colour: Installed is green here, and
                // InstalledToAnotherDevice is orange below.
                Assert.Equal(Colors.Green, AppFixture.Named<Label>(popup, "CertificateStatus").TextColor);
                AppFixture.Named<Button>(popup, "InstallBtn").SendClicked();
            });
            var result = (await shown).Result!;
            Assert.Equal(CertificateActionEnum.Install, result.Action);
            Assert.Equal(picked, result.Path);

            // The same certificate object is reused with an Expired status, and a new popup must
            // hide Install for it.
            certificate.CertificateStatus = CertificateStatusEnum.Expired;
            var other = await app.Host.OnUi(() => Task.FromResult(new CertificateInformation(certificate)));
            var second = await app.Host.OnUi(() => Task.FromResult(app.CurrentPage!.ShowPopupAsync<CertificateInformationResult>(other)));
            await app.Host.OnUi(() =>
            {
                Assert.False(AppFixture.Named<Button>(other, "InstallBtn").IsVisible);
                // This popup is never shown; constructing it is enough to check its status colour.
                var elsewhere = new CertificateInformation(new Certificate { CertificateStatus = CertificateStatusEnum.InstalledToAnotherDevice });
                Assert.Equal(Colors.Orange, AppFixture.Named<Label>(elsewhere, "CertificateStatus").TextColor);
                // The close button is found by its X text. Closing this way still yields a result
                // object, with action None rather than a null result.
                Click(other, "X");
            });
            Assert.Equal(CertificateActionEnum.None, (await second).Result!.Action);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ELLEVEX_PICK_FILE", null);
        }
    }

    [Fact]
    public async Task TrayOpenShowsTheWindowAndExitQuits()
    {
        // Everything runs in one OnUi call because the tray view, the window and the commands all
        // belong to the UI thread.
        await app.Host.OnUi(() =>
        {
            var tray = new TrayIconView();
            Assert.Single(AppFixture.All<TaskbarIcon>(tray));
            // Hiding the window first makes the open command's effect observable: the window must
            // be shown again.
            app.Host.Window.Hide();
            tray.OpenCommand.Execute(null);
            Assert.True(app.Host.Window.IsShown());
            tray.ExitCommand.Execute(null);
        });
        // ExitCommand is expected to complete the host's Quit task. The five-second WaitAsync
        // turns a missing quit into a timeout rather than a hang.
        await app.Host.Quit.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task SendLogsOnAndroidMailsTodaysLogAndSaysSo()
    {
        // On Android the Settings page shows a logs section; WinUI is restored in finally.
        MauiPlatform.PlatformHost.UsePlatform(Microsoft.Maui.Devices.DevicePlatform.Android);
        var console = new StringWriter();
        var output = Console.Out;
        // Toast messages are read from the captured console output; the previous writer is
        // restored in finally.
        Console.SetOut(console);
        try
        {
            // Signs in, then edits the single Config row through a separate context before
            // Settings opens. It then opens Settings and presses send-logs, and returns the page
            // so the caller can pop it.
            async Task<ElleVex.Pages.Settings> SendLogs(Action<LanleRex.Database.Models.Config> change)
            {
                var page = await app.SignInWithCertificate("demo");
                using (var db = new LanleRex.Database.ApplicationContext())
                {
                    change(db.Config.Single());
                    db.SaveChanges();
                }
                await app.Host.OnUi(() => Click(page, Text("settings")));
                var settings = await app.WaitFor(() => app.CurrentPage as ElleVex.Pages.Settings);
                Assert.True(AppFixture.Named<Grid>(settings, "LogsSection").IsVisible);
                await app.Host.OnUi(() => Click(settings, Text("send_logs")));
                return settings;
            }

            // Port 1 leaves the mail host unreachable, so this send must end with the error toast.
            await SendLogs(config => config.EmailHostPort = 1);
            await app.WaitUntil(() => console.ToString().Contains("[toast] An error occurs while log sending"));

            // Counting the mails first lets the check below pick out only the mail sent after the
            // failed attempt.
            var mails = app.Servers.ReceivedMails().Count;
            // Writes a line so today's log file exists and has content before the successful send.
            await new LoggerService(new LanleRex.Database.ApplicationContext()).WriteLogAsync("for support");
            var settings = await SendLogs(_ => { });
            await app.WaitUntil(() => console.ToString().Contains("[toast] Logs was sent successfully"));
            // Skips the mails counted earlier; Single fails if no new mail arrived or if more than
            // one did.
            var mail = File.ReadAllText(app.Servers.ReceivedMails().Skip(mails).Single());
            // The mail must name today's log file, built from the local date in yyyy-MM-dd form.
            Assert.Contains($"{DateTime.Now:yyyy-MM-dd}.txt", mail);
            await app.Host.OnUi(() => settings.Navigation.PopAsync());
        }
        finally
        {
            Console.SetOut(output);
            MauiPlatform.PlatformHost.UsePlatform(Microsoft.Maui.Devices.DevicePlatform.WinUI);
        }
    }

    [Fact]
    public async Task LoggerWritesTodaysFileAndClearsOlderOnes()
    {
        // Log files sit in a logs folder under the current directory, one file per local day,
        // named by date.
        var folder = Path.Combine(Environment.CurrentDirectory, "logs");
        var today = Path.Combine(folder, $"{DateTime.Now:yyyy-MM-dd}.txt");
        var old = Path.Combine(folder, "2020-01-01.txt");

        var logger = new LoggerService(new LanleRex.Database.ApplicationContext());
        // Removing today's file first shows that the write creates it; File.Delete does nothing
        // when the file is absent.
        File.Delete(today);
        File.WriteAllText(old, "old");
        await logger.WriteLogAsync("first line");

        // Writing a line is expected to delete the files of earlier days and keep only today's.
        Assert.False(File.Exists(old));
        Assert.Contains("first line", File.ReadAllText(today));
    }
}

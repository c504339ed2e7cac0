using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ElleVex.Localization;
using ElleVex.Pages;
using ElleVex.Pages.ContentViews;
using ElleVex.Pages.PopUps;
using LanleRex.Database.Models;
using LanleRex.Enums;
using LanleRex.Services.Interfaces;
using LanleRex.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace ElleVex.Tests;

[Collection("app")]
public class CertificateTests(AppFixture app)
{
    /// <summary>
    /// Gives the localized text for a key, so assertions compare against what the app shows.
    /// </summary>
    private static string Text(string key) => LocalizationResourceManager.Instance[key];

    /// <summary>
    /// Searches the current user's personal store by serial. Passing false for validOnly also
    /// returns expired or untrusted certificates. The result is null when there is no match.
    /// </summary>
    private static X509Certificate2? FromStore(string serial)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        return store.Certificates.Find(X509FindType.FindBySerialNumber, serial, false).FirstOrDefault();
    }

    [Fact]
    public async Task IssuanceChecksThePinInstallsTheCertificateAndCopiesItsSerial()
    {
        await app.SignIn("erin");
        var page = await app.WaitFor(() => app.CurrentPage as Certificates);
        var popup = await app.WaitFor(() => app.Popup<PinSetup>(), 60);

        await app.Host.OnUi(() =>
        {
            var pin = AppFixture.Named<Entry>(popup, "pin");
            var confirm = AppFixture.Named<Entry>(popup, "confirm_pin");
            var error = AppFixture.Named<Label>(popup, "ErrorMessage");
            var ok = AppFixture.Named<Button>(popup, "btnOK");
            // Each case gives the PIN, its confirmation and the message expected: empty input
            // gives message 3, three digits give message 1, and two six-digit PINs that differ
            // give message 2.
            foreach (var (typed, again, key) in new[] { ("", "", "PinSetup_ErrorMessage3"), ("123", "123", "PinSetup_ErrorMessage1"), ("123456", "654321", "PinSetup_ErrorMessage2") })
            {
                pin.Text = typed;
                confirm.Text = again;
                ok.SendClicked();
                Assert.True(error.IsVisible);
                Assert.Equal(Text(key), error.Text);
            }
            pin.Text = confirm.Text = "246810";
            ok.SendClicked();
        });
        await app.WaitUntil(() => app.User("erin")?.Certificate?.UserPin != null);

        // Single also asserts that issuing made exactly one certificate for erin.
        var issued = app.Servers.GetCertificates("erin").Single();
        var user = app.User("erin")!;
        // Only the MD5 hex of the PIN is stored, never the PIN itself.
        Assert.Equal(Hasher.GetMD5HexString("246810"), user.Certificate.UserPin);
        Assert.Equal(CertificateStatusEnum.Installed, user.Certificate.CertificateStatus);
        Assert.True(FromStore(issued.CertificateSN)!.HasPrivateKey);
        // InstalledBy, decoded from base64 JSON, must name this machine's device id.
        Assert.Equal(DeviceHandler.GetDeviceId(), OutsideServers.StandInServers.ReadInstalledBy(issued.InstalledBy).DeviceID);

        // The toast shown after copying is detected through the text "[toast]" on the console, so
        // console output is captured. Console.SetOut affects the whole process, hence the restore
        // in finally.
        var console = new StringWriter();
        var output = Console.Out;
        Console.SetOut(console);
        try
        {
            await app.Host.OnUi(() =>
            {
                Assert.Equal(issued.CertificateSN, AppFixture.Named<Label>(page.Content, "CertificateSN").Text);
                Assert.Equal(issued.IssuedBy, AppFixture.Named<Label>(page.Content, "IssuedBy").Text);
                Assert.Equal("Installed", AppFixture.Named<Label>(page.Content, "CertificateStatus").Text);
                AppFixture.Click(page, "⧉");
            });
            await app.WaitUntil(() => console.ToString().Contains("[toast]"));
        }
        finally
        {
            Console.SetOut(output);
        }
        // The copy button "⧉" must have put the serial on the clipboard.
        Assert.Equal(issued.CertificateSN, await Clipboard.Default.GetTextAsync());
    }

    [Fact]
    public async Task OnAndroidTheCertificateGoesToSecureStorage()
    {
        // Switches the platform to Android. The finally block switches it back to WinUI, because
        // the other tests share the same host.
        MauiPlatform.PlatformHost.UsePlatform(DevicePlatform.Android);
        try
        {
            var page = await app.SignInWithCertificate("carol");
            var serial = app.Servers.GetCertificates("carol").Single().CertificateSN;

            // On Android the certificate is kept in SecureStorage under its serial as base64
            // PKCS#12 with its private key, and it is not put in the Windows store.
            var pfx = await SecureStorage.Default.GetAsync(serial);
            Assert.True(X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(pfx!), null).HasPrivateKey);
            Assert.Null(FromStore(serial));
            // On Android the certificates page shows MobileCertificates as its content.
            await app.Host.OnUi(() => Assert.IsType<MobileCertificates>(page.Content));
        }
        finally
        {
            MauiPlatform.PlatformHost.UsePlatform(DevicePlatform.WinUI);
        }
    }

    /// <summary>
    /// Closing the PIN popup with "X" must raise an alert containing "Pass_not_filled", show
    /// MainError and store no certificate for the user.
    /// </summary>
    [Fact]
    public async Task ClosingPinSetupEndsTheSetupWithTheErrorMessage()
    {
        await app.SignIn("alice");
        var page = await app.WaitFor(() => app.CurrentPage as Certificates);
        var popup = await app.WaitFor(() => app.Popup<PinSetup>(), 60);
        await app.Host.OnUi(() => AppFixture.Click(popup, "X"));

        Assert.Contains("Pass_not_filled", await app.WaitFor(() => app.Host.Alerts.FirstOrDefault()));
        await app.WaitUntil(() => AppFixture.Named<Label>(page.Content, "MainError").IsVisible);
        Assert.Null(app.User("alice")!.Certificate);
    }

    [Fact]
    public async Task EachStateOfTheCertificateShows()
    {
        await app.SignInWithCertificate("bob");
        var r4b = app.Services.GetRequiredService<IR4bService>();
        var certificateId = app.Servers.GetCertificates("bob").Single().CertificateID;
        // Signs in again so the page loads the current server state, then waits until the given
        // check on the page holds.
        async Task<Certificates> Shown(Func<Certificates, bool> state)
        {
            await app.SignIn("bob");
            var page = await app.WaitFor(() => app.CurrentPage as Certificates);
            await app.WaitUntil(() => state(page));
            return page;
        }
        // Calls the R4B API directly with bob's token to mark the certificate as installed on the
        // given device. ErrorCode 0 means accepted.
        async Task AssignTo(string deviceId, string userName) =>
            Assert.Equal(0, (await r4b.AssignDeviceToCertificate(new()
            {
                R4bToken = app.User("bob")!.R4bToken, CertificateID = certificateId,
                DeviceInfo = new() { DeviceID = deviceId, UserName = userName, CertificatePinCode = Hasher.GetMD5HexString("123456") }
            })).ErrorCode);

        await Shown(p => AppFixture.Named<Label>(p.Content, "certTitle").Text == Text("cert_TitleActive"));

        // Once the certificate is assigned to another device, the page says it is installed
        // elsewhere and hides the certificate details.
        await AssignTo("another-device", "someone");
        await Shown(p => AppFixture.Named<Label>(p.Content, "AlreadyInstalled").IsVisible && !AppFixture.Named<Layout>(p.Content, "CertInfo").IsVisible);

        // The certificate is assigned back to this device first, so the expired state is checked
        // on its own and not hidden by the "installed elsewhere" view.
        await AssignTo(DeviceHandler.GetDeviceId(), DeviceHandler.GetUserName());
        app.Servers.ExpireLastCertificate("bob");
        var expired = await Shown(p => AppFixture.Named<Label>(p.Content, "certTitle").Text == Text("cert_TitleExpired"));
        Assert.Equal("Expired", await app.Host.OnUi(() => Task.FromResult(AppFixture.Named<Label>(expired.Content, "CertificateStatus").Text)));

        app.Servers.RevokeLastCertificate("bob");
        await Shown(p => AppFixture.Named<Label>(p.Content, "MainError").IsVisible);
        // A revoked certificate is stored by the app as Invalid.
        Assert.Equal(CertificateStatusEnum.Invalid, app.User("bob")!.Certificate.CertificateStatus);
    }

    /// <summary>
    /// Calls the private AssignCertificate through reflection on the UI thread. First it checks
    /// that an expired token is refreshed. Then it checks that an issued but unconfirmed
    /// certificate is refused as Created, and that a revoked one is refused as Blocked.
    /// </summary>
    [Fact]
    public async Task AssigningRefreshesAnExpiredTokenAndStopsOnAnUnconfirmedOrRevokedCertificate()
    {
        var page = await app.SignInWithCertificate("frank");
        var assign = typeof(Certificates).GetMethod("AssignCertificate", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Task<bool> Assign(Certificate certificate) =>
            app.Host.OnUi(() => (Task<bool>)assign.Invoke(page, [certificate, "123456"])!);
        var installed = new Certificate { CertificateID = app.Servers.GetCertificates("frank").Single().CertificateID };

        var token = app.User("frank")!.R4bToken;
        // With the token expired, assigning still succeeds, and the stored token changes, which
        // shows the app refreshed it.
        app.Servers.ExpireToken("frank");
        Assert.True(await Assign(installed));
        Assert.NotEqual(token, app.User("frank")!.R4bToken);

        // An order whose certificate is issued but not yet confirmed as received: 98.
        var user = app.User("frank")!;
        var r4b = app.Services.GetRequiredService<IR4bService>();
        // The same order password is used to create the order and in the request data, which ties
        // the two together.
        var orderPassword = Guid.NewGuid();
        var order = await r4b.CreateOrder(orderPassword, user.R4bToken);
        using var rsa = RSA.Create(2048);
        var csr = new CertificateRequest("CN=frank", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequestPem();
        // CheckSum is the MD5 hex of the CSR PEM text.
        var data = new Data { Id = "108", TerminalID = order.PosCode!, Email = "frank", Password = orderPassword.ToString(), CSR = csr, CheckSum = Hasher.GetMD5HexString(csr) };

        // Waiting on the UI thread for the order to complete leaves that thread free.
        var completed = await app.Host.OnUi(() => Task.FromResult(app.Services.GetRequiredService<ICertificateService>().GetStatus(new()
        {
            MainData = data, GlobalSecretKey = order.GlobalSecretKey!, Sleep = TimeSpan.FromSeconds(1.5), TargetStatus = "COMPLETED"
        })));
        // Measures how long work queued on the UI thread waits while GetStatus is running there.
        // The 2-second window is longer than one 1.5-second Sleep.
        var slowest = TimeSpan.Zero;
        for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(2);)
        {
            var queued = Stopwatch.GetTimestamp();
            // The timestamp is taken before queueing, so the time read on the UI thread is how
            // long the queued work waited.
            var waited = await app.Host.OnUi(() => Task.FromResult(Stopwatch.GetElapsedTime(queued)));
            slowest = waited > slowest ? waited : slowest;
        }
        // Any wait of 0.5 seconds or more would mean GetStatus held the UI thread during its
        // Sleep.
        Assert.True(slowest < TimeSpan.FromSeconds(0.5), $"The UI thread was held for {slowest}.");

        // The sign request is sent only after the measurement, so GetStatus was still waiting for
        // COMPLETED the whole time it was measured.
        await app.Services.GetRequiredService<ICertificateService>().CertificateSignRequest(new() { MainData = data, GlobalSecretKey = order.GlobalSecretKey! });
        Assert.Equal("COMPLETED", (await completed).Message);
        var unconfirmed = (await r4b.GetLastCertificate(user))!;
        // The certificate is issued but not confirmed, so assigning it fails and its status is set
        // to Created.
        Assert.False(await Assign(unconfirmed));
        Assert.Equal(CertificateStatusEnum.Created, unconfirmed.CertificateStatus);

        app.Servers.RevokeLastCertificate("frank");
        // After revoking, assigning the same certificate fails again, and this time its status
        // becomes Blocked.
        Assert.False(await Assign(unconfirmed));
        Assert.Equal(CertificateStatusEnum.Blocked, unconfirmed.CertificateStatus);
    }
}

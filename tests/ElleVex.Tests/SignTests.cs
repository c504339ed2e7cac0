/*
 * Exercises signing: the fake front sends a sign request, the app asks for the PIN in a
 * ConfirmSign popup, and the answer comes back as JSON with an error code and a message. The Sign
 * helper starts a request and waits for the popup. It then types the PIN or withholds it, and
 * returns the front's result, checking that the window shows for the PIN and hides afterwards. The
 * other tests tamper with the request, the stored certificate or the server state and check the
 * code each case returns. Today's log is read to count sign errors.
 */
using System.Globalization;
using System.Text.Json;
using ElleVex.Localization;
using ElleVex.Pages;
using ElleVex.Pages.PopUps;
using H.NotifyIcon;
using LanleRex.Database;
using LanleRex.Utils;
using OutsideServers;

namespace ElleVex.Tests;

[Collection("app")]
public class SignTests(AppFixture app)
{
    /// <summary>
    /// User ids the fake servers give the two signing logins; Sign defaults to the first.
    /// </summary>
    private const int Dave = 106;
    private const int Grace = 109;

    /// <summary>
    /// Default documents for requests, each a pipe-separated record; each one must come back with
    /// its own signature.
    /// </summary>
    private static readonly List<string> Orders =
    [
        "PO|1001|RO49AAAA1B31007593840000|Alpha SRL|1500.00|MDL|2026-12-18",
        "PO|1002|RO49AAAA1B31007593840001|Beta SRL|20.15|EUR|2026-12-17",
    ];

    /// <summary>
    /// Reads the message in the given culture directly from the resources, independent of the app's
    /// current culture, to compare with the answer's ErrorMessage.
    /// </summary>
    private static string Message(string key, string culture) =>
        LocalizationResourceManager.Instance.GetResourceManager().GetString(key, new CultureInfo(culture))!;

    /// <summary>The front asks the app to sign; when the app asks the PIN, it is typed (or the popup is closed).</summary>
    private async Task<FrontSignResult> Sign(string? pin, int userId = Dave)
    {
        // The request is started without awaiting because it stays pending until the PIN popup is
        // answered.
        var sending = app.Servers.SendSignRequestAsync(new FrontSignRequest { UserID = userId, Documents = Orders });
        // The popup counts only while the request is still pending. WaitAsync caps the wait at 30
        // seconds, so a request that never asks for a PIN fails the test instead of hanging.
        var popup = await app.WaitFor(() => sending.IsCompleted ? null : app.Popup<ConfirmSign>(), 30).WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(app.Host.Window.IsShown());
        await app.Host.OnUi(() =>
        {
            // With no PIN, OK on the empty field must only turn the placeholder red, and X then
            // closes the popup without signing.
            if (pin == null)
            {
                AppFixture.Named<Button>(popup, "btnOK").SendClicked();
                Assert.Equal(Colors.Red, AppFixture.Named<Entry>(popup, "certPass").PlaceholderColor);
                AppFixture.Click(popup, "X");
            }
            else
            {
                AppFixture.Named<Entry>(popup, "certPass").Text = pin;
                AppFixture.Named<Button>(popup, "btnOK").SendClicked();
            }
        });
        var result = await sending;
        // The window must hide again once the answer has gone back to the front.
        Assert.False(app.Host.Window.IsShown());
        return result;
    }

    /// <summary>
    /// Pulls ErrorCode and ErrorMessage out of the JSON response; it throws if Response is null or
    /// either property is missing.
    /// </summary>
    private static (int Code, string Message) Answer(FrontSignResult result) =>
        (result.Response!.Value.GetProperty("ErrorCode").GetInt32(), result.Response.Value.GetProperty("ErrorMessage").GetString()!);

    /// <summary>How many answers today's log holds as "Sign error".</summary>
    private static int SignErrors()
    {
        var log = Path.Combine(Environment.CurrentDirectory, "logs", $"{DateTime.Now:yyyy-MM-dd}.txt");
        // Splitting on the marker gives one more piece than there are matches, so Length - 1 is
        // the count; a missing file counts as zero.
        return File.Exists(log) ? File.ReadAllText(log).Split("Sign error").Length - 1 : 0;
    }

    /// <summary>
    /// The query does not load the certificate navigation, so it is loaded explicitly before change
    /// edits it and SaveChanges stores the edit.
    /// </summary>
    private static void ChangeCertificate(Action<LanleRex.Database.Models.Certificate> change)
    {
        using var db = new ApplicationContext();
        var user = db.UserData.First(u => u.CurrentUser);
        db.Entry(user).Reference(u => u.Certificate).Load();
        change(user.Certificate);
        db.SaveChanges();
    }

    [Fact]
    public async Task TheFrontGetsEveryDocumentSignedAfterThePin()
    {
        await app.SignInWithCertificate("dave");
        var errors = SignErrors();

        var result = await Sign("123456");

        // The front verifies the reply's HMAC, gets code 0 with the English success message, and
        // receives one signature per document.
        Assert.True(result.HmacVerified);
        Assert.Equal((0, Message("Success", "en")), Answer(result));
        var signatures = result.Response!.Value.GetProperty("SignedDocuments").EnumerateArray().Select(s => s.GetString()!).ToList();
        Assert.Equal(Orders.Count, signatures.Count);
        // Zip pairs each document with its signature by position, and the server checks each pair
        // against the user's key.
        Assert.All(Orders.Zip(signatures), pair => Assert.True(app.Servers.VerifyDocumentSignature(Dave, pair.First, pair.Second)));
        Assert.Equal(errors, SignErrors());
    }

    [Fact]
    public async Task RequestsThatFailBeforeThePinAreRefusedWithTheirCodes()
    {
        await app.SignInWithCertificate("dave");
        FrontSignRequest Request(Action<FrontSignRequest> change)
        {
            // Russian is requested, so every error message must come back in Russian.
            var request = new FrontSignRequest { UserID = Dave, Culture = "ru", Documents = Orders };
            change(request);
            return request;
        }

        // Each case breaks one part of the request and lists the expected code, the message key,
        // and whether the front verifies the reply's HMAC.
        foreach (var (change, code, key, encrypted) in new (Action<FrontSignRequest>, int, string, bool)[]
        {
            (r => r.OmitEncryptedKeys = true, 7, "EncryptedKeysIsRequired", false),
            (r => r.OmitHmacSignature = true, 8, "HMACSignatureIsRequired", false),
            (r => r.SendUserID = "999", 3, "UserIsNotAuthorizedYet", false),
            (r => r.WrongHmacSignature = true, 8, "HMACSignatureIsRequired", true),
            (r => r.BadEncryptedKeys = true, 5, "DecryptingRequestError", false),
        })
        {
            var result = await app.Servers.SendSignRequestAsync(Request(change));
            Assert.Equal((code, Message(key, "ru")), Answer(result));
            Assert.Equal(encrypted, result.HmacVerified == true);
        }

        // A document with only two fields makes signing fail with code -1.
        var broken = await app.Servers.SendSignRequestAsync(Request(r => r.Documents = ["PO|1003"]));
        Assert.Equal(-1, Answer(broken).Code);

        // The front sees the app at another address than the public-IP service does.
        var frontSees = await DeviceHandler.GetPublicIPFromR4BFront(app.Servers.FrontUri);
        var port = new Uri(app.Servers.PublicIpUri).Port;
        // The public-IP service is pointed at the other loopback form than the one the front sees.
        // The two addresses then differ, and the app must answer InvalidPublicIP with code 9 in a
        // reply that still verifies.
        Environment.SetEnvironmentVariable("ELLEVEX_PUBLIC_IP_URI", frontSees == "::1" ? $"http://127.0.0.1:{port}" : $"http://[::1]:{port}");
        try
        {
            var result = await app.Servers.SendSignRequestAsync(Request(_ => { }));
            Assert.Equal((9, Message("InvalidPublicIP", "ru")), Answer(result));
            Assert.True(result.HmacVerified);
        }
        finally
        {
            // Restores the normal public-IP address for the tests that follow.
            Environment.SetEnvironmentVariable("ELLEVEX_PUBLIC_IP_URI", app.Servers.PublicIpUri);
        }
    }

    [Fact]
    public async Task PinCertificateAndSessionErrorsAreAnsweredInTurn()
    {
        var page = await app.SignInWithCertificate("grace");

        var errors = SignErrors();
        Assert.Equal(14, Answer(await Sign(null, Grace)).Code);
        Assert.Equal(1, Answer(await Sign("000000", Grace)).Code);
        // The missing PIN (14) and the wrong PIN (1) are each logged as a sign error, and the test
        // waits for both lines to appear.
        await app.WaitUntil(() => SignErrors() == errors + 2);

        var serial = app.User("grace")!.Certificate.CertificateSN;
        // A wrong serial number gives code 2; the real serial is put back so the later steps can
        // sign.
        ChangeCertificate(c => c.CertificateSN = "0BADC0DE");
        Assert.Equal(2, Answer(await Sign("123456", Grace)).Code);
        ChangeCertificate(c => c.CertificateSN = serial);

        var token = app.User("grace")!.R4bToken;
        // After the token expires, signing still succeeds with code 0, and a new token is stored.
        app.Servers.ExpireToken("grace");
        Assert.Equal(0, Answer(await Sign("123456", Grace)).Code);
        Assert.NotEqual(token, app.User("grace")!.R4bToken);

        var id = app.User("grace")!.Certificate.CertificateID;
        // An unknown certificate id gives code 10, and the real id is restored afterwards.
        ChangeCertificate(c => c.CertificateID = 99999);
        Assert.Equal(10, Answer(await Sign("123456", Grace)).Code);
        ChangeCertificate(c => c.CertificateID = id);

        app.Servers.RevokeLastCertificate("grace");
        // A revoked certificate gives code 12 and turns the Certificates page's status label to
        // Invalid; an expired one below gives 11 and Expired.
        Assert.Equal(12, Answer(await Sign("123456", Grace)).Code);
        await app.WaitUntil(() => AppFixture.Named<Label>(page.Content, "CertificateStatus").Text == "Invalid");

        app.Servers.ExpireLastCertificate("grace");
        Assert.Equal(11, Answer(await Sign("123456", Grace)).Code);
        await app.WaitUntil(() => AppFixture.Named<Label>(page.Content, "CertificateStatus").Text == "Expired");

        // Asked while another page shows, the PIN comes up there and the answer keeps its code.
        await app.Host.OnUi(() => AppFixture.Click(page, LocalizationResourceManager.Instance["settings"]));
        var settings = await app.WaitFor(() => app.CurrentPage as Settings);
        Assert.Equal(11, Answer(await Sign("123456", Grace)).Code);
        await app.Host.OnUi(() => settings.Navigation.PopAsync());

        app.Servers.EndSession("grace");
        // An ended session gives code 13, sends the app back to LoginPage and clears the user's
        // current flag.
        Assert.Equal(13, Answer(await Sign("123456", Grace)).Code);
        await app.WaitFor(() => app.CurrentPage as LoginPage);
        Assert.False(app.User("grace")!.CurrentUser);
    }
}

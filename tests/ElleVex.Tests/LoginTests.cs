/*
 * Covers signing in, the automatic sign-in of a stored user at start, the forced password change,
 * the password rules, switching the language, and logout. Each test drives pages through
 * app.Host.OnUi and waits with WaitFor or WaitUntil for the page or alert the app should reach. It
 * then checks local state through ApplicationContext or app.User, and server state through
 * app.Servers. The platform test puts WinUI back in finally, so the rest of the collection still
 * runs on the desktop layout.
 */
using ElleVex.Localization;
using ElleVex.Pages;
using ElleVex.Pages.ContentViews;
using ElleVex.Pages.PopUps;
using LanleRex.Database;
using LanleRex.Services.Interfaces;
using LanleRex.Utils;
using Microsoft.Extensions.DependencyInjection;

namespace ElleVex.Tests;

[Collection("app")]
public class LoginTests(AppFixture app)
{
    [Fact]
    public async Task SignInSavesUserAndConfigAndShowsCertificates()
    {
        await app.SignIn("demo");
        // WaitFor keeps polling until the current page is the Certificates page, so a successful
        // sign-in must end there.
        await app.WaitFor(() => app.CurrentPage as Certificates);

        var user = app.User("demo")!;
        // The stored user must be marked current and hold the server's id, token and private key.
        // It keeps the password only as its MD5 hex hash.
        Assert.True(user.CurrentUser);
        Assert.Equal(101, user.UserID);
        Assert.False(string.IsNullOrEmpty(user.R4bToken));
        Assert.Equal(app.Servers.GetPrivateKey("demo"), user.PrivateKey);
        Assert.Equal(Hasher.GetMD5HexString(app.Servers.GetUser("demo").Password), user.PasswordHash);
        using var db = new ApplicationContext();
        // Sign-in also writes the certificate service address into the Config table; Single fails
        // unless there is exactly one row.
        Assert.Equal(app.Servers.CertServiceUri, db.Config.Single().CertServiceURI);
    }

    [Fact]
    public async Task WrongPasswordShowsTheServersErrorAndTheFormComesBack()
    {
        var page = await app.SignIn("bob", "not-his-password");
        // The first alert the host recorded is the server's refusal, and its text must carry the
        // error code in parentheses.
        var alert = await app.WaitFor(() => app.Host.Alerts.FirstOrDefault());

        Assert.Contains("(1)", alert);
        // The form is hidden during the request and must become visible again; the same page stays
        // current, and no user row is stored.
        await app.WaitUntil(() => AppFixture.Named<Grid>(page, "MainContent").IsVisible);
        Assert.Same(page, app.CurrentPage);
        Assert.Null(app.User("bob"));
    }

    [Fact]
    public async Task StoredUserSignsInAtStartAndIsDroppedWhenRefused()
    {
        await app.SignInWithCertificate("demo");
        // Setting the window's page to a fresh LoginPage from the container stands for a restart,
        // while the database keeps the stored user.
        var restart = () => app.Host.OnUi(() => app.Host.Window.Page = new NavigationPage(app.Services.GetRequiredService<LoginPage>()));

        await restart();
        await app.WaitFor(() => app.CurrentPage as Certificates);
        Assert.True(app.User("demo")!.CurrentUser);

        using (var db = new ApplicationContext())
        {
            // Changing the stored hash makes the server refuse the next automatic sign-in.
            db.UserData.Single(u => u.Login == "demo").PasswordHash = Hasher.GetMD5HexString("changed elsewhere");
            db.SaveChanges();
        }
        // The old alerts are cleared so that FirstOrDefault below sees only the refusal from this
        // restart.
        app.Host.Alerts.Clear();
        await restart();
        var login = await app.WaitFor(() => app.CurrentPage as LoginPage);
        await app.WaitUntil(() => AppFixture.Named<Grid>(login, "MainContent").IsVisible);
        // A refused stored sign-in keeps the user row but clears its current flag.
        Assert.False(app.User("demo")!.CurrentUser);
        Assert.Contains("(1)", await app.WaitFor(() => app.Host.Alerts.FirstOrDefault()));

        // Signing in by hand keeps the password for the next start.
        await app.SignIn("demo");
        await app.WaitFor(() => app.CurrentPage as Certificates);
        await restart();
        await app.WaitFor(() => app.CurrentPage as Certificates);
    }

    [Fact]
    public async Task NotAuthorisedUserChangesThePasswordAndSignsIn()
    {
        // The server-side password is kept so the test can show below that the generated one
        // differs.
        var oldPassword = app.Servers.GetUser("newbie").Password;
        await app.SignIn("newbie");
        // A user the server does not yet mark as authorised gets the password changer popup
        // instead of the Certificates page.
        var popup = await app.WaitFor(() => app.Popup<PasswordChanger>());
        await app.Host.OnUi(() => AppFixture.Click(popup, "X"));
        await app.WaitUntil(() => app.Popup<PasswordChanger>() == null);
        // Closing with X abandons the sign-in, so no user row is stored.
        Assert.Null(app.User("newbie"));

        await app.SignIn("newbie");
        popup = await app.WaitFor(() => app.Popup<PasswordChanger>());
        string? newPassword = null;
        await app.Host.OnUi(() =>
        {
            var view = AppFixture.All<DesktopPasswordChanger>(popup).Single();
            // The generate button fills both fields with the same password, and every rule
            // checkbox ends up ticked.
            AppFixture.Click(view, LocalizationResourceManager.Instance["generate_pass"]);
            newPassword = view.NewPass.Text;
            Assert.Equal(newPassword, view.ConfirmPass.Text);
            Assert.All(view.Rules, rule => Assert.True(rule.IsChecked));
            // The change button's text is the localized change-password title; after the change
            // the app goes on to the Certificates page.
            AppFixture.Click(view, LocalizationResourceManager.Instance["title_pass_change"]);
        });

        await app.WaitFor(() => app.CurrentPage as Certificates);
        // The server now marks the user authorised, and the local hash is the hash of the new
        // password.
        Assert.True(app.Servers.GetUser("newbie").IsAuth);
        Assert.Equal(Hasher.GetMD5HexString(newPassword!), app.User("newbie")!.PasswordHash);
        Assert.NotEqual(oldPassword, newPassword);
    }

    [Theory]
    [InlineData("WinUI")]
    [InlineData("Android")]
    public async Task PasswordRulesFollowTheTypedPasswordAndRefuseBadOnes(string platform)
    {
        // The popup picks the mobile or the desktop changer view by platform, and both views must
        // apply the same rules.
        MauiPlatform.PlatformHost.UsePlatform(Microsoft.Maui.Devices.DevicePlatform.Create(platform));
        try
        {
            await app.Host.OnUi(() =>
            {
                // The constructor takes the current password, which the new one may not repeat.
                var popup = new PasswordChanger("Old#Pass1");
                var view = (ContentView)AppFixture.Named<Grid>(popup, "PlatformView").Children[0];
                Assert.Equal(platform == "Android" ? typeof(MobilePasswordChanger) : typeof(DesktopPasswordChanger), view.GetType());
                var newPass = AppFixture.Named<Entry>(view, "newPass");
                var confirm = AppFixture.Named<Entry>(view, "confirmPass");
                var rules = Enumerable.Range(1, 5).Select(i => AppFixture.Named<CheckBox>(view, $"Rule{i}")).ToArray();
                var errors = new[] { "newPass_errorMessage", "newPass_errorMessage2", "newPass_errorMessage3" }
                    .Select(n => AppFixture.Named<Label>(view, n)).ToArray();
                var change = () => AppFixture.Click(view, LocalizationResourceManager.Instance["title_pass_change"]);

                // The rule boxes follow the typed text as it changes: "abc" ticks only the second
                // box, and "Abcdefg1!" ticks all five.
                newPass.Text = "abc";
                Assert.Equal(new[] { false, true, false, false, false }, rules.Select(r => r.IsChecked));
                newPass.Text = "Abcdefg1!";
                Assert.All(rules, r => Assert.True(r.IsChecked));

                // Each error label stands for one failure. A confirm mismatch shows the first
                // label, reusing the current password shows the second, and a password that breaks
                // the rules shows the third.
                confirm.Text = "Abcdefg1?";
                change();
                Assert.Equal(new[] { true, false, false }, errors.Select(e => e.IsVisible));

                newPass.Text = confirm.Text = "Old#Pass1";
                change();
                Assert.Equal(new[] { false, true, false }, errors.Select(e => e.IsVisible));

                newPass.Text = confirm.Text = "abcdefgh";
                change();
                Assert.Equal(new[] { false, false, true }, errors.Select(e => e.IsVisible));

                // The first image button toggles masking on the new-password entry; clicking it
                // twice masks the entry again.
                var show = AppFixture.All<ImageButton>(view).First();
                show.SendClicked();
                Assert.False(newPass.IsPassword);
                show.SendClicked();
                Assert.True(newPass.IsPassword);
            });
        }
        finally
        {
            MauiPlatform.PlatformHost.UsePlatform(Microsoft.Maui.Devices.DevicePlatform.WinUI);
        }
    }

    [Fact]
    public async Task LanguageChangesTextsTheCultureSentToR4bAndTheStoredCulture()
    {
        var page = await app.SignInWithCertificate("demo");
        await app.Host.OnUi(() => AppFixture.Click(page, LocalizationResourceManager.Instance["settings"]));
        var settings = await app.WaitFor(() => app.CurrentPage as Settings);
        var r4b = app.Services.GetRequiredService<IR4bService>();
        var errors = new List<string?>();

        // Picker indexes 1, 2 and 0 select ru, en and md, and each choice must be saved at once as
        // the user's last culture.
        foreach (var (index, culture) in new[] { (1, "ru"), (2, "en"), (0, "md") })
        {
            await app.Host.OnUi(() => AppFixture.Named<Picker>(settings, "LanguagePicker").SelectedIndex = index);
            Assert.Equal(culture, app.User("demo")!.LastCulture);
            // The logout button on the Certificates page must already show its text in the newly
            // chosen language.
            var logout = await app.Host.OnUi(() => Task.FromResult(AppFixture.All<Button>(page).Select(b => b.Text).ToList()));
            Assert.Contains(LocalizationResourceManager.Instance.GetResourceManager().GetString("button_logout", new(culture)), logout);
            // A failing R4b login returns an error text; three distinct texts show that the chosen
            // culture is sent with the request.
            errors.Add((await r4b.LoginRequest("demo", "wrong")).ErrorText);
        }

        Assert.Equal(3, errors.Distinct().Count());
        await app.Host.OnUi(() => settings.Navigation.PopAsync());
    }

    [Fact]
    public async Task LogoutShowsLoginPageAndTheUserIsNoLongerCurrent()
    {
        var page = await app.SignInWithCertificate("demo");
        // Logout returns to LoginPage; the user row stays, and only its current flag is cleared.
        await app.Host.OnUi(() => AppFixture.Click(page, LocalizationResourceManager.Instance["button_logout"]));

        await app.WaitFor(() => app.CurrentPage as LoginPage);
        Assert.False(app.User("demo")!.CurrentUser);
    }
}

/*
 * Checks the state just after start: the login page's texts follow the chosen culture, and the
 * local database opens only through the app's context with a key held in secure storage.
 */
using System.Globalization;
using ElleVex.Localization;
using ElleVex.Pages;
using LanleRex.Database;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Storage;

namespace ElleVex.Tests;

[Collection("app")]
public class StartTests(AppFixture app)
{
    [Fact]
    public async Task StartShowsLoginPageAndItsTextsFollowTheCulture()
    {
        var login = await app.WaitFor(() => app.CurrentPage as LoginPage);
        var rm = LocalizationResourceManager.Instance.GetResourceManager();

        foreach (var culture in new[] { "ru", "en", "md" })
        {
            await app.Host.OnUi(() => LocalizationResourceManager.Instance.SetCulture(new CultureInfo(culture)));
            var expected = rm.GetString("login_button", new CultureInfo(culture));
            // For each culture, the localized login button text must be among the page's button
            // texts.
            var texts = await app.Host.OnUi(() => Task.FromResult(AppFixture.All<Button>(login).Select(b => b.Text).ToList()));
            Assert.Contains(expected, texts);
        }

        // The ru and en texts must differ, otherwise the loop above would pass even if switching
        // the culture had no effect.
        Assert.NotEqual(rm.GetString("login_button", new CultureInfo("ru")), rm.GetString("login_button", new CultureInfo("en")));
    }

    [Fact]
    public async Task TheDatabaseOpensOnlyWithTheKeyKeptInSecureStorage()
    {
        using (var db = new ApplicationContext())
            Assert.True(db.Config.Count() >= 0);
        Assert.False(string.IsNullOrEmpty(await SecureStorage.Default.GetAsync("db_pass")));

        // A raw connection opened without the key reads the file as not a database. Pooling is off
        // so the connection is closed when disposed and no handle stays open.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(Environment.CurrentDirectory, "database", "user.db")};Pooling=False");
        connection.Open();
        var count = connection.CreateCommand();
        count.CommandText = "SELECT count(*) FROM sqlite_master";
        Assert.Contains("not a database", Assert.Throws<SqliteException>(() => count.ExecuteScalar()).Message);
    }
}

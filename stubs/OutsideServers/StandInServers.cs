// Stands in for all of the app's outside parties at once (R4B API, certificate service, R4B front, public-IP echo, SMTP) on loopback.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ElleVex.Models.Additionals;
using LanleRex.Database.Models;
using LanleRex.Models.R4B;
using LanleRex.Utils;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace OutsideServers;

public sealed class StandInServers : IAsyncDisposable
{
    readonly List<WebApplication> apps = new();
    Records records;
    Front front;
    SmtpStandIn smtp;

    StandInServers(StandInSettings settings) => Settings = settings;

    public StandInSettings Settings { get; }
    /// <summary>Bases without a trailing slash, e.g. http://localhost:9101.</summary>
    public string R4bApiUri { get; private set; }
    public string CertServiceUri { get; private set; }
    public string FrontUri { get; private set; }
    public string PublicIpUri { get; private set; }
    public int SmtpPort => smtp.Port;
    public string MailDir => Path.GetFullPath(Settings.MailDir);
    public string DataDir => records.DataDir;

    /// <summary>The environment the app needs to use these stand-ins.</summary>
    public IReadOnlyList<string> EnvironmentLines =>
        [$"ELLEVEX_R4B_API_URI={R4bApiUri}", $"ELLEVEX_PUBLIC_IP_URI={PublicIpUri}"];

    /// <summary>Starts every stand-in; settings null = from the STUB_* environment variables.</summary>
    public static async Task<StandInServers> StartAsync(StandInSettings settings = null)
    {
        var servers = new StandInServers(settings ?? StandInSettings.FromEnvironment());
        try
        {
            await servers.StartAllAsync();
            return servers;
        }
        catch
        {
            await servers.DisposeAsync();
            throw;
        }
    }

    async Task StartAllAsync()
    {
        records = new Records(Settings);
        front = new Front(records, Settings);
        smtp = SmtpStandIn.Start(Settings, Settings.SmtpPort != 0 ? Settings.SmtpPort : FreePort());
        var r4b = new R4bApi(records, BuildConfig, Settings.Log);
        var certs = new CertificateServiceApi(records, Settings.Log);

        R4bApiUri = await Web(Settings.R4bPort, app =>
        {
            app.MapPost("/R4BApi/XmlRequest", (HttpContext ctx) => r4b.HandleAsync(ctx));
            app.MapPost("/stub/{op}", (HttpContext ctx, string op) => ControlEndpoint(ctx, op));
        });
        CertServiceUri = await Web(Settings.CertPort, app =>
        {
            foreach (var action in CertificateServiceApi.Actions)
                app.MapPost("/" + action, (HttpContext ctx) => certs.HandleAsync(ctx, action));
        });
        FrontUri = await Web(Settings.FrontPort, app =>
        {
            app.MapGet("/ip", (HttpContext ctx) => Text(ctx, 200, Front.RemoteAddress(ctx)));
            app.MapPost("/front/sign", (HttpContext ctx) => front.SignEndpointAsync(ctx));
        });
        PublicIpUri = await Web(Settings.IpPort, app => app.MapGet("/", (HttpContext ctx) => Text(ctx, 200, Front.RemoteAddress(ctx))));
    }

    /// <summary>Starts one Kestrel app on localhost (127.0.0.1 and ::1); port 0 picks a free one.</summary>
    async Task<string> Web(int port, Action<WebApplication> map)
    {
        for (int attempt = 0; ; attempt++)
        {
            int p = port != 0 ? port : FreePort();
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [], ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.Services.AddSingleton<IHostLifetime, QuietLifetime>(); // Ctrl+C belongs to Program, not to each host
            builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(p));
            var app = builder.Build();
            map(app);
            try
            {
                await app.StartAsync();
                apps.Add(app);
                return $"http://localhost:{p}";
            }
            catch (IOException) when (port == 0 && attempt < 10)
            {
                await app.DisposeAsync();
            }
        }
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static Task Text(HttpContext ctx, int status, string text)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "text/plain; charset=utf-8";
        return ctx.Response.WriteAsync(text);
    }

    Config BuildConfig() => new()
    {
        CertServiceURI = CertServiceUri,
        R4BFrontURI = FrontUri,
        EmailHost = "localhost",
        EmailHostPort = SmtpPort,
        EmailFrom = Settings.SmtpUser,
        EmailFromPassword = Settings.SmtpPassword,
        EmailTo = "support@stand-in.test",
    };

    // ---- control (tests and POST /stub/{op}?login=...) ----

    /// <summary>The user's tokens expire: calls answer 3, RefreshToken still works.</summary>
    public void ExpireToken(string login) => records.ExpireTokens(login);

    /// <summary>The user's sessions end: calls and RefreshToken answer 3.</summary>
    public void EndSession(string login) => records.EndSessions(login);

    /// <summary>The user's last certificate gets State false.</summary>
    public R4bCertificate RevokeLastCertificate(string login) => records.ChangeLastCertificate(login, c => c.State = false);

    /// <summary>The user's last certificate gets an ExpirationDate in the past.</summary>
    public R4bCertificate ExpireLastCertificate(string login) =>
        records.ChangeLastCertificate(login, c => c.ExpirationDate = DateTime.UtcNow.AddDays(-1));

    public IReadOnlyList<R4bCertificate> GetCertificates(string login) => records.Certificates(Known(login));

    /// <summary>Decodes a certificate's InstalledBy (base64 JSON); null when empty.</summary>
    public static DeviceInformation ReadInstalledBy(string installedBy) =>
        string.IsNullOrEmpty(installedBy) ? null : JsonSerializer.Deserialize<DeviceInformation>(Hasher.Base64Decode(installedBy));

    /// <summary>The user's RSA private key as the app gets it: PKCS#1 DER, base64.</summary>
    public string GetPrivateKey(string login) => records.PrivateKey(Known(login));

    /// <summary>A copy of the user as now (IsAuth changes with ChangePassword).</summary>
    public StandInUser GetUser(string login)
    {
        var u = Known(login);
        return new StandInUser { Login = u.Login, Password = u.Password, UserID = u.UserID, R4BID = u.R4BID, Type = u.Type, IsAuth = u.IsAuth };
    }

    /// <summary>The .eml files received so far, oldest first.</summary>
    public IReadOnlyList<string> ReceivedMails() =>
        Directory.Exists(MailDir) ? Directory.GetFiles(MailDir, "*.eml").Order().ToList() : [];

    /// <summary>Sends one request to the app's /sign as the front does and reads the answer.</summary>
    public Task<FrontSignResult> SendSignRequestAsync(FrontSignRequest request, CancellationToken ct = default) => front.SignAsync(request, ct);

    /// <summary>Whether signatureHex (the app's, hex) signs document under one of the user's issued certificates.</summary>
    public bool VerifyDocumentSignature(int userId, string document, string signatureHex) => front.Verify(userId, document, signatureHex);

    StandInUser Known(string login) => records.User(login) ?? throw new ArgumentException($"Unknown user '{login}'.");

    async Task ControlEndpoint(HttpContext ctx, string op)
    {
        string login = ctx.Request.Query["login"];
        try
        {
            string done = op switch
            {
                "expire-token" => Run(() => ExpireToken(login)),
                "end-session" => Run(() => EndSession(login)),
                "revoke-cert" => $"revoked certificate {RevokeLastCertificate(login).CertificateID}",
                "expire-cert" => $"expired certificate {ExpireLastCertificate(login).CertificateID}",
                _ => null,
            };
            Settings.Log?.Invoke($"Control {op} {login}: {done ?? "unknown"}");
            await Text(ctx, done == null ? 404 : 200, done ?? "unknown control " + op);
        }
        catch (ArgumentException e) { await Text(ctx, 404, e.Message); }
        catch (InvalidOperationException e) { await Text(ctx, 409, e.Message); }
    }

    static string Run(Action action)
    {
        action();
        return "ok";
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var app in apps)
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }
        apps.Clear();
        if (smtp != null) await smtp.DisposeAsync();
    }

    sealed class QuietLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}

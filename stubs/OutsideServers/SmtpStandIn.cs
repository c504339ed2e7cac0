// Stands in for the support mail server that the app's log mailer uses. The SmtpServer package speaks SMTP
// (STARTTLS with localhost.pem, AUTH PLAIN/LOGIN); this class takes the one configured login and writes each mail
// to the mail folder as an .eml file.
using System.Buffers;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace OutsideServers;

sealed class SmtpStandIn : MessageStore, IAsyncDisposable
{
    readonly CancellationTokenSource stop = new();
    readonly X509Certificate2 certificate;
    readonly StandInSettings settings;
    readonly string mailDir;
    int received;

    public int Port { get; }

    SmtpStandIn(StandInSettings settings, int port)
    {
        this.settings = settings;
        Port = port;
        mailDir = Path.GetFullPath(settings.MailDir);
        using var pem = X509Certificate2.CreateFromPemFile(Path.Combine(AppContext.BaseDirectory, "localhost.pem"),
            Path.Combine(AppContext.BaseDirectory, "localhost.key"));
        certificate = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>Listens on 127.0.0.1 and ::1 at the given port.</summary>
    public static SmtpStandIn Start(StandInSettings settings, int port)
    {
        var smtp = new SmtpStandIn(settings, port);
        var options = new SmtpServerOptionsBuilder().ServerName("localhost");
        foreach (var address in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
            options.Endpoint(e => e.Endpoint(new IPEndPoint(address, port)).Certificate(smtp.certificate).AuthenticationRequired(true));
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(smtp);
        services.Add(new DelegatingUserAuthenticator((user, password) =>
        {
            bool ok = string.Equals(user, settings.SmtpUser, StringComparison.OrdinalIgnoreCase) && password == settings.SmtpPassword;
            settings.Log?.Invoke($"SMTP AUTH {user}: {(ok ? "accepted" : "refused")}");
            return ok;
        }));
        _ = new SmtpServer.SmtpServer(options.Build(), services).StartAsync(smtp.stop.Token);
        return smtp;
    }

    public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
        ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(mailDir);
        string name = $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref received):D4}.eml";
        await File.WriteAllBytesAsync(Path.Combine(mailDir, name), buffer.ToArray(), cancellationToken);
        settings.Log?.Invoke($"SMTP mail from {transaction.From.AsAddress()} to {string.Join(", ", transaction.To.Select(t => t.AsAddress()))} saved as {name}");
        return SmtpResponse.Ok;
    }

    public async ValueTask DisposeAsync()
    {
        await stop.CancelAsync();
        certificate.Dispose();
    }
}

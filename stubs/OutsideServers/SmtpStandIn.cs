// Stands in for the support mail server that the app's log mailer uses (SMTP with STARTTLS and AUTH PLAIN/LOGIN).
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace OutsideServers;

sealed class SmtpStandIn : IAsyncDisposable
{
    readonly List<TcpListener> listeners = new();
    readonly CancellationTokenSource stop = new();
    readonly X509Certificate2 certificate;
    readonly StandInSettings settings;
    readonly string mailDir;
    int received;

    public int Port { get; private set; }

    SmtpStandIn(StandInSettings settings)
    {
        this.settings = settings;
        mailDir = Path.GetFullPath(settings.MailDir);
        using var pem = X509Certificate2.CreateFromPemFile(Path.Combine(AppContext.BaseDirectory, "localhost.pem"),
            Path.Combine(AppContext.BaseDirectory, "localhost.key"));
        certificate = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>Listens on 127.0.0.1 and, on the same port, ::1.</summary>
    public static SmtpStandIn Start(StandInSettings settings)
    {
        var smtp = new SmtpStandIn(settings);
        var v4 = new TcpListener(IPAddress.Loopback, settings.SmtpPort);
        v4.Start();
        smtp.Port = ((IPEndPoint)v4.LocalEndpoint).Port;
        var v6 = new TcpListener(IPAddress.IPv6Loopback, smtp.Port);
        v6.Start();
        foreach (var listener in new[] { v4, v6 })
        {
            smtp.listeners.Add(listener);
            _ = smtp.AcceptLoop(listener);
        }
        return smtp;
    }

    async Task AcceptLoop(TcpListener listener)
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop.Token); }
            catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                    try { await Converse(client.GetStream()); }
                    catch (Exception e) { settings.Log?.Invoke("SMTP connection dropped: " + e.Message); }
            });
        }
    }

    async Task Converse(Stream stream)
    {
        var io = new LineIO(stream);
        bool tls = false, authenticated = false;
        string from = null;
        var recipients = new List<string>();
        await io.Send("220 localhost ESMTP stand-in ready");
        while (await io.ReadLine() is { } line)
        {
            int space = line.IndexOf(' ');
            string verb = (space < 0 ? line : line[..space]).ToUpperInvariant(), arg = space < 0 ? "" : line[(space + 1)..].Trim();
            switch (verb)
            {
                case "EHLO":
                    await io.Send("250-localhost greets " + arg, tls ? "250 AUTH PLAIN LOGIN" : "250 STARTTLS");
                    break;
                case "STARTTLS":
                    await io.Send("220 2.0.0 Ready to start TLS");
                    var ssl = new SslStream(stream);
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate }, stop.Token);
                    io = new LineIO(ssl);
                    tls = true;
                    break;
                case "AUTH":
                    if (!tls) { await io.Send("530 5.7.0 Must issue a STARTTLS command first"); break; }
                    authenticated = await Authenticate(io, arg);
                    await io.Send(authenticated ? "235 2.7.0 Authentication successful" : "535 5.7.8 Authentication credentials invalid");
                    break;
                case "MAIL":
                    var m = Regex.Match(arg, @"^FROM:\s*<([^>]*)>", RegexOptions.IgnoreCase);
                    if (!authenticated) await io.Send("530 5.7.0 Authentication required");
                    else if (!m.Success) await io.Send("501 5.5.4 Syntax: MAIL FROM:<address>");
                    else { from = m.Groups[1].Value; recipients.Clear(); await io.Send("250 2.1.0 Ok"); }
                    break;
                case "RCPT":
                    var r = Regex.Match(arg, @"^TO:\s*<([^>]+)>", RegexOptions.IgnoreCase);
                    if (from == null || !r.Success) await io.Send("503 5.5.1 Need MAIL FROM and RCPT TO:<address>");
                    else { recipients.Add(r.Groups[1].Value); await io.Send("250 2.1.5 Ok"); }
                    break;
                case "DATA":
                    if (recipients.Count == 0) { await io.Send("503 5.5.1 Need RCPT first"); break; }
                    await io.Send("354 End data with <CR><LF>.<CR><LF>");
                    var message = await ReadMessage(io);
                    if (message == null) return;
                    await io.Send("250 2.0.0 Ok: queued as " + Save(from, recipients, message));
                    from = null;
                    recipients.Clear();
                    break;
                case "RSET":
                    from = null;
                    recipients.Clear();
                    await io.Send("250 2.0.0 Ok");
                    break;
                case "NOOP":
                    await io.Send("250 2.0.0 Ok");
                    break;
                case "QUIT":
                    await io.Send("221 2.0.0 Bye");
                    return;
                default:
                    await io.Send("502 5.5.2 Command not recognized");
                    break;
            }
        }
    }

    /// <summary>Reads the credentials of AUTH PLAIN or AUTH LOGIN and checks them against the configured sender.</summary>
    async Task<bool> Authenticate(LineIO io, string arg)
    {
        string[] parts = arg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string mechanism = parts.Length > 0 ? parts[0].ToUpperInvariant() : "", initial = parts.Length > 1 ? parts[1] : null;
        string user = null, password = null;
        try
        {
            if (mechanism == "PLAIN")
            {
                string[] fields = Decode(initial ?? await Challenge(io, "")).Split('\0');
                if (fields.Length == 3)
                    (user, password) = (fields[1], fields[2]);
            }
            else if (mechanism == "LOGIN")
            {
                user = Decode(initial ?? await Challenge(io, "VXNlcm5hbWU6")); // "Username:"
                password = Decode(await Challenge(io, "UGFzc3dvcmQ6")); // "Password:"
            }
        }
        catch (FormatException) { }
        bool ok = string.Equals(user, settings.SmtpUser, StringComparison.OrdinalIgnoreCase) && password == settings.SmtpPassword;
        settings.Log?.Invoke($"SMTP AUTH {mechanism} {user}: {(ok ? "accepted" : "refused")}");
        return ok;
    }

    static string Decode(string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64 ?? ""));

    static async Task<string> Challenge(LineIO io, string text)
    {
        await io.Send("334 " + text);
        return (await io.ReadLine())?.Trim();
    }

    /// <summary>The message up to the lone dot, dot-unstuffed, CRLF line ends; null when the client went away.</summary>
    static async Task<byte[]> ReadMessage(LineIO io)
    {
        var message = new MemoryStream();
        while (await io.ReadLineBytes() is { } line)
        {
            if (line is [(byte)'.']) return message.ToArray();
            int skip = line.Length > 0 && line[0] == '.' ? 1 : 0;
            message.Write(line, skip, line.Length - skip);
            message.Write("\r\n"u8);
        }
        return null;
    }

    string Save(string from, List<string> recipients, byte[] message)
    {
        Directory.CreateDirectory(mailDir);
        string name = $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref received):D4}.eml";
        var trace = new StringBuilder($"Return-Path: <{from}>\r\n");
        foreach (var r in recipients) trace.Append($"Delivered-To: {r}\r\n");
        File.WriteAllBytes(Path.Combine(mailDir, name), [.. Encoding.UTF8.GetBytes(trace.ToString()), .. message]);
        settings.Log?.Invoke($"SMTP mail from {from} to {string.Join(", ", recipients)} saved as {name}");
        return name;
    }

    public async ValueTask DisposeAsync()
    {
        await stop.CancelAsync();
        foreach (var l in listeners) l.Stop();
        certificate.Dispose();
    }

    /// <summary>Reads CRLF (or LF) ended lines as raw bytes and writes reply lines.</summary>
    sealed class LineIO(Stream stream)
    {
        readonly byte[] buffer = new byte[8192];
        int pos, len;

        public async Task<byte[]> ReadLineBytes()
        {
            var line = new MemoryStream();
            while (true)
            {
                if (pos == len)
                {
                    len = await stream.ReadAsync(buffer);
                    pos = 0;
                    if (len == 0) return null;
                }
                int end = Array.IndexOf(buffer, (byte)'\n', pos, len - pos);
                if (end < 0)
                {
                    line.Write(buffer, pos, len - pos);
                    pos = len;
                    continue;
                }
                line.Write(buffer, pos, end - pos);
                pos = end + 1;
                var bytes = line.ToArray();
                return bytes is [.., (byte)'\r'] ? bytes[..^1] : bytes;
            }
        }

        public async Task<string> ReadLine() => await ReadLineBytes() is { } b ? Encoding.UTF8.GetString(b) : null;

        public async Task Send(params string[] lines)
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes(string.Join("", lines.Select(l => l + "\r\n"))));
            await stream.FlushAsync();
        }
    }
}

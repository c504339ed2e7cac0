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
    const int MaxMessage = 50 * 1024 * 1024;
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
        using var pem = X509Certificate2.CreateFromPemFile(settings.SmtpCertFile, settings.SmtpKeyFile);
        certificate = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
    }

    public static SmtpStandIn Start(StandInSettings settings)
    {
        var smtp = new SmtpStandIn(settings);
        for (int attempt = 0; ; attempt++)
        {
            var v4 = new TcpListener(IPAddress.Loopback, settings.SmtpPort);
            v4.Start();
            int port = ((IPEndPoint)v4.LocalEndpoint).Port;
            var v6 = new TcpListener(IPAddress.IPv6Loopback, port);
            try { v6.Start(); }
            catch (SocketException e) when (e.SocketErrorCode is SocketError.AddressFamilyNotSupported or SocketError.AddressNotAvailable)
            {
                v6 = null; // no IPv6 here
            }
            catch (SocketException) when (settings.SmtpPort == 0 && attempt < 10)
            {
                v4.Stop(); // the port is taken on ::1: try another
                continue;
            }
            catch
            {
                v4.Stop();
                throw;
            }
            smtp.Port = port;
            foreach (var l in new[] { v4, v6 }.Where(l => l != null))
            {
                smtp.listeners.Add(l);
                _ = smtp.AcceptLoop(l);
            }
            return smtp;
        }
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
                    catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or System.Security.Authentication.AuthenticationException)
                    {
                        settings.Log?.Invoke("SMTP connection dropped: " + e.Message);
                    }
            });
        }
    }

    async Task Converse(Stream stream)
    {
        var io = new LineIO(stream);
        bool tls = false, greeted = false, authenticated = false;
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
                    greeted = true; from = null; recipients.Clear();
                    await io.Send("250-localhost greets " + arg, "250-SIZE " + MaxMessage, "250-8BITMIME",
                        tls ? "250 AUTH PLAIN LOGIN" : "250 STARTTLS");
                    break;
                case "HELO":
                    greeted = true; from = null; recipients.Clear();
                    await io.Send("250 localhost");
                    break;
                case "STARTTLS":
                    if (tls) { await io.Send("503 5.5.1 TLS already active"); break; }
                    await io.Send("220 2.0.0 Ready to start TLS");
                    var ssl = new SslStream(stream);
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate }, stop.Token);
                    stream = ssl; io = new LineIO(ssl);
                    tls = true; greeted = false; authenticated = false; from = null; recipients.Clear();
                    break;
                case "AUTH":
                    if (!tls) await io.Send("530 5.7.0 Must issue a STARTTLS command first");
                    else if (!greeted) await io.Send("503 5.5.1 Send EHLO first");
                    else if (authenticated) await io.Send("503 5.5.1 Already authenticated");
                    else if (await Authenticate(io, arg) is { } reply)
                    {
                        authenticated = reply.StartsWith("235");
                        await io.Send(reply);
                    }
                    else return;
                    break;
                case "MAIL":
                    var m = Regex.Match(arg, @"^FROM:\s*<([^>]*)>", RegexOptions.IgnoreCase);
                    if (!authenticated) await io.Send("530 5.7.0 Authentication required");
                    else if (from != null) await io.Send("503 5.5.1 Sender already given");
                    else if (!m.Success) await io.Send("501 5.5.4 Syntax: MAIL FROM:<address>");
                    else { from = m.Groups[1].Value; await io.Send("250 2.1.0 Ok"); }
                    break;
                case "RCPT":
                    var r = Regex.Match(arg, @"^TO:\s*<([^>]+)>", RegexOptions.IgnoreCase);
                    if (from == null) await io.Send("503 5.5.1 Need MAIL first");
                    else if (!r.Success) await io.Send("501 5.5.4 Syntax: RCPT TO:<address>");
                    else { recipients.Add(r.Groups[1].Value); await io.Send("250 2.1.5 Ok"); }
                    break;
                case "DATA":
                    if (recipients.Count == 0) { await io.Send("503 5.5.1 Need RCPT first"); break; }
                    await io.Send("354 End data with <CR><LF>.<CR><LF>");
                    var message = await ReadMessage(io);
                    if (message == null) return;
                    if (message.Length > MaxMessage) await io.Send("552 5.3.4 Message too big");
                    else await io.Send("250 2.0.0 Ok: queued as " + Save(from, recipients, message));
                    from = null; recipients.Clear();
                    break;
                case "RSET":
                    from = null; recipients.Clear();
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

    /// <summary>The reply to AUTH, or null when the client went away.</summary>
    async Task<string> Authenticate(LineIO io, string arg)
    {
        string[] parts = arg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string mechanism = parts.Length > 0 ? parts[0].ToUpperInvariant() : "", initial = parts.Length > 1 ? parts[1] : null;
        string user, password;
        try
        {
            if (mechanism == "PLAIN")
            {
                string response = initial ?? await Challenge(io, "");
                if (response == null) return null;
                if (response == "*") return "501 5.0.0 Authentication cancelled";
                string[] fields = Encoding.UTF8.GetString(Convert.FromBase64String(response)).Split('\0');
                if (fields.Length != 3) return "501 5.5.2 Malformed PLAIN response";
                (user, password) = (fields[1], fields[2]);
            }
            else if (mechanism == "LOGIN")
            {
                string u = initial ?? await Challenge(io, "VXNlcm5hbWU6"); // "Username:"
                if (u == null) return null;
                if (u == "*") return "501 5.0.0 Authentication cancelled";
                string p = await Challenge(io, "UGFzc3dvcmQ6"); // "Password:"
                if (p == null) return null;
                if (p == "*") return "501 5.0.0 Authentication cancelled";
                (user, password) = (Encoding.UTF8.GetString(Convert.FromBase64String(u)), Encoding.UTF8.GetString(Convert.FromBase64String(p)));
            }
            else return "504 5.5.4 Unrecognized authentication type";
        }
        catch (FormatException)
        {
            return "501 5.5.2 Cannot decode the response";
        }
        bool ok = string.Equals(user, settings.SmtpUser, StringComparison.OrdinalIgnoreCase) && password == settings.SmtpPassword;
        settings.Log?.Invoke($"SMTP AUTH {mechanism} {user}: {(ok ? "accepted" : "refused")}");
        return ok ? "235 2.7.0 Authentication successful" : "535 5.7.8 Authentication credentials invalid";
    }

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
            if (message.Length <= MaxMessage)
            {
                int skip = line.Length > 0 && line[0] == '.' ? 1 : 0;
                message.Write(line, skip, line.Length - skip);
                message.Write("\r\n"u8);
            }
        }
        return null;
    }

    string Save(string from, List<string> recipients, byte[] message)
    {
        Directory.CreateDirectory(mailDir);
        string name = $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref received):D4}.eml";
        var trace = new StringBuilder($"Return-Path: <{from}>\r\n");
        foreach (var r in recipients) trace.Append($"Delivered-To: {r}\r\n");
        string temp = Path.Combine(mailDir, name + ".part");
        using (var file = File.Create(temp))
        {
            file.Write(Encoding.UTF8.GetBytes(trace.ToString()));
            file.Write(message);
        }
        File.Move(temp, Path.Combine(mailDir, name)); // readers never see half a message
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
                    if (line.Length > 1024 * 1024) throw new IOException("Line too long.");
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

// Settings of the stand-ins for the app's outside parties (ports, files, SMTP login), read from STUB_* environment variables.
namespace OutsideServers;

public sealed class StandInSettings
{
    /// <summary>R4B API port (STUB_R4B_PORT). 0 picks a free port.</summary>
    public int R4bPort { get; set; } = 9101;
    /// <summary>Certificate service port (STUB_CERT_PORT).</summary>
    public int CertPort { get; set; } = 9102;
    /// <summary>R4B front port (STUB_FRONT_PORT).</summary>
    public int FrontPort { get; set; } = 9103;
    /// <summary>Public-IP echo port (STUB_IP_PORT).</summary>
    public int IpPort { get; set; } = 9104;
    /// <summary>SMTP port (STUB_SMTP_PORT).</summary>
    public int SmtpPort { get; set; } = 9125;
    /// <summary>The app's local signing endpoint that the front calls (STUB_APP_SIGN_URI).</summary>
    public string AppSignUri { get; set; } = "http://localhost:8181/sign";
    /// <summary>Users file (STUB_USERS), default users.json beside the program.</summary>
    public string UsersFile { get; set; } = Path.Combine(AppContext.BaseDirectory, "users.json");
    /// <summary>Where received mails are written as .eml (STUB_MAIL_DIR).</summary>
    public string MailDir { get; set; } = "stub-mail";
    /// <summary>Where the CA and the users' RSA keys are kept across restarts (STUB_DATA_DIR).</summary>
    public string DataDir { get; set; } = "stub-data";
    /// <summary>The only SMTP login accepted, also the config's EmailFrom (STUB_SMTP_USER).</summary>
    public string SmtpUser { get; set; } = "logs@stand-in.test";
    /// <summary>Its password, also the config's EmailFromPassword (STUB_SMTP_PASSWORD).</summary>
    public string SmtpPassword { get; set; } = "Relay#Pass-2024";
    /// <summary>Where the stand-ins report what they do; null for silence.</summary>
    public Action<string> Log { get; set; }

    public static StandInSettings FromEnvironment()
    {
        var s = new StandInSettings();
        s.R4bPort = Int("STUB_R4B_PORT", s.R4bPort);
        s.CertPort = Int("STUB_CERT_PORT", s.CertPort);
        s.FrontPort = Int("STUB_FRONT_PORT", s.FrontPort);
        s.IpPort = Int("STUB_IP_PORT", s.IpPort);
        s.SmtpPort = Int("STUB_SMTP_PORT", s.SmtpPort);
        s.AppSignUri = Str("STUB_APP_SIGN_URI", s.AppSignUri);
        s.UsersFile = Str("STUB_USERS", s.UsersFile);
        s.MailDir = Str("STUB_MAIL_DIR", s.MailDir);
        s.DataDir = Str("STUB_DATA_DIR", s.DataDir);
        s.SmtpUser = Str("STUB_SMTP_USER", s.SmtpUser);
        s.SmtpPassword = Str("STUB_SMTP_PASSWORD", s.SmtpPassword);
        return s;
    }

    static string Str(string name, string fallback) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;

    static int Int(string name, int fallback) =>
        int.TryParse(Environment.GetEnvironmentVariable(name), out var v) ? v : fallback;
}

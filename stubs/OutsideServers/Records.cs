// Stands in for the R4B back end's records: users, sessions, certificate orders, issued certificates and the issuing CA.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using LanleRex.Models.R4B;
using LanleRex.Utils;

namespace OutsideServers;

/// <summary>A user of users.json.</summary>
public sealed class StandInUser
{
    public string Login { get; set; }
    /// <summary>The password as first given (ChangePassword changes only the kept hash).</summary>
    public string Password { get; set; }
    public int UserID { get; set; }
    public int R4BID { get; set; }
    public int Type { get; set; }
    public bool IsAuth { get; set; }
    internal string PasswordHash;
}

sealed class Session
{
    public string Token;
    public StandInUser User;
    public DateTime Created, Expires;
    public bool Ended;
}

sealed class CertOrder
{
    public StandInUser User;
    public string PosCode, SecretKey, Password, Status = "OPENED";
    public IssuedCertificate Issued;
}

sealed class IssuedCertificate
{
    public R4bCertificate Record;
    public CertOrder Order;
    public X509Certificate2 Certificate;
}

sealed class Records
{
    readonly object sync = new();
    readonly List<StandInUser> users;
    readonly Dictionary<string, Session> sessions = new();
    readonly List<CertOrder> orders = new();
    readonly List<IssuedCertificate> issued = new();
    readonly Dictionary<string, RSA> keys = new();
    readonly string dataDir;
    static readonly TimeSpan TokenLifetime = TimeSpan.FromMinutes(30);
    int nextCertificateId = 1001;

    public X509Certificate2 Ca { get; }

    public Records(StandInSettings settings)
    {
        users = JsonSerializer.Deserialize<List<StandInUser>>(File.ReadAllText(settings.UsersFile),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        foreach (var u in users)
            u.PasswordHash = Hasher.GetMD5HexString(u.Password);
        dataDir = Path.GetFullPath(settings.DataDir);
        Directory.CreateDirectory(Path.Combine(dataDir, "keys"));
        Ca = LoadOrCreateCa();
    }

    public string DataDir => dataDir;

    public StandInUser User(string login) =>
        users.FirstOrDefault(u => string.Equals(u.Login, login?.Trim(), StringComparison.OrdinalIgnoreCase));

    public StandInUser UserById(int id) => users.FirstOrDefault(u => u.UserID == id);

    StandInUser Known(string login) => User(login) ?? throw new ArgumentException($"Unknown user '{login}'.");

    // ---- sessions ----

    public Session Login(string login, string passwordHash)
    {
        lock (sync)
        {
            var user = User(login);
            if (user == null || !string.Equals(user.PasswordHash, passwordHash, StringComparison.OrdinalIgnoreCase))
                return null;
            return NewSession(user);
        }
    }

    Session NewSession(StandInUser user)
    {
        var now = DateTime.UtcNow;
        var s = new Session
        {
            Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
            User = user, Created = now, Expires = now + TokenLifetime
        };
        sessions[s.Token] = s;
        return s;
    }

    /// <summary>The token's user when the token is known, not expired and not ended.</summary>
    public StandInUser Authenticate(string token)
    {
        lock (sync)
            return token != null && sessions.TryGetValue(token, out var s) && !s.Ended && s.Expires > DateTime.UtcNow ? s.User : null;
    }

    /// <summary>A new session for a known token that was not ended (expired is fine); the old token stops working.</summary>
    public Session Refresh(string token)
    {
        lock (sync)
        {
            if (token == null || !sessions.TryGetValue(token, out var old) || old.Ended)
                return null;
            sessions.Remove(token);
            return NewSession(old.User);
        }
    }

    public void ExpireTokens(string login)
    {
        var user = Known(login);
        lock (sync)
            foreach (var s in sessions.Values.Where(s => s.User == user))
                s.Expires = DateTime.UtcNow.AddSeconds(-1);
    }

    public void EndSessions(string login)
    {
        var user = Known(login);
        lock (sync)
            foreach (var s in sessions.Values.Where(s => s.User == user))
                s.Ended = true;
    }

    /// <summary>False when the old hash is wrong.</summary>
    public bool ChangePassword(StandInUser user, string oldHash, string newHash)
    {
        lock (sync)
        {
            if (!string.Equals(user.PasswordHash, oldHash, StringComparison.OrdinalIgnoreCase)) return false;
            user.PasswordHash = newHash.ToLowerInvariant();
            user.IsAuth = true;
            return true;
        }
    }

    // ---- keys ----

    RSA Key(StandInUser user)
    {
        lock (sync)
        {
            if (keys.TryGetValue(user.Login, out var rsa)) return rsa;
            string path = Path.Combine(dataDir, "keys", user.Login.ToLowerInvariant() + ".pem");
            if (File.Exists(path))
            {
                rsa = RSA.Create();
                rsa.ImportFromPem(File.ReadAllText(path));
            }
            else
            {
                rsa = RSA.Create(2048);
                File.WriteAllText(path, rsa.ExportRSAPrivateKeyPem());
            }
            return keys[user.Login] = rsa;
        }
    }

    /// <summary>The user's RSA private key, PKCS#1 DER, base64 (as UserInfo.PrivateKey carries it).</summary>
    public string PrivateKey(StandInUser user)
    {
        lock (sync) return Convert.ToBase64String(Key(user).ExportRSAPrivateKey());
    }

    public RSA PublicKey(StandInUser user)
    {
        var rsa = RSA.Create();
        lock (sync) rsa.ImportParameters(Key(user).ExportParameters(false));
        return rsa;
    }

    // ---- certificates ----

    static R4bCertificate Copy(R4bCertificate c) => new()
    {
        CertificateID = c.CertificateID, CertificateData = c.CertificateData, IssuedDate = c.IssuedDate,
        ExpirationDate = c.ExpirationDate, IssuedBy = c.IssuedBy, CertificateSN = c.CertificateSN,
        State = c.State, InstalledBy = c.InstalledBy
    };

    public List<R4bCertificate> Certificates(StandInUser user)
    {
        lock (sync)
            return issued.Where(i => i.Order.User == user).OrderBy(i => i.Record.CertificateID).Select(i => Copy(i.Record)).ToList();
    }

    /// <summary>The user's certificates, newest first.</summary>
    public List<X509Certificate2> X509Of(StandInUser user)
    {
        lock (sync)
            return issued.Where(i => i.Order.User == user).OrderByDescending(i => i.Record.CertificateID).Select(i => i.Certificate).ToList();
    }

    public R4bCertificate Certificate(StandInUser user, int id)
    {
        lock (sync)
            return issued.FirstOrDefault(i => i.Order.User == user && i.Record.CertificateID == id)?.Record is { } r ? Copy(r) : null;
    }

    /// <summary>0, 40 (unknown to the user), 99 (revoked) or 98 (order not yet confirmed).</summary>
    public int AssignDevice(StandInUser user, int id, string installedBy)
    {
        lock (sync)
        {
            var c = issued.FirstOrDefault(i => i.Order.User == user && i.Record.CertificateID == id);
            if (c == null) return 40;
            if (!c.Record.State) return 99;
            if (c.Order.Status != "RECEIVED") return 98;
            c.Record.InstalledBy = installedBy;
            return 0;
        }
    }

    /// <summary>Changes the user's last certificate and answers a copy of it.</summary>
    public R4bCertificate ChangeLastCertificate(string login, Action<R4bCertificate> change)
    {
        lock (sync)
        {
            var user = Known(login);
            var last = issued.Where(i => i.Order.User == user).MaxBy(i => i.Record.CertificateID)
                ?? throw new InvalidOperationException($"User '{login}' has no certificate.");
            change(last.Record);
            return Copy(last.Record);
        }
    }

    // ---- orders ----

    /// <summary>The user's open order with that password (existed = true), else a new one.</summary>
    public (CertOrder order, bool existed) CreateOrder(StandInUser user, string password)
    {
        lock (sync)
        {
            var open = orders.FirstOrDefault(o => o.User == user && o.Password == password && o.Status != "RECEIVED");
            if (open != null) return (open, true);
            var order = new CertOrder
            {
                User = user, Password = password,
                PosCode = "T" + RandomNumberGenerator.GetInt32(10_000_000, 100_000_000),
                SecretKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant()
            };
            orders.Add(order);
            return (order, false);
        }
    }

    public CertOrder FindOrder(string userId, string terminalId, string password, string email)
    {
        lock (sync)
            return orders.FirstOrDefault(o => o.User.UserID.ToString() == userId && o.PosCode == terminalId
                && o.Password == password && string.Equals(o.User.Login, email, StringComparison.OrdinalIgnoreCase));
    }

    public string Status(CertOrder order)
    {
        lock (sync) return order.Status;
    }

    /// <summary>Issues a certificate for the CSR under the CA; null when the order is not OPENED.</summary>
    public IssuedCertificate Issue(CertOrder order, CertificateRequest csr)
    {
        csr.CertificateExtensions.Clear();
        csr.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        csr.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.KeyEncipherment, true));
        csr.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(csr.PublicKey, false));
        csr.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Ca, true, false));
        byte[] serial = RandomNumberGenerator.GetBytes(16);
        serial[0] = (byte)((serial[0] & 0x7F) | 0x10); // positive, no leading zero byte
        var now = DateTimeOffset.UtcNow;
        var notBefore = new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, TimeSpan.Zero).AddMinutes(-5);
        lock (sync)
        {
            if (order.Status != "OPENED") return null;
            var cert = csr.Create(Ca, notBefore, notBefore.AddYears(1), serial);
            var item = new IssuedCertificate
            {
                Order = order, Certificate = cert,
                Record = new R4bCertificate
                {
                    CertificateID = nextCertificateId++,
                    CertificateData = Convert.ToBase64String(cert.RawData),
                    IssuedDate = notBefore.UtcDateTime,
                    ExpirationDate = notBefore.AddYears(1).UtcDateTime,
                    IssuedBy = cert.Issuer,
                    CertificateSN = cert.SerialNumber,
                    State = true,
                    InstalledBy = ""
                }
            };
            issued.Add(item);
            order.Issued = item;
            order.Status = "COMPLETED";
            return item;
        }
    }

    /// <summary>The issued certificate's PEM; null before the order is COMPLETED.</summary>
    public string CertificatePem(CertOrder order)
    {
        lock (sync) return order.Issued?.Certificate.ExportCertificatePem();
    }

    /// <summary>Confirms the order (COMPLETED or already RECEIVED); false in any other state.</summary>
    public bool Receive(CertOrder order)
    {
        lock (sync)
        {
            if (order.Status is not ("COMPLETED" or "RECEIVED")) return false;
            order.Status = "RECEIVED";
            return true;
        }
    }

    X509Certificate2 LoadOrCreateCa()
    {
        string certPath = Path.Combine(dataDir, "ca-cert.pem"), keyPath = Path.Combine(dataDir, "ca-key.pem");
        if (!File.Exists(certPath) || !File.Exists(keyPath))
        {
            using var rsa = RSA.Create(2048);
            var req = new CertificateRequest("CN=R4B Stand-in Issuing CA, O=Stand-in, C=MD", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
            using var ca = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
            File.WriteAllText(keyPath, rsa.ExportPkcs8PrivateKeyPem());
            File.WriteAllText(certPath, ca.ExportCertificatePem());
        }
        return X509Certificate2.CreateFromPemFile(certPath, keyPath);
    }
}

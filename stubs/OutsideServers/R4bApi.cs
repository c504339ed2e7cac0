// Stands in for the R4B API (POST /R4BApi/XmlRequest): login, password change, tokens, the user's certificates and orders.
using System.Text;
using System.Text.Json;
using System.Xml.Serialization;
using LanleRex.Database.Models;
using LanleRex.Models.R4B;
using LanleRex.Utils;
using Microsoft.AspNetCore.Http;
using R4bData = LanleRex.Models.R4B.Data;

namespace OutsideServers;

sealed class R4bApi(Records records, Func<Config> config, Action<string> log)
{
    static readonly XmlSerializer RequestSerializer = new(typeof(R4BReqeust));

    // Error texts by the request's Client.Culture: eng, rus, mold.
    static readonly Dictionary<string, string[]> Texts = new()
    {
        ["BadLogin"] = ["Invalid login or password.", "Неверный логин или пароль.", "Login sau parolă incorectă."],
        ["BadRequest"] = ["The request is malformed or names no known action.", "Некорректный запрос или неизвестное действие.", "Cererea este incorectă sau acțiunea este necunoscută."],
        ["BadToken"] = ["The session token is invalid or has expired.", "Токен сессии недействителен или истёк.", "Tokenul sesiunii este invalid sau a expirat."],
        ["WrongOldPassword"] = ["The old password is incorrect.", "Старый пароль указан неверно.", "Parola veche este incorectă."],
        ["CertNotFound"] = ["The certificate was not found.", "Сертификат не найден.", "Certificatul nu a fost găsit."],
        ["NotConfirmed"] = ["The certificate order has not been confirmed yet.", "Заказ сертификата ещё не подтверждён.", "Comanda certificatului nu a fost încă confirmată."],
        ["Revoked"] = ["The certificate has been revoked.", "Сертификат отозван.", "Certificatul a fost revocat."],
        ["OrderExists"] = ["An open order with this password already exists.", "Открытый заказ с этим паролем уже существует.", "Există deja o comandă deschisă cu această parolă."],
    };

    static string Text(string key, string culture) =>
        Texts[key][culture?.Trim().ToLowerInvariant() switch { "rus" => 1, "mold" => 2, _ => 0 }];

    public async Task HandleAsync(HttpContext ctx)
    {
        // Read as text: the app's XML declares utf-16 while its bytes are UTF-8.
        string body = await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync();
        R4BResponse response;
        string action = "?";
        try
        {
            var request = (R4BReqeust)RequestSerializer.Deserialize(new StringReader(body));
            (response, action) = Dispatch(request);
        }
        catch (InvalidOperationException)
        {
            response = Fail(null, 2, "BadRequest");
        }
        log?.Invoke($"R4B {action} -> {response.ErrorCode}{(response.ErrorCode != 0 ? " " + response.ErrorText : "")}");
        ctx.Response.ContentType = "application/xml; charset=utf-8";
        await ctx.Response.WriteAsync(Base.SerializeToXmlString(response), Encoding.UTF8);
    }

    static R4BResponse Fail(string culture, int code, string key, R4B data = null) =>
        new() { ErrorCode = code, ErrorText = Text(key, culture), Data = data == null ? null : new R4bData { R4B = data } };

    static R4BResponse Ok(R4B data) => new() { Data = new R4bData { R4B = data } };

    (R4BResponse, string) Dispatch(R4BReqeust request)
    {
        string culture = request?.Client?.Culture;
        var a = request?.Actions?.R4B;
        var cert = a?.R4BUserCertificate;
        string action = a == null ? null
            : a.LoginRequest != null ? "LoginRequest"
            : a.GetUserCertificates != null ? "GetUserCertificates"
            : a.ChangePassword != null ? "ChangePassword"
            : a.RefreshToken != null ? "RefreshToken" // <RefreshToken /> comes back as a plain object
            : cert?.AssignDeviceToCertificate != null ? "AssignDeviceToCertificate"
            : cert?.GetCertificate != null ? "GetCertificate"
            : cert?.CreateOrder != null ? "CreateOrder"
            : null;
        if (action == null)
            return (Fail(culture, 2, "BadRequest"), "?");
        if (action == "LoginRequest")
            return (Login(a.LoginRequest, culture), action);
        string token = request.Auth?.Token;
        if (action == "RefreshToken")
        {
            var next = records.Refresh(token);
            return (next == null ? Fail(culture, 3, "BadToken")
                : Ok(new R4B { RefreshToken = new RefreshToken { NewToken = next.Token, ExpirationDate = next.Expires } }), action);
        }
        var user = records.Authenticate(token);
        if (user == null)
            return (Fail(culture, 3, "BadToken"), action);
        return (action switch
        {
            "GetUserCertificates" => Ok(new R4B { GetUserCertificates = new UserCertificates { Certificates = records.Certificates(user) } }),
            "ChangePassword" => records.ChangePassword(user, a.ChangePassword.OldPasswordHash, a.ChangePassword.NewPasswordHash)
                ? Ok(new R4B())
                : Fail(culture, 4, "WrongOldPassword"),
            "AssignDeviceToCertificate" => Assign(user, cert.AssignDeviceToCertificate, culture),
            "GetCertificate" => records.Certificate(user, cert.GetCertificate.ID) is { } c
                ? Ok(new R4B { GetCertificate = new GetCertificateResponse { Certificate = c } })
                : Fail(culture, 40, "CertNotFound"),
            _ => CreateOrder(user, cert.CreateOrder.PasswordHash, culture),
        }, action);
    }

    R4BResponse Login(LoginRequest login, string culture)
    {
        var session = records.Login(login.Login, login.PasswordHash);
        if (session == null)
            return Fail(culture, 1, "BadLogin");
        var user = session.User;
        return Ok(new R4B
        {
            LoginRequest = new LoginResponse
            {
                ConfigurationData = JsonSerializer.Serialize(config()),
                AuthToken = new AuthToken
                {
                    TokenValue = session.Token, UserID = user.UserID, R4BID = user.R4BID, Type = user.Type,
                    ExpirationDate = session.Expires, CreatedDate = session.Created
                },
                UserInfo = new UserInfo { Username = user.Login, IsAuth = user.IsAuth, PrivateKey = records.PrivateKey(user) }
            }
        });
    }

    R4BResponse Assign(StandInUser user, AssignDeviceToCertificate assign, string culture)
    {
        return records.AssignDevice(user, assign.ID, assign.InstalledBy) switch
        {
            0 => Ok(new R4B()),
            40 => Fail(culture, 40, "CertNotFound"),
            99 => Fail(culture, 99, "Revoked"),
            _ => Fail(culture, 98, "NotConfirmed"),
        };
    }

    R4BResponse CreateOrder(StandInUser user, string password, string culture)
    {
        var (order, existed) = records.CreateOrder(user, password);
        var data = new R4B { CreateOrder = new CreateOrderResponse { PosCode = order.PosCode, GlobalSecretKey = order.SecretKey } };
        return existed ? Fail(culture, 111, "OrderExists", data) : Ok(data);
    }
}

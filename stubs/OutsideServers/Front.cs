// Stands in for the R4B front: GET /ip, and the caller of the app's /sign (encrypted document signing requests).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using LanleRex.Utils;
using Microsoft.AspNetCore.Http;

namespace OutsideServers;

/// <summary>What the front sends to the app's /sign, with switches for the error paths.</summary>
public sealed class FrontSignRequest
{
    /// <summary>The user whose public key encrypts the keys; also the UserID header unless SendUserID is set.</summary>
    public int UserID { get; set; }
    public string Culture { get; set; } = "en";
    /// <summary>'|'-separated documents; fields 1, 4, 5, 6 are order number, amount, currency, date.</summary>
    public List<string> Documents { get; set; } = new();
    public bool OmitEncryptedKeys { get; set; }
    public bool OmitHmacSignature { get; set; }
    public bool WrongHmacSignature { get; set; }
    /// <summary>Send random bytes as EncryptedKeys, which no private key decrypts.</summary>
    public bool BadEncryptedKeys { get; set; }
    /// <summary>Another UserID header value (e.g. another user's id).</summary>
    public string SendUserID { get; set; }
}

public sealed class FrontSignResult
{
    /// <summary>Null when the answer had no HMAC_Signature header (a plain JSON answer).</summary>
    public bool? HmacVerified { get; set; }
    /// <summary>The app's JSON answer, decrypted when it was encrypted.</summary>
    public JsonElement? Response { get; set; }
    public string Error { get; set; }
}

sealed class Front(Records records, StandInSettings settings)
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) }; // the app waits for a PIN
    static readonly JsonSerializerOptions Loose = new() { PropertyNameCaseInsensitive = true };

    public static string RemoteAddress(HttpContext ctx)
    {
        var ip = ctx.Connection.RemoteIpAddress;
        return ip == null ? "" : (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();
    }

    public async Task<FrontSignResult> SignAsync(FrontSignRequest r, CancellationToken ct = default)
    {
        var user = records.UserById(r.UserID) ?? throw new ArgumentException($"Unknown UserID {r.UserID}.");
        byte[] aesKey = RandomNumberGenerator.GetBytes(32), aesIv = RandomNumberGenerator.GetBytes(16), hmacKey = RandomNumberGenerator.GetBytes(32);
        string body = HttpSecurity.EncryptAES(JsonSerializer.Serialize(new { DataToSign = r.Documents ?? new() }), aesKey, aesIv);

        var message = new HttpRequestMessage(HttpMethod.Post, settings.AppSignUri)
        {
            Content = new StringContent(body, Encoding.UTF8, "text/plain")
        };
        if (!r.OmitEncryptedKeys)
        {
            byte[] encrypted;
            if (r.BadEncryptedKeys)
                encrypted = RandomNumberGenerator.GetBytes(256);
            else
            {
                using var rsa = records.PublicKey(user);
                encrypted = rsa.Encrypt([.. aesKey, .. aesIv, .. hmacKey], RSAEncryptionPadding.OaepSHA256);
            }
            message.Headers.TryAddWithoutValidation("EncryptedKeys", Convert.ToBase64String(encrypted));
        }
        if (!r.OmitHmacSignature)
            message.Headers.TryAddWithoutValidation("HMACSignature",
                HttpSecurity.ComputeHmac(body, r.WrongHmacSignature ? RandomNumberGenerator.GetBytes(32) : hmacKey));
        message.Headers.TryAddWithoutValidation("UserID", r.SendUserID ?? user.UserID.ToString());
        message.Headers.TryAddWithoutValidation("Culture", r.Culture ?? "");

        using var answer = await Http.SendAsync(message, ct);
        string text = await answer.Content.ReadAsStringAsync(ct);
        var result = new FrontSignResult();
        if (answer.Headers.TryGetValues("HMAC_Signature", out var values))
        {
            result.HmacVerified = HttpSecurity.VerifyHmac(text, values.First(), hmacKey);
            if (result.HmacVerified == false)
            {
                result.Error = "HMAC_Signature does not verify.";
                return result;
            }
            try { text = HttpSecurity.DecryptAES(text, aesKey, aesIv); }
            catch (Exception e) when (e is CryptographicException or FormatException)
            {
                result.Error = "The answer does not decrypt: " + e.Message;
                return result;
            }
        }
        try { result.Response = JsonDocument.Parse(text).RootElement.Clone(); }
        catch (JsonException) { result.Error = "The answer is not JSON."; }
        return result;
    }

    /// <summary>Whether signatureHex is the app's signature of document under one of the user's issued certificates.</summary>
    public bool Verify(int userId, string document, string signatureHex)
    {
        var user = records.UserById(userId) ?? throw new ArgumentException($"Unknown UserID {userId}.");
        byte[] signature;
        try { signature = Convert.FromHexString(signatureHex ?? ""); }
        catch (FormatException) { return false; }
        byte[] data = Encoding.UTF8.GetBytes(Hasher.GetSHA256HexString(document));
        foreach (var cert in records.X509Of(user))
        {
            using var rsa = cert.GetRSAPublicKey();
            if (rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return true;
        }
        return false;
    }

    public async Task SignEndpointAsync(HttpContext ctx)
    {
        FrontSignRequest request;
        try { request = await JsonSerializer.DeserializeAsync<FrontSignRequest>(ctx.Request.Body, Loose, ctx.RequestAborted); }
        catch (JsonException e) { await Problem(ctx, 400, e.Message); return; }
        if (request == null || records.UserById(request.UserID) == null)
        {
            await Problem(ctx, 404, $"Unknown UserID {request?.UserID}.");
            return;
        }
        FrontSignResult result;
        try { result = await SignAsync(request, ctx.RequestAborted); }
        catch (HttpRequestException e) { await Problem(ctx, 502, "The app's /sign cannot be reached: " + e.Message); return; }
        await Json(ctx, 200, result);
    }

    static Task Problem(HttpContext ctx, int status, string message) => Json(ctx, status, new { Error = message });

    static Task Json(HttpContext ctx, int status, object value)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        return ctx.Response.WriteAsync(JsonSerializer.Serialize(value), Encoding.UTF8);
    }
}

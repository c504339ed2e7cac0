// Stands in for the certificate service (POST /GetStatus, /CertificateSignRequest, /GetCertificate, /CertificateReceived).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using LanleRex.Services.Moldes.Certificate;
using LanleRex.Utils;
using Microsoft.AspNetCore.Http;

namespace OutsideServers;

sealed class CertificateServiceApi(Records records, Action<string> log)
{
    public static readonly string[] Actions = ["GetStatus", "CertificateSignRequest", "GetCertificate", "CertificateReceived"];

    public async Task HandleAsync(HttpContext ctx, string action)
    {
        // Default System.Text.Json settings, as the app uses: PascalCase, case-sensitive.
        var data = await JsonSerializer.DeserializeAsync<global::Data>(ctx.Request.Body);
        var response = Process(action, data, ctx.Request.Headers["SIGN"].ToString());
        log?.Invoke($"Cert {action} (user {data.Id}, terminal {data.TerminalID}) -> {response.ErrorCode} {response.Message}");
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.WriteAsync(JsonSerializer.Serialize(response), Encoding.UTF8);
    }

    static CertResponse Error(string id, int code, string message) => new() { Id = id, ErrorCode = code, Message = message };

    CertResponse Process(string action, global::Data d, string sign)
    {
        var order = records.FindOrder(d.Id, d.TerminalID, d.Password, d.Email);
        if (order == null)
            return Error(d.Id, 2, "No order matches this user, terminal, e-mail and password.");
        string expected = Hasher.GetHmacSha256(d.Id + d.TerminalID + d.Email + d.Password, order.SecretKey);
        if (!string.Equals(sign, expected, StringComparison.OrdinalIgnoreCase))
            return Error(d.Id, 1, "The SIGN header does not match the request.");

        switch (action)
        {
            case "GetStatus":
                return new CertResponse { Id = d.Id, Message = records.Status(order) };

            case "CertificateSignRequest":
                if (!string.Equals(d.CheckSum, Hasher.GetMD5HexString(d.CSR), StringComparison.OrdinalIgnoreCase))
                    return Error(d.Id, 3, "The CheckSum does not match the CSR.");
                var csr = CertificateRequest.LoadSigningRequestPem(d.CSR, HashAlgorithmName.SHA256,
                    CertificateRequestLoadOptions.Default, RSASignaturePadding.Pkcs1);
                var issued = records.Issue(order, csr);
                return issued == null
                    ? Error(d.Id, 4, $"The order is {records.Status(order)}, not OPENED.")
                    : new CertResponse { Id = d.Id, Message = "COMPLETED" };

            case "GetCertificate":
                string pem = records.CertificatePem(order);
                return pem == null
                    ? Error(d.Id, 4, $"The order is {records.Status(order)}: no certificate yet.")
                    : new CertResponse { Id = d.Id, Message = records.Status(order), Certificate = pem, CheckSum = Hasher.GetMD5HexString(pem) };

            default: // CertificateReceived
                return records.Receive(order)
                    ? new CertResponse { Id = d.Id, Message = "RECEIVED" }
                    : Error(d.Id, 4, $"The order is {records.Status(order)}: nothing to confirm.");
        }
    }
}

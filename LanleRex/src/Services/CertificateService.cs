/*
 * Sends certificate actions to the remote certificate service as signed JSON POSTs and turns the
 * replies into CertResponse objects. Each public method passes its action name to BaseRequest,
 * which appends that name to CertServiceURI. GetStatus can also poll, repeating the request until
 * the reply's Message equals the wanted status. A reply with a nonzero ErrorCode is logged and
 * then raised as an exception.
 */
using Microsoft.Maui.Controls;
using LanleRex.Database;
using LanleRex.Database.Models;
using LanleRex.Services.Interfaces;
using LanleRex.Services.Moldes.Certificate;
using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using LanleRex.Utils;
using LanleRex.Models.R4B;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Threading;

namespace LanleRex.Services
{
    public class CertificateService :  ICertificateService
    {
        private readonly ILogger logger;

        private readonly ApplicationContext dbContext;

        /// <summary>
        /// One client serves every request of this instance, and BaseRequest rebuilds its default
        /// headers before each call.
        /// </summary>
        private HttpClient _client;

        public CertificateService(ILogger logger, ApplicationContext dbContext)
        {
            this.logger = logger;

            this.dbContext = dbContext;

            _client = new HttpClient();
        }

        public async Task<CertResponse> CertificateReceived(CertRequest request)
        {
            return await BaseRequest(request, "CertificateReceived");
        }

        public async Task<CertResponse> CertificateSignRequest(CertRequest request)
        {
            return await BaseRequest(request, "CertificateSignRequest");
        }

        public async Task<CertResponse> GetCertificate(CertRequest request)
        {
            return await BaseRequest(request, "GetCertificate");
        }

        /// <summary>
        /// Polls only when both TargetStatus and Sleep are set. For example, Sleep 2000 waits 2000
        /// ms between requests until Message equals TargetStatus; if either is unset, one request
        /// is made. Each repeat is a nested call, and an error reply throws from BaseRequest, which
        /// ends the polling.
        /// </summary>
        public async Task<CertResponse> GetStatus(CertRequest request)
        {
            var certResult = await BaseRequest(request, "GetStatus");

            if (!string.IsNullOrEmpty(request.TargetStatus))
            {
                if (request.Sleep.HasValue)
                {
                    if (certResult.Message != request.TargetStatus)
                    {
                        await Task.Delay(request.Sleep.Value);
                        return await GetStatus(request);
                    }
                }
            }

            return certResult;
        }
        private async Task<CertResponse> BaseRequest(CertRequest request, string action)
        {
            var configuration = dbContext.Config.FirstOrDefault();

            global::Data body = request.MainData;

            // The signature is computed by Hasher.GetHmacSha256 over Id, TerminalID, Email and
            // Password, joined in that order with no separator and keyed by GlobalSecretKey. The
            // receiving side can only match it if it joins the fields the same way.
            string signature = Hasher.GetHmacSha256(body.Id + body.TerminalID + body.Email + body.Password, request.GlobalSecretKey);

            // Clearing first keeps a single SIGN value, because HttpHeaders.Add appends to an
            // existing header instead of replacing it.
            _client.DefaultRequestHeaders.Clear();

            // Add it to the default request
            _client.DefaultRequestHeaders.Add("SIGN", signature);

            var data = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            // With no Config row the URL is only "/" plus the action, which HttpClient rejects
            // because no BaseAddress is set. The HTTP status is not checked: the body is parsed
            // whatever the status.
            var result = await (await _client.PostAsync(configuration?.CertServiceURI + "/" + action, data)).Content.ReadAsStringAsync();

            // Deserialize throws JsonException on a body that isn't JSON, and returns null for a
            // literal null body, which leads to the empty-response exception below.
            CertResponse response = JsonSerializer.Deserialize<CertResponse>(result);

            if (response != null)
            {
                // An ErrorCode of 0 means success. Any other code is logged together with its
                // message, and that message becomes the exception text.
                if (response.ErrorCode != 0)
                {
                    //Log errors like this.
                    await logger.WriteLogAsync($"CertificateService({action}) => ErrorCode: {response.ErrorCode} | Message: {response.Message}");

                    throw new Exception(response.Message);
                }
            }
            else
            {
                throw new Exception(action + " response is empty");
            }


            return response;
        }
    }
}

/*
 * Client for the R4B XML API: login, password change, token refresh, certificate listing and
 * retrieval, device assignment and order creation. Each public call builds an R4BReqeust with
 * client details (culture, software name, public IP and, for some calls, device data), an auth
 * token except at login, and one action, then passes it to BaseRequest. BaseRequest serializes it
 * to XML, posts it to one endpoint and deserializes the reply, logging non-zero error codes. The
 * culture code comes from a field that ChangedCulture sets and also saves on the current user row.
 */
using System.Text.Json;
using ElleVex.Models.Additionals;
using LanleRex.Database;
using LanleRex.Models.R4B;
using LanleRex.Services.Interfaces;
using LanleRex.Utils;
using System.Xml.Serialization;

namespace LanleRex.Services
{
    public class R4bService : IR4bService
    {
        /// <summary>
        /// Read on each access, but the constructor uses it once for BaseAddress, so a later change
        /// to the environment variable doesn't reach the existing client.
        /// </summary>
        public string R4BApiURI => Environment.GetEnvironmentVariable("ELLEVEX_R4B_API_URI") ?? "https://signing-api.example";

        /// <summary>
        /// One HttpClient per service instance, with every request sent relative to its
        /// BaseAddress.
        /// </summary>
        private HttpClient _client;
        private readonly ILogger logger;
        private readonly ApplicationContext dbContext;

        // Culture mode
        private string CultureName = "en";

        public R4bService(ILogger logger, ApplicationContext dbContext)
        {
            this.logger = logger;
            this.dbContext = dbContext;

            _client = new HttpClient();
            _client.BaseAddress = new Uri(R4BApiURI);
        }

        /// <summary>
        /// Sends no Auth token, unlike the other calls; the password goes in as PasswordHash, the
        /// output of Hasher.GetMD5HexString, along with full device details.
        /// </summary>
        public async Task<R4BResponse> LoginRequest(string login, string password)
        {
            var request = new R4BReqeust()
            {
                Client = new Models.R4B.Client
                {
                    Culture = GetR4bCulture(),
                    ClientSoftware = "ElleVex",
                    IP = await DeviceHandler.GetPublicIPAddress(),
                    DeviceInfo = DeviceHandler.GetMachineName(),
                    DeviceId = DeviceHandler.GetDeviceId(),
                    OS = DeviceHandler.GetPlatform()
                },
                Actions = new Actions
                {
                    R4B = new R4BRequest()
                    {
                        LoginRequest = new LoginRequest() { Login = login, PasswordHash = Hasher.GetMD5HexString(password) }
                    }
                }
            };

            // The reply is returned whatever its error code, for the caller to inspect.
            return await BaseRequest(request, "LoginRequest");
        }

        /// <summary>
        /// Both the token and the R4B user ID come from the same AuthToken.
        /// </summary>
        public async Task<R4BResponse> GetUserCertificates(AuthToken userData)
        {
            var request = new R4BReqeust()
            {
                Client = new Models.R4B.Client
                {
                    Culture = GetR4bCulture(),
                    ClientSoftware = "LorvonexSinger",
                    IP = await DeviceHandler.GetPublicIPAddress()
                },
                Auth = new Auth { Token = userData.TokenValue },
                Actions = new Actions
                {
                    R4B = new R4BRequest()
                    {
                        GetUserCertificates = new GetUserCertificates() { R4BUserID = userData.UserID }
                    }
                }
            };

            return await BaseRequest(request, "GetUserCertificates");
        }

        /// <summary>
        /// Both passwords pass through the same Hasher.GetMD5HexString helper, so the old one must
        /// match the form the login call sends.
        /// </summary>
        public async Task<R4BResponse> ChangePassword(AuthToken userData, string old_password, string new_password)
        {
            var request = new R4BReqeust()
            {
                Client = new Models.R4B.Client
                {
                    Culture = GetR4bCulture(),
                    ClientSoftware = "LorvonexSinger",
                    IP = await DeviceHandler.GetPublicIPAddress(),
                    DeviceInfo = DeviceHandler.GetMachineName(),
                    DeviceId = DeviceHandler.GetDeviceId(),
                    OS = DeviceHandler.GetPlatform()
                },
                Auth = new Auth { Token = userData.TokenValue },
                Actions = new Actions
                {
                    R4B = new R4BRequest()
                    {
                        ChangePassword = new ChangePassword()
                        {
                            OldPasswordHash = Hasher.GetMD5HexString(old_password),
                            NewPasswordHash = Hasher.GetMD5HexString(new_password)
                        }
                    }
                }
            };

            return await BaseRequest(request, "ChangePassword");
        }

        /// <summary>
        /// The action element carries no fields; the token to renew is the only input and goes in
        /// the Auth block.
        /// </summary>
        public async Task<R4BResponse> RefreshToken(string old_token)
        {
            var request = new R4BReqeust()
            {
                Client = new Models.R4B.Client
                {
                    Culture = GetR4bCulture(),
                    ClientSoftware = "LorvonexSinger",
                    IP = await DeviceHandler.GetPublicIPAddress()
                },
                Auth = new Auth() { Token = old_token },
                Actions = new Actions()
                {
                    R4B = new R4BRequest()
                    {
                        RefreshToken = new object(),
                    }
                }
            };

            return await BaseRequest(request, "RefreshToken");
        }

        /// <summary>
        /// InstalledBy is the device info serialized to JSON and then Base64-encoded;
        /// GetLastCertificate skips certificates whose InstalledBy is non-empty.
        /// </summary>
        public async Task<R4BResponse> AssignDeviceToCertificate(AssignDeviceToCertificateModel data)
        {
            var request = new R4BReqeust()
            {
                Client = new Models.R4B.Client
                {
                    Culture = GetR4bCulture(),
                    ClientSoftware = "LorvonexSinger",
                    IP = await DeviceHandler.GetPublicIPAddress()
                },
                Auth = new Auth() { Token = data.R4bToken },
                Actions = new Actions()
                {
                    R4B = new R4BRequest()
                    {
                        R4BUserCertificate = new R4BUserCertificate()
                        {
                            AssignDeviceToCertificate = new AssignDeviceToCertificate()
                            {
                                ID = data.CertificateID,
                                InstalledBy = Hasher.Base64Encode(JsonSerializer.Serialize(data.DeviceInfo))
                            }
                        }
                    }
                }
            };

            return await BaseRequest(request, "AssignDeviceToCertificate");
        }

        public async Task<R4BResponse> GetCertificate(int ID, string token)
        {
            var request = new R4BReqeust()
            {
                Client = new Models.R4B.Client
                {
                    Culture = GetR4bCulture(),
                    ClientSoftware = "LorvonexSinger",
                    IP = await DeviceHandler.GetPublicIPAddress()
                },
                Auth = new Auth() { Token = token },
                Actions = new Actions()
                {
                    R4B = new R4BRequest()
                    {
                        R4BUserCertificate = new R4BUserCertificate()
                        {
                            GetCertificate = new GetCertificate() { ID = ID }
                        }
                    }
                }
            };

            return await BaseRequest(request, "GetCertificate");
        }

        /// <summary>
        /// The Guid is sent through ToString() in its default hyphenated 36-character form as
        /// PasswordHash.
        /// </summary>
        public async Task<CreateOrderResponse> CreateOrder(Guid password, string token)
        {
            var request = new R4BReqeust()
            {
                Client = new Models.R4B.Client
                {
                    Culture = GetR4bCulture(),
                    ClientSoftware = "LorvonexSinger",
                    IP = await DeviceHandler.GetPublicIPAddress(),
                },
                Auth = new Auth() { Token = token },
                Actions = new Actions()
                {
                    R4B = new R4BRequest()
                    {
                        R4BUserCertificate = new R4BUserCertificate()
                        {
                            CreateOrder = new CreateOrder() { PasswordHash = password.ToString() }
                        }
                    }
                }
            };

            var response = await BaseRequest(request, "CreateOrder");

            // Code 111 is accepted alongside 0; any other non-zero code throws with the server's
            // ErrorText.
            if (response.ErrorCode != 0 && response.ErrorCode != 111)
                throw new Exception(response.ErrorText);

            return response.Data.R4B.CreateOrder;
        }

        /// <summary>
        /// The field is set before the lookup, so later requests use the new culture even when no
        /// current user row exists; the database is written only when one does.
        /// </summary>
        public void ChangedCulture(string CultureName)
        {
            this.CultureName = CultureName;

            var user = dbContext.UserData.FirstOrDefault(u => u.CurrentUser);

            if (user != null) 
            {
                user.LastCulture = CultureName;
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Maps the app culture to the API's code: "md" gives "mold", "ru" gives "rus", and "en" or
        /// anything else, null included, gives "eng".
        /// </summary>
        private string GetR4bCulture()
        {
            switch (CultureName)
            {
                case "en": return "eng";
                case "md": return "mold";
                case "ru": return "rus";
                default: return "eng";
            }
        }

        /// <summary>
        /// Unlike CreateOrder, any non-zero error code throws here.
        /// </summary>
        public async Task<Database.Models.Certificate?> GetLastCertificate(Database.Models.UserData user)
        {
            var request = new R4BReqeust()
            {
                Client = new Models.R4B.Client
                {
                    Culture = GetR4bCulture(),
                    ClientSoftware = "LorvonexSinger",
                    IP = await DeviceHandler.GetPublicIPAddress()
                },
                Auth = new Auth() { Token = user.R4bToken },
                Actions = new Actions()
                {
                    R4B = new R4BRequest()
                    {
                        GetUserCertificates = new GetUserCertificates() { R4BUserID = user.UserID }
                    }
                }
            };

            var response = await BaseRequest(request, "GetUserCertificates");

            if (response.ErrorCode != 0)
                throw new Exception(response.ErrorText);

            // Sorts by CertificateID descending and takes the first with empty InstalledBy; with
            // IDs 7 (installed), 5 and 3 it returns 5. Null anywhere along the Data chain, or no
            // unassigned certificate, gives null.
            var certificate = response?.Data?.R4B?.GetUserCertificates?.Certificates?.OrderByDescending(c => c.CertificateID).Select(c => new Database.Models.Certificate()
            {
                ExpirationDate = c.ExpirationDate,
                CertificateData = c.CertificateData,
                CertificateID = c.CertificateID,
                CertificateSN = c.CertificateSN,
                State = c.State,
                InstalledBy = c.InstalledBy,
                IssuedBy = c.IssuedBy,
                IssuedDate = c.IssuedDate
            }).FirstOrDefault(c => string.IsNullOrEmpty(c.InstalledBy));

            return certificate;
        }

        /// <summary>
        /// The action name is used only in the log line and the exception text.
        /// </summary>
        private async Task<R4BResponse> BaseRequest(R4BReqeust reqeust, string action)
        {
            // Base.SerializeToXmlString produces the body, sent as UTF-8 application/xml.
            var httpContent = new StringContent(Base.SerializeToXmlString(reqeust), System.Text.Encoding.UTF8, "application/xml");

            var httpResponse = await _client.PostAsync("/R4BApi/XmlRequest", httpContent);

            string content = await httpResponse.Content.ReadAsStringAsync();

            // A body that isn't a valid R4BResponse document makes Deserialize throw
            // InvalidOperationException.
            XmlSerializer serializer = new XmlSerializer(typeof(R4BResponse));

            R4BResponse? result;

            using (TextReader reader = new StringReader(content))
                result = serializer.Deserialize(reader) as R4BResponse;

            // A null result throws, so callers always get a non-null response; non-zero codes are
            // logged but still returned.
            if (result != null)
            {
                if (result.ErrorCode != 0)
                    await logger.WriteLogAsync($"R4B({action}) => ErrorCode: {result.ErrorCode} | Message: {result.ErrorText}");
            }
            else
                throw new Exception(action + " response is empty");

            return result;
        }
    }
}

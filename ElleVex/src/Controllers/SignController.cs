/*
 * Serves an HTTP endpoint that signs a batch of strings with the current user's installed RSA
 * certificate, over a channel wrapped in RSA, AES and HMAC. Sign drives the request: it checks the
 * headers and the user, calls DecryptingRequest to unpack per-request keys and the payload, checks
 * public IPs, asks for a PIN in a popup, calls IsCertValid against the R4B service, then signs
 * each item. DecryptingRequest stores the AES key, IV and HMAC key in properties, and
 * EncryptResponse reads and then clears them, so decryption must come before the one encrypted
 * reply. Failures before the keys exist are sent back as plain JSON.
 */
using System.Globalization;
using System.Resources;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using H.NotifyIcon;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ElleVex.Localization;
using ElleVex.Pages;
using ElleVex.Pages.PopUps;
using LanleRex.Database;
using LanleRex.Database.Models;
using LanleRex.Enums;
using LanleRex.GlobalModels;
using LanleRex.Models.R4B;
using LanleRex.Services.Interfaces;
using LanleRex.Utils;

namespace ElleVex.Controllers;

/// <summary>
/// Every outcome is written to the response as a serialized DocumentSignResponse with content type
/// text/plain, including failures, rather than as an HTTP error status.
/// </summary>
public class SignController : WebApiController
{
    private readonly IR4bService r4b;
    private readonly ILogger logger;
    private readonly IServiceProvider serviceProvider;
    private readonly ResourceManager rm;
    private readonly ApplicationContext applicationContext;
    /// <summary>
    /// Set by DecryptingRequest from the RSA-decrypted EncryptedKeys header and nulled by
    /// EncryptResponse once it has used them.
    /// </summary>
    private byte[]? AesKey { get; set; }
    private byte[]? AesIV { get; set; }
    private byte[]? HmacKey { get; set; }

    public SignController(IR4bService r4b, ILogger logger, IServiceProvider serviceProvider, ApplicationContext applicationContext)
    {
        this.r4b = r4b;
        this.logger = logger;
        this.serviceProvider = serviceProvider;
        this.applicationContext = applicationContext;

        // Initialize ResourceManager
        rm = new ResourceManager("ElleVex.Localization.Resources.Resource", typeof(MauiProgram).Assembly);
    }

    [Route(HttpVerbs.Any, "/sign")]
    public async Task Sign()
    {
        string req = await this.HttpContext.GetRequestBodyAsStringAsync();
        // The culture comes from the Culture header and is applied globally before any message is
        // built.
        CultureInfo culture = ValidateCulure();
        LocalizationResourceManager.Instance.SetCulture(culture);
        try
        {
            // Both headers are required; when both are missing, the else branch reports
            // EncryptedKeys first.
            if (!string.IsNullOrEmpty(this.Request.Headers["EncryptedKeys"]) && !string.IsNullOrEmpty(this.Request.Headers["HMACSignature"]))
            {
                // The signer is whichever stored user is flagged as current, loaded with its
                // certificate for the PIN and validity checks.
                UserData? user = this.applicationContext.UserData.Include(ud => ud.Certificate)
                    .FirstOrDefault(u => u.CurrentUser == true);
                string? userID = this.Request.Headers["UserID"];

                // A missing UserID header is treated as "0"; a non-numeric one makes int.Parse
                // throw, which the outer catch reports as InternalError.
                if (user == null || user.UserID != int.Parse(userID ?? "0"))
                {
                    await this.HttpContext.SendStringAsync(JsonSerializer.Serialize(
                        new DocumentSignResponse()
                        {
                            ErrorCode = (int)ErrorEnum.UserIsNotAuthorizedYet,
                            ErrorMessage = this.rm.GetString("UserIsNotAuthorizedYet",ValidateCulure()),
                            SignedDocuments = new List<string>()
                        }), "text/plain", Encoding.UTF8);
                }
                else
                {
                    // This call sets AesKey, AesIV and HmacKey, and they stay set even when it
                    // then fails, for example on an HMAC mismatch.
                    DecryptResult decryptingResult = DecryptingRequest(req, user, culture);
                    if (decryptingResult.ErrorCode != ErrorEnum.Success)
                    {
                        // The error goes back encrypted only if the session keys were unpacked;
                        // otherwise the client could not decrypt it, so plain JSON is sent.
                        if (this.AesKey != null && this.AesIV != null)
                        {
                            await this.HttpContext.SendStringAsync(EncryptResponse(JsonSerializer.Serialize(new DocumentSignResponse()
                            {
                                ErrorCode = (int)decryptingResult.ErrorCode,
                                ErrorMessage = decryptingResult.ErrorMessage
                            }),culture), "text/plain", Encoding.UTF8);
                        }
                        else
                        {
                            await this.HttpContext.SendStringAsync(JsonSerializer.Serialize(new DocumentSignResponse()
                            {
                                ErrorCode = (int)decryptingResult.ErrorCode,
                                ErrorMessage = decryptingResult.ErrorMessage
                            }), "text/plain", Encoding.UTF8);
                        }
                    }
                    else
                    {
                        Config? config = this.applicationContext.Config.FirstOrDefault();
                        // The device's public address is compared with the address reported
                        // through the configured R4B front URI; any difference stops the request
                        // before the user is prompted.
                        string signerPublicIp = await DeviceHandler.GetPublicIPAddress();
                        string r4bFrotntPublicIp = await DeviceHandler.GetPublicIPFromR4BFront(config?.R4BFrontURI);

                        if (signerPublicIp != r4bFrotntPublicIp)
                        {
                            await this.HttpContext.SendStringAsync(EncryptResponse(JsonSerializer.Serialize(new DocumentSignResponse()
                            {
                                ErrorCode = (int)ErrorEnum.InvalidPublicIP,
                                ErrorMessage = this.rm.GetString("InvalidPublicIP", culture)
                            }), culture), "text/plain", Encoding.UTF8);
                        }
                        else
                        {

                            List<PaymentOrder> paymentOrders = new List<PaymentOrder>();
                            // Each item is split on '|' and needs at least seven fields: index 1
                            // is the order number, 4 the amount, 5 the currency and 6 a date. The
                            // date is parsed with the current culture and rewritten as yyyy-MM-dd.
                            // Fewer fields or an unparsable date throws into the outer catch.
                            foreach (var item in decryptingResult.Result?.DataToSign)
                            {
                                var args = item.Split('|');
                                paymentOrders.Add(new PaymentOrder()
                                {
                                    OrderNumber = args[1],
                                    Amount = args[4],
                                    Currency = args[5],
                                    CreationDate = DateTime.Parse(args[6]).ToString("yyyy-MM-dd"),
                                });
                            }


                            // UI work has to run on the main thread: the window is shown and
                            // brought to the front, the Certificates page (if it is the current
                            // page) shows its loading view, and the ConfirmSign popup waits for
                            // the PIN. Tapping outside cannot dismiss it.
                            var userPin = await MainThread.InvokeOnMainThreadAsync(async () =>
                            {
                                var currentPage = (Application.Current?.MainPage as NavigationPage)?.CurrentPage;
                                var mainPage = currentPage as Certificates;
                                Application.Current?.Windows[0]?.Show(true);
                                Application.Current?.Windows[0]?.Activate();
                                mainPage?.LoadingView(true);

                                var result = await currentPage.ShowPopupAsync<string>(new ConfirmSign(), new CommunityToolkit.Maui.PopupOptions()
                                {
                                    CanBeDismissedByTappingOutsideOfPopup = false,
                                }, default);
                                mainPage?.LoadingView(false);

                                return result.Result;
                            });
                            // The window is hidden as soon as the popup returns; the finally block
                            // hides it again on every other path.
                            Application.Current?.Windows[0]?.Hide(true);
                            // A null or empty popup result is treated as the user cancelling, not
                            // as a wrong PIN.
                            if (string.IsNullOrEmpty(userPin))
                            {
                                await this.HttpContext.SendStringAsync(EncryptResponse(JsonSerializer.Serialize(new DocumentSignResponse()
                                {
                                    ErrorCode = (int)ErrorEnum.SignIsCanceled,
                                    ErrorMessage = this.rm.GetString(nameof(ErrorEnum.SignIsCanceled), culture),
                                    SignedDocuments = new List<string>()
                                }), culture), "text/plain", Encoding.UTF8);
                            }
                            else
                            {
                                // The stored PIN is an MD5 hex string, so the entered PIN is
                                // hashed the same way before the comparison.
                                if (user.Certificate.UserPin == Hasher.GetMD5HexString(userPin))
                                {
                                    // IsCertValid checks the certificate remotely and may refresh
                                    // the token, mark the certificate expired or invalid, or log
                                    // the user out before returning.
                                    DocumentSignResponse isCertValid = await IsCertValid(user.Certificate, user, culture);
                                    if (isCertValid.ErrorCode == (int)ErrorEnum.Success)
                                    {
                                        X509Certificate2? certificate = await CertificateWorkspace.GetInstalledCertificate(user.Certificate);
                                        // The certificate must be in the store with a private key;
                                        // without one, signing cannot happen and
                                        // CertificateNotYetInstalled is returned.
                                        if (certificate != null && certificate.HasPrivateKey)
                                        {
                                            using RSA? rsa = certificate.GetRSAPrivateKey();

                                            List<string> signedDocuments = new List<string>();

                                            // Each item is hashed to a SHA-256 hex string, the
                                            // UTF-8 bytes of that text are signed, and SignData
                                            // hashes them again with SHA-256 using PKCS#1 v1.5
                                            // padding. A 2048-bit key gives 256 signature bytes,
                                            // sent as 512 lowercase hex characters. The output
                                            // list keeps the order of DataToSign.
                                            foreach (var item in decryptingResult.Result.DataToSign)
                                            {
                                                byte[] docuHash = Encoding.UTF8.GetBytes(Hasher.GetSHA256HexString(item));
                                                byte[] signedDocHash = rsa.SignData(docuHash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                                                signedDocuments.Add(Convert.ToHexString(signedDocHash).ToLower());
                                            }

                                            await this.HttpContext.SendStringAsync(EncryptResponse(JsonSerializer.Serialize(new DocumentSignResponse()
                                            {
                                                ErrorCode = (int)ErrorEnum.Success,
                                                ErrorMessage = this.rm.GetString(nameof(ErrorEnum.Success), culture),
                                                SignedDocuments = signedDocuments
                                            }), culture), "text/plain", Encoding.UTF8);
                                        }
                                        else
                                        {
                                            await this.HttpContext.SendStringAsync(EncryptResponse(JsonSerializer.Serialize(new DocumentSignResponse()
                                            {
                                                ErrorCode = (int)ErrorEnum.CertificateNotYetInstalled,
                                                ErrorMessage = this.rm.GetString(nameof(ErrorEnum.CertificateNotYetInstalled), culture),
                                                SignedDocuments = new List<string>()
                                            }), culture), "text/plain", Encoding.UTF8);
                                        }
                                    }
                                    else
                                    {
                                        // A failed validity result is sent back as it is, with the
                                        // error code and message that IsCertValid chose.
                                        await this.HttpContext.SendStringAsync(EncryptResponse(JsonSerializer.Serialize(isCertValid), culture), "text/plain", Encoding.UTF8);
                                    }
                                }
                                else
                                {
                                    await this.HttpContext.SendStringAsync(EncryptResponse(JsonSerializer.Serialize(new DocumentSignResponse()
                                    {
                                        ErrorCode = (int)ErrorEnum.IncorrectCertificatePassword,
                                        ErrorMessage = this.rm.GetString(nameof(ErrorEnum.IncorrectCertificatePassword), culture),
                                        SignedDocuments = new List<string>()
                                    }), culture), "text/plain", Encoding.UTF8);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Reached only when at least one header is missing; the culture is resolved again
                // from the same header and gives the same result.
                if (string.IsNullOrEmpty(this.Request.Headers["EncryptedKeys"]))
                {
                    await this.HttpContext.SendStringAsync(JsonSerializer.Serialize(
                        new DocumentSignResponse()
                        {
                            ErrorCode = (int)ErrorEnum.EncryptedKeysIsRequired,
                            ErrorMessage = this.rm.GetString(nameof(ErrorEnum.EncryptedKeysIsRequired),ValidateCulure())
                        }), "text/plain", Encoding.UTF8);
                }
                else
                {
                    await this.HttpContext.SendStringAsync(JsonSerializer.Serialize(
                        new DocumentSignResponse()
                        {
                            ErrorCode = (int)ErrorEnum.HMACSignatureIsRequired,
                            ErrorMessage = this.rm.GetString(nameof(ErrorEnum.HMACSignatureIsRequired),ValidateCulure())
                        }), "text/plain", Encoding.UTF8);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception escaping the steps above, including ones from parsing or signing, ends
            // here, and its message is returned in plain JSON because the session keys may not
            // exist.
            await logger.WriteLogAsync($"SignController error => {ex.Message}");
            await this.HttpContext.SendStringAsync(JsonSerializer.Serialize(new DocumentSignResponse()
            {
                ErrorCode = (int)ErrorEnum.InternalError,
                ErrorMessage = ex.Message,
                SignedDocuments = new List<string>()
            }), "text/plain", Encoding.UTF8);
        }
        finally
        {
            // Runs on every path, so an exception after the popup still leaves the window hidden.
            Application.Current?.Windows[0]?.Hide(true);
        }
    }

    /// <summary>
    /// Unpacks the session keys from the EncryptedKeys header with the user's RSA private key,
    /// checks the HMAC over the raw body, and only then AES-decrypts the body into a
    /// DocumentSingRequest. Failures come back as a DecryptResult error instead of an exception.
    /// </summary>
    private DecryptResult DecryptingRequest(string request, UserData? userData, CultureInfo culture)
    {
        try
        {
            string encryptedKeys = this.Request.Headers["EncryptedKeys"];
            string hmacSignature = this.Request.Headers["HMACSignature"];

            // The decrypted key blob is laid out as 32 AES key bytes, 16 IV bytes and an HMAC key
            // made of all remaining bytes; an 80-byte blob, for example, yields a 32-byte HMAC
            // key.
            byte[] clientKeys = HttpSecurity.DecryptRSA(encryptedKeys, userData.PrivateKey);
            this.AesKey = new byte[32];
            this.AesIV = new byte[16];
            // A blob shorter than 48 bytes gives a negative array length here, which throws and is
            // reported as DecryptingRequestError.
            this.HmacKey = new byte[clientKeys.Length - 48];
            Array.Copy(clientKeys, 0, this.AesKey, 0, 32);
            Array.Copy(clientKeys, 32, this.AesIV, 0, 16);
            Array.Copy(clientKeys, 48, this.HmacKey, 0, clientKeys.Length - 48);

            // The HMAC covers the still-encrypted body, so a tampered body is rejected before AES
            // decryption is attempted.
            if (HttpSecurity.VerifyHmac(request, hmacSignature, this.HmacKey))
            {
                string jsonString = HttpSecurity.DecryptAES(request, this.AesKey, this.AesIV);
                return new DecryptResult()
                {
                    ErrorCode = ErrorEnum.Success,
                    ErrorMessage = string.Empty,
                    Result = JsonSerializer.Deserialize<DocumentSingRequest>(jsonString,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                };
            }
            else
            {
                // A signature that does not match is reported with the same code as a missing
                // signature header.
                return new DecryptResult()
                {
                    ErrorCode = ErrorEnum.HMACSignatureIsRequired,
                    ErrorMessage = rm.GetString(ErrorEnum.HMACSignatureIsRequired.ToString(), culture)
                };
            }
        }
        catch (Exception ex)
        {
            logger.WriteLogAsync($"DecryptingRequest error => {ex.Message}");

            return new DecryptResult()
            {
                ErrorCode = ErrorEnum.DecryptingRequestError,
                ErrorMessage = rm.GetString(ErrorEnum.DecryptingRequestError.ToString(), culture)
            };
        }
    }

    /// <summary>
    /// Encrypts a serialized response with the session AES key and IV, signs the ciphertext with
    /// the HMAC key into the HMAC_Signature header, and returns the ciphertext as the body. If this
    /// fails, the caller gets a plain JSON EncryptResponseError.
    /// </summary>
    private string EncryptResponse(string response,CultureInfo culture)
    {
        try
        {
            // Only responses whose serialized ErrorCode is 0 skip the error log; the test is a
            // substring match on the default serializer output.
            if (!response.Contains("\"ErrorCode\":0"))
            {
                logger.WriteLogAsync($"Sign error => {response}");
            }
            string encryptResponse = HttpSecurity.EncryptAES(response, this.AesKey, this.AesIV);
            string hmacResponse = HttpSecurity.ComputeHmac(encryptResponse, this.HmacKey);
            // The keys are cleared after one use, so a second call on the same instance has no
            // keys to work with.
            this.AesKey = null;
            this.AesIV = null;
            this.HmacKey = null;
            // The CORS headers expose HMAC_Signature so that browser scripts on another origin can
            // read it and check the reply.
            this.Response.Headers.Add("Access-Control-Allow-Headers", "HMAC_Signature");
            this.Response.Headers.Add("Access-Control-Expose-Headers", "HMAC_Signature");
            this.Response.Headers.Add("HMAC_Signature", hmacResponse);
            return encryptResponse;
        }
        catch (Exception ex)
        {
            logger.WriteLogAsync($"EncryptResponse error => {ex.Message}");

            return JsonSerializer.Serialize(new DocumentSignResponse()
            {
                ErrorCode = (int)ErrorEnum.EncryptResponseError,
                ErrorMessage = rm.GetString(ErrorEnum.EncryptResponseError.ToString(), culture)
            });
        }
    }

    /// <summary>
    /// Asks the R4B service about the certificate with the user's token. Code 3 is handled by
    /// refreshing the token once and retrying, and by logging the user out if the retry or the
    /// refresh returns 3. Code 40 maps to CertificateNotFound. With code 0, the expiry date and
    /// state are checked and the local status is updated. Any other code falls through to Success.
    /// </summary>
    private async Task<DocumentSignResponse> IsCertValid(Certificate? certificate, UserData user, CultureInfo culture)
    {
        R4BResponse? response = await r4b.GetCertificate(certificate.CertificateID, user.R4bToken);
        if (response.ErrorCode == 3)
        {
            R4BResponse? refreshToken = await r4b.RefreshToken(user.R4bToken);
            if (refreshToken?.ErrorCode == 0)
            {
                // The refreshed token is saved before the retry so that the retry and later
                // requests use it.
                user.R4bToken = refreshToken?.Data?.R4B?.RefreshToken?.NewToken;
                this.applicationContext.SaveChanges();
                response = await r4b.GetCertificate(certificate.CertificateID, user.R4bToken);
                if (response.ErrorCode == 3)
                {
                    // Clearing the current-user flag means the next request finds no user and gets
                    // UserIsNotAuthorizedYet; the UI is switched to the login page on the main
                    // thread.
                    user.CurrentUser = false;
                    this.applicationContext.SaveChanges();
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        Application.Current.MainPage = new NavigationPage(serviceProvider.GetService<LoginPage>());
                        return Task.CompletedTask;
                    });
                    return new DocumentSignResponse()
                    {
                        ErrorCode = (int)ErrorEnum.SessionIsOver,
                        ErrorMessage = this.rm.GetString(nameof(ErrorEnum.SessionIsOver), culture)
                    };
                }
                else if (response.ErrorCode == 40)
                {
                    return new DocumentSignResponse()
                    {
                        ErrorCode = (int)ErrorEnum.CertificateNotFound,
                        ErrorMessage = this.rm.GetString(nameof(ErrorEnum.CertificateNotFound), culture)
                    };
                }
            }
            else if (refreshToken.ErrorCode == 3)
            {
                user.CurrentUser = false;
                this.applicationContext.SaveChanges();
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    Application.Current.MainPage = new NavigationPage(serviceProvider.GetService<LoginPage>());
                    return Task.CompletedTask;
                });
                return new DocumentSignResponse()
                {
                    ErrorCode = (int)ErrorEnum.SessionIsOver,
                    ErrorMessage = this.rm.GetString(nameof(ErrorEnum.SessionIsOver), culture)
                };
            }
        }
        else if (response.ErrorCode == 40)
        {
            return new DocumentSignResponse()
            {
                ErrorCode = (int)ErrorEnum.CertificateNotFound,
                ErrorMessage = this.rm.GetString(nameof(ErrorEnum.CertificateNotFound), culture)
            };
        }

        // Also reached after a successful retry, so the checks below use the retried response.
        if (response.ErrorCode == 0)
        {
            R4bCertificate? cert = response.Data?.R4B?.GetCertificate?.Certificate;
            // Expiry is checked first and compared against local time, so a certificate that is
            // both expired and inactive is reported as expired.
            if (cert.ExpirationDate < DateTime.Now)
            {
                certificate.CertificateStatus = CertificateStatusEnum.Expired;
                this.applicationContext.SaveChanges();
                // The page is read before switching to the main thread; the reload happens only if
                // the Certificates page is showing.
                NavigationPage? currentPage = Application.Current?.MainPage as NavigationPage;
                Certificates? mainPage = currentPage?.CurrentPage as Certificates;
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    mainPage?.ReloadCertificate(user);
                });
                return new DocumentSignResponse()
                {
                    ErrorCode = (int)ErrorEnum.CertificateIsExpired,
                    ErrorMessage = this.rm.GetString(nameof(ErrorEnum.CertificateIsExpired), culture)
                };
            }
            else if (cert.State == false)
            {
                // A false State from the service marks the stored certificate Invalid and
                // refreshes the page the same way as for expiry.
                certificate.CertificateStatus = CertificateStatusEnum.Invalid;
                this.applicationContext.SaveChanges();
                NavigationPage? currentPage = Application.Current?.MainPage as NavigationPage;
                Certificates? mainPage = currentPage?.CurrentPage as Certificates;
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    mainPage?.ReloadCertificate(user);
                });
                return new DocumentSignResponse()
                {
                    ErrorCode = (int)ErrorEnum.CertificateIsInvalid,
                    ErrorMessage = this.rm.GetString(nameof(ErrorEnum.CertificateIsInvalid), culture)
                };
            }
        }

        return new DocumentSignResponse()
        {
            ErrorCode = (int)ErrorEnum.Success
        };
    }

    /// <summary>
    /// Accepts the Culture header only if it matches, ignoring case, the name of a culture known to
    /// the runtime; otherwise the invariant culture is used. A missing header matches nothing, and
    /// an empty one resolves to the invariant culture, so both give invariant messages.
    /// </summary>
    private CultureInfo ValidateCulure()
    {
        if (CultureInfo.GetCultures(CultureTypes.AllCultures)
                       .Any(c => c.Name.Equals(this.Request.Headers["Culture"], StringComparison.OrdinalIgnoreCase)))
        {
            return CultureInfo.GetCultureInfo(this.Request.Headers["Culture"]);
        }
        else
        {
            return CultureInfo.InvariantCulture;
        }
    }
}

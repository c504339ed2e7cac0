/*
 * Drives the certificate screen, which obtains a device certificate for the signed-in user,
 * installs it locally and registers the device against it on the server. The constructor loads the
 * current user with their certificate and picks a mobile or desktop view. OnAppearing decides from
 * the certificate status whether to start CertificateSetup or just show a message or data.
 * CertificateSetup orders a certificate, submits a locally generated key request, waits for
 * completion, bundles the result with its private key, asks for a PIN and calls AssignCertificate.
 * Both AssignCertificate and Logout can end the session by swapping the main page for the login
 * page, after Dispose detaches the view.
 */
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;
using Microsoft.EntityFrameworkCore;
using ElleVex.Localization;
using ElleVex.Models.Additionals;
using ElleVex.Pages.ContentViews;
using ElleVex.Pages.ContentViews.Interfaces;
using ElleVex.Pages.PopUps;
using LanleRex.Database;
using LanleRex.Database.Models;
using LanleRex.Enums;
using LanleRex.Models.R4B;
using LanleRex.Services.Interfaces;
using LanleRex.Services.Moldes.Certificate;
using LanleRex.Utils;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ElleVex.Pages;

public partial class Certificates : ContentPage
{
    /// <summary>
    /// Set while CertificateSetup runs so the page appearing again (for example on returning from
    /// Settings) does not start a second setup; every exit path of the setup clears it.
    /// </summary>
    private bool BlockAppearing;

    private readonly ILogger logger;
    private readonly IR4bService r4bService;
    private readonly ICertificateService certificateService;
    private readonly IServiceProvider serviceProvider;

    private readonly ApplicationContext dbContext;

    /// <summary>
    /// Chosen once in the constructor and never replaced; the assigned implementation must also be
    /// a View, because it is cast to one for Content.
    /// </summary>
    private ICertificatesPage CurrentView { get; }
    /// <summary>
    /// Loaded once at construction; CertificateSetup changes this same object, so later OnAppearing
    /// calls see the updated certificate.
    /// </summary>
    private UserData? currentUser { get; }

    public Certificates(IServiceProvider serviceProvider, ILogger logger, IR4bService r4bService, ICertificateService certificateService, ApplicationContext dbContext)
	{
		InitializeComponent();

        this.serviceProvider = serviceProvider;
        this.logger = logger;
        this.r4bService = r4bService;
        this.certificateService = certificateService;
        this.dbContext = dbContext;

        // Include loads the Certificate navigation so OnAppearing can read its status without
        // another query.
        currentUser = dbContext.UserData
            .Include(c => c.Certificate)
            ?.FirstOrDefault(u => u.CurrentUser);

        if (DeviceInfo.Current.Platform == DevicePlatform.Android) {
            CurrentView = new MobileCertificates(currentUser);
        }
        else {
            CurrentView = new DesktopCertificates(currentUser);
        }

        // These handlers are detached again in Dispose before the page is replaced.
        CurrentView.MoveToSettings += MoveToSettings;
        CurrentView.LogoutRequested += Logout;

        Content = (View)CurrentView;

        BlockAppearing = false;
    }

    protected override async void OnAppearing() {
        base.OnAppearing();
        if (!BlockAppearing) {
            // No certificate and the Creating and Created statuses all restart setup; Invalid and
            // InstalledToAnotherDevice only show a message, and any other status just displays the
            // certificate.
            if (currentUser.Certificate == null) {
                CurrentView.ProgressStatus(true, true);
                BlockAppearing = true;
                await CertificateSetup(currentUser);
            }
            else {
                switch (currentUser.Certificate.CertificateStatus) {
                    case CertificateStatusEnum.Creating:
                    case CertificateStatusEnum.Created:
                        CurrentView.ProgressStatus(true, true);
                        BlockAppearing = true;
                        await CertificateSetup(currentUser);
                        break;
                    case CertificateStatusEnum.Invalid:
                        CurrentView.ShowMessage(CertificateErrorMessageEnum.MainError);
                        break;
                    case CertificateStatusEnum.InstalledToAnotherDevice:
                        CurrentView.ShowMessage(CertificateErrorMessageEnum.IntalledToAnotherDevice);
                        break;
                    default:
                        CurrentView.UpdateData(currentUser.Certificate);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Shows or hides the progress indicator with false as the second flag, whereas setup passes
    /// true when showing it.
    /// </summary>
    public void LoadingView(bool state) {
        CurrentView.ProgressStatus(state, false);
    }

    public void ReloadCertificate(UserData userData) {
        CurrentView.UpdateData(userData.Certificate);
    }

    private async void MoveToSettings(object sender, EventArgs e) {
        await Navigation.PushAsync(new Settings(logger, r4bService));
    }

    /// <summary>
    /// Each call to the certificate service sends the same identity data with the order's PosCode,
    /// GlobalSecretKey and LastCertOrderPass, so the pass must stay unchanged for the whole
    /// exchange.
    /// </summary>
    private async Task CertificateSetup(UserData user) {
        try {
            if (user.LastCertOrderPass == null) {
                // Saved before the order is created so a later retry can reuse the same pass.
                user.LastCertOrderPass = Guid.NewGuid();
                dbContext.SaveChanges();
            }

            var create_order_response = await r4bService.CreateOrder((Guid)user.LastCertOrderPass, user.R4bToken);

            var status_response = await certificateService.GetStatus(new() {
                MainData = new Data {
                    Id = user.UserID.ToString(),
                    TerminalID = create_order_response.PosCode,
                    Email = user.Login,
                    Password = user.LastCertOrderPass.ToString()
                },
                GlobalSecretKey = create_order_response.GlobalSecretKey,
            });

            // Only an OPENED order continues; any other answer gets a fresh pass and a new
            // attempt.
            if (status_response.Message == "OPENED") {
                using RSA rsa = RSA.Create(2048);
                var csrSubject = $"CN={user.Login}, OU=IT, O=LorvoNex, L=MD, S=MD, C=MD";
                var csr = new CertificateRequest(csrSubject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var certRequestBytes = csr.CreateSigningRequest();
                // InsertLineBreaks wraps the Base64 body every 76 characters between the PEM
                // header and footer.
                var pemRequest = "-----BEGIN CERTIFICATE REQUEST-----\n" +
                     Convert.ToBase64String(certRequestBytes, Base64FormattingOptions.InsertLineBreaks) +
                    "\n-----END CERTIFICATE REQUEST-----";

                await certificateService.CertificateSignRequest(new() {
                    MainData = new Data {
                        Id = user.UserID.ToString(),
                        TerminalID = create_order_response.PosCode,
                        Email = user.Login,
                        Password = user.LastCertOrderPass.ToString(),
                        CheckSum = Hasher.GetMD5HexString(pemRequest),
                        CSR = pemRequest
                    },
                    GlobalSecretKey = create_order_response.GlobalSecretKey
                });

                // Passes a 1.5 second Sleep and a COMPLETED target status, and its result is not
                // read; only afterwards is the certificate fetched.
                await certificateService.GetStatus(new() {
                    MainData = new Data {
                        Id = user.UserID.ToString(),
                        TerminalID = create_order_response.PosCode,
                        Email = user.Login,
                        Password = user.LastCertOrderPass.ToString()
                    },
                    GlobalSecretKey = create_order_response.GlobalSecretKey,
                    Sleep = TimeSpan.FromSeconds(1.5),
                    TargetStatus = "COMPLETED"
                });

                CertResponse cert = await certificateService.GetCertificate(new() {
                    MainData = new Data {
                        Id = user.UserID.ToString(),
                        TerminalID = create_order_response.PosCode,
                        Email = user.Login,
                        Password = user.LastCertOrderPass.ToString()
                    },
                    GlobalSecretKey = create_order_response.GlobalSecretKey,
                });

                // The returned certificate text is parsed from its UTF-8 bytes; CopyWithPrivateKey
                // throws if its public key does not match the generated RSA key.
                var x509 = new X509Certificate2(Encoding.UTF8.GetBytes(cert.Certificate));
                var full = x509.CopyWithPrivateKey(rsa);
                // Exported without a password, which is why the Windows import below passes an
                // empty one.
                var pfxBytes = full.Export(X509ContentType.Pfx);

                await certificateService.CertificateReceived(new() {
                    MainData = new Data {
                        Id = user.UserID.ToString(),
                        TerminalID = create_order_response.PosCode,
                        Email = user.Login,
                        Password = user.LastCertOrderPass.ToString()
                    },
                    GlobalSecretKey = create_order_response.GlobalSecretKey
                });

                // Tapping outside cannot close the popup; an empty or missing PIN aborts through
                // the catch block, which shows the error.
                var sign_pass = await this.ShowPopupAsync<string>(new PinSetup(), new PopupOptions { CanBeDismissedByTappingOutsideOfPopup = false });
                if (string.IsNullOrEmpty(sign_pass.Result)) { throw new Exception("Pass_not_filled"); }

                // Cleared before the server assignment, so the rest of the steps run with the page
                // free to react to appearing again.
                BlockAppearing = false;

                LanleRex.Database.Models.Certificate? lastCert = await r4bService.GetLastCertificate(user);
                if (lastCert == null) { throw new Exception("New certificate was not found"); }


                // On a false result nothing is stored locally, and the progress indicator is still
                // hidden below.
                if (await AssignCertificate(lastCert, sign_pass.Result)) {
                    if (DeviceInfo.Current.Platform == DevicePlatform.WinUI) {
                        // PersistKeySet and UserKeySet keep the private key in the user's key
                        // store after this object is gone, so the added store entry still has a
                        // usable key.
                        var lastPrivateCert = new X509Certificate2(pfxBytes, string.Empty, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                        using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser)) {
                            store.Open(OpenFlags.MaxAllowed);
                            store.Add(lastPrivateCert);
                            store.Close();
                        }
                    }

                    user.Certificate = lastCert;

                    if (DeviceInfo.Current.Platform == DevicePlatform.Android) {
                        // Stored under the certificate serial number as Base64 PFX, since Android
                        // gets no certificate store entry.
                        await SecureStorage.Default.SetAsync(user.Certificate.CertificateSN, Convert.ToBase64String(pfxBytes));
                    }

                    user.Certificate.CertificateStatus = CertificateStatusEnum.Installed;
                    // Keeps the MD5 hex of the PIN, the same hash sent to the server during
                    // assignment.
                    user.Certificate.UserPin = Hasher.GetMD5HexString(sign_pass.Result);
                    // Cleared so the next setup starts a new order with a fresh pass.
                    user.LastCertOrderPass = null;
                    dbContext.SaveChanges();

                    CurrentView.UpdateData(user.Certificate);
                }
            }
            else {
                user.LastCertOrderPass = Guid.NewGuid();
                dbContext.SaveChanges();
                // Return skips the progress reset below, because the nested call already hides the
                // indicator on every path.
                await CertificateSetup(user);
                return;
            }

            CurrentView.ProgressStatus(false, false);
        }
        catch (Exception ex) {
            await logger.WriteLogAsync($"CertificateSetup error => {ex.Message}");
            await DisplayError(ex.Message,null);
            CurrentView.ProgressStatus(false, false);
            CurrentView.ShowMessage(CertificateErrorMessageEnum.MainError);
            BlockAppearing = false;
        }
    }

    /// <summary>
    /// Returns true only when the server accepts the assignment, either at once or after one token
    /// refresh and retry.
    /// </summary>
    private async Task<bool> AssignCertificate(Certificate certificate, string pinCode) {
        var user = dbContext.UserData
            ?.FirstOrDefault(u => u.CurrentUser);

        // The flag ignores error 3 on the first try. Codes 98 and 99 save the certificate as
        // Created or Blocked and return false, any other nonzero code except 3 throws ErrorText,
        // and 0, or 3 when ignored, returns true.
        Func<R4BResponse, bool, bool> AssignDeviceErrorHandler = (R4BResponse response, bool ingnorTokenError) => {
            if (response.ErrorCode == 3 && !ingnorTokenError) {
                user.CurrentUser = false;
                dbContext.SaveChanges();

                // Detaches the view before replacing the whole main page with the login page.
                Dispose();
                Application.Current.MainPage = new NavigationPage(serviceProvider.GetService<LoginPage>());
                return false;
            }
            else if (response.ErrorCode == 98) {
                certificate.CertificateStatus = CertificateStatusEnum.Created;
                dbContext.SaveChanges();
                CurrentView.UpdateData(certificate);
                return false;
            }
            else if (response.ErrorCode == 99) {
                certificate.CertificateStatus = CertificateStatusEnum.Blocked;
                dbContext.SaveChanges();
                CurrentView.UpdateData(certificate);
                return false;
            }
            else if (response.ErrorCode != 0 && response.ErrorCode != 3) {
                throw new Exception(response.ErrorText);
            }

            return true;
        };

        var assign_response = await r4bService.AssignDeviceToCertificate(new() {
            R4bToken = user.R4bToken,
            CertificateID = certificate.CertificateID,
            DeviceInfo = new() {
                DeviceID = DeviceHandler.GetDeviceId(),
                UserName = DeviceHandler.GetUserName(),
                CertificatePinCode = Hasher.GetMD5HexString(pinCode)
            }
        });

        if (assign_response.ErrorCode == 0) { return true; }
        else {
            // Since 0 has already returned, a true result here means error 3 with the token
            // ignored, so the token is refreshed and the call retried. Example: first code 3,
            // refresh succeeds, retry returns 0, result true; if the retry also returns 3 the user
            // is logged out.
            if (AssignDeviceErrorHandler(assign_response, true)) {

                var refresh_token_response = await r4bService.RefreshToken(user.R4bToken);
                if (refresh_token_response?.ErrorCode == 0) {

                    // The new token is saved before the retry so it is kept even if the retry
                    // fails.
                    user.R4bToken = refresh_token_response?.Data?.R4B?.RefreshToken?.NewToken;
                    dbContext.SaveChanges();

                    assign_response = await r4bService.AssignDeviceToCertificate(new() {
                        R4bToken = user.R4bToken,
                        CertificateID = certificate.CertificateID,
                        DeviceInfo = new() {
                            DeviceID = DeviceHandler.GetDeviceId(),
                            UserName = DeviceHandler.GetUserName(),
                            CertificatePinCode = Hasher.GetMD5HexString(pinCode)
                        }
                    });

                    return AssignDeviceErrorHandler(assign_response, false);
                }
            }
        }

        // Reached when the handler returned false or the token refresh did not report error code
        // 0.
        return false;
    }

    /// <summary>
    /// Only clears the CurrentUser flag of the matching row; with no such user it still detaches
    /// the view and shows the login page.
    /// </summary>
    private void Logout(object sender, EventArgs e) {
        var user = dbContext.UserData
            ?.FirstOrDefault(u => u.CurrentUser);

        if (user != null) {
            user.CurrentUser = false;
            dbContext.SaveChanges();
        }

        Dispose();
        Application.Current.MainPage = new NavigationPage(serviceProvider.GetService<LoginPage>());
    }

    /// <summary>
    /// Builds the title from the localized Error text, adding the code in brackets when given: code
    /// 5 gives Error(5), while setup passes null and gets just Error.
    /// </summary>
    private async Task DisplayError(string message, int? errorCode = null) {
        var _loc = LocalizationResourceManager.Instance;
        await DisplayAlert($"{_loc["Error"]}{(errorCode != null ? $"({errorCode})" : string.Empty)}", message, "OK");
    }

    /// <summary>
    /// Undoes the event subscriptions from the constructor and clears Content; it is called just
    /// before the page is replaced.
    /// </summary>
    private void Dispose() {
        CurrentView.MoveToSettings -= MoveToSettings;
        CurrentView.LogoutRequested -= Logout;

        Content = null;
    }
}

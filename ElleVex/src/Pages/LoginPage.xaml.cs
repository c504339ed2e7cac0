/*
 * Signs a user in, either automatically at construction for a stored user flagged as current, or
 * from the login form. Both paths call the service's login request, fetch the user's certificates,
 * prepare them with CertificateWorkspace, write the user record, replace the stored configuration
 * with the one returned at login, save, and make a NavigationPage over the Certificates page the
 * new root. All database work goes through the one injected ApplicationContext, so edits to
 * tracked entities persist only at the following SaveChanges. ProgressStatus switches between the
 * form and the activity indicator around each attempt.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using ElleVex.Localization;
using ElleVex.Pages.PopUps;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Core.Platform;
using CommunityToolkit.Maui.Extensions;
using LanleRex.Database;
using LanleRex.Database.Models;
using LanleRex.Models.R4B;
using LanleRex.Services.Interfaces;
using LanleRex.Utils;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;

namespace ElleVex.Pages;

public partial class LoginPage : ContentPage
{
    private readonly ILogger logger;
    private readonly IR4bService r4bService;
    private readonly System.IServiceProvider serviceProvider;
    private readonly ApplicationContext dbContext;

    public LoginPage(IR4bService r4bService, ILogger logger, System.IServiceProvider serviceProvider, ApplicationContext dbContext)
    {
        InitializeComponent();
        this.logger = logger;
        this.r4bService = r4bService;
        this.serviceProvider = serviceProvider;
        this.dbContext = dbContext;

        // A saved user with CurrentUser set is signed in again without the form. FirstOrDefault
        // takes the first one if several carry the flag.
        var user = dbContext.UserData
        .Include(u => u.Certificate)
        .FirstOrDefault(u => u.CurrentUser == true);

        if (user == null)
        {
            ProgressStatus(false);
        }
        else
        {
            // The sign-in is queued on the main thread because constructors cannot await, and
            // AutoAuth shows alerts and replaces the root page.
            MainThread.BeginInvokeOnMainThread(async () => await AutoAuth(user));
        }
    }

    /// <summary>
    /// Settings gets this page's logger and service directly rather than through the service
    /// provider.
    /// </summary>
    private async void MoveToSettings(object sender, EventArgs e) =>
        await Navigation.PushAsync(new Settings(logger, r4bService));

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // On Android the form gets a fixed 140-unit bottom margin.
        if (DeviceInfo.Platform == DevicePlatform.Android)
            MainContent.Margin = new Thickness(0, 0, 0, 140);
    }

    /// <summary>
    /// Event handler for the form's submit action. Each failure returns with the form visible
    /// again, and each service error has already been shown as an alert.
    /// </summary>
    private async void StartProcessing(object sender, EventArgs e)
    {
        ProgressStatus(true);
        var response = await Authentication(Login.Text, Password.Text);

        if (response != null)
        {
            var userData = response.AuthToken;
            var userInfo = response.UserInfo;
            // A null list means the certificate request failed or returned no list, and the method
            // then only restores the form.
            var UserCertificates = await GetCertificates(userData);

            if (UserCertificates != null)
            {
                // The local record is matched by the UserID in the returned token, not by the
                // typed login.
                var user = dbContext.UserData
                .Include(u => u.Certificate)
                .FirstOrDefault(u => u.UserID == userData.UserID);

                if (user == null)
                {
                    var new_password = Password.Text;
                    // For a user not yet stored, IsAuth set to false makes them choose a new
                    // password before the record is created. The popup cannot be dismissed by
                    // tapping outside it.
                    if(userInfo.IsAuth == false)
                    {
                        var result = await this.ShowPopupAsync<string>(new PasswordChanger(Password.Text), new PopupOptions { CanBeDismissedByTappingOutsideOfPopup = false });
                        new_password = result.Result;

                        // An empty result from the popup, or a failed change on the service,
                        // cancels the whole sign-in and stores nothing.
                        if (!string.IsNullOrEmpty(new_password))
                        {
                            if (!await UpdatePassword(userData, new_password))
                            {
                                ProgressStatus(false);
                                return;
                            }
                        }
                        else
                        {
                            ProgressStatus(false);
                            return;
                        }
                    }

                    // The stored hash is taken from the new password when one was chosen,
                    // otherwise from the typed one. The record is marked as current, so the next
                    // launch signs in automatically.
                    dbContext.UserData.Add(new UserData
                    {
                        EnterpriseID = userData.R4BID,
                        UserID = userData.UserID,
                        Login = Login.Text,
                        RoleType = userData.Type,
                        Certificate = await CertificateWorkspace.SetupUserCertificates(UserCertificates),
                        CurrentUser = true,
                        R4bToken = userData.TokenValue,
                        PasswordHash = Hasher.GetMD5HexString(new_password),
                        PrivateKey = userInfo?.PrivateKey,
                        LastCulture = LocalizationResourceManager.Instance.GetCurrentCulture().Name,
                    });
                }
                else
                {
                    // A known user keeps its ID and login, and gets a new token, password hash,
                    // private key, certificate set and culture.
                    user.R4bToken = userData.TokenValue;
                    user.CurrentUser = true;
                    user.PasswordHash = Hasher.GetMD5HexString(Password.Text);
                    user.PrivateKey = userInfo?.PrivateKey;
                    user.Certificate = await CertificateWorkspace.SetupUserCertificates(UserCertificates);
                    user.LastCulture = LocalizationResourceManager.Instance.GetCurrentCulture().Name;
                }

                // The configuration returned by the server replaces the first stored row.
                // Deserialize throws if ConfigurationData is null or not valid JSON, and nothing
                // here catches it.
                var CurrentConfig = dbContext.Config?.FirstOrDefault();
                var CurrentUserConfig = System.Text.Json.JsonSerializer.Deserialize<LanleRex.Database.Models.Config>(response.ConfigurationData);

                if (CurrentConfig == null)
                {
                    dbContext.Config.Add(CurrentUserConfig);
                }
                else
                {
                    dbContext.Remove(CurrentConfig);
                    dbContext.Config.Add(CurrentUserConfig);
                }

                // This save commits the user changes and the configuration swap together.
                dbContext.SaveChanges();

                // Replacing MainPage drops this page from navigation. The ProgressStatus call
                // below still runs on it afterwards.
                App.Current.MainPage = new NavigationPage(serviceProvider.GetService<Certificates>());

            }
        }

        ProgressStatus(false);
    }

    /// <summary>
    /// The service receives the password still in the form as the old one. A result with ErrorCode
    /// 0 means success. Any other code is shown and gives false, and a null result gives false with
    /// no alert.
    /// </summary>
    private async Task<bool> UpdatePassword(AuthToken userData, string new_password)
    {
        try
        {
            var result = await r4bService.ChangePassword(userData, Password.Text, new_password);

            if (result != null)
            {
                if (result.ErrorCode == 0)
                    return true;
                await DisplayError(result.ErrorText, result.ErrorCode);
            }

            return false;
        }
        catch (Exception ex)
        {
            // Exceptions are logged with the user ID and shown with no error code.
            await logger.WriteLogAsync($"UpdatePassword error => {ex.Message} | \nUserID: {userData.UserID}");
            await DisplayError(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Maps each certificate in the nested response to a Certificate entity. This returns null on
    /// error, exception or a missing branch, and an empty list when the service returns no
    /// certificates.
    /// </summary>
    private async Task<List<Certificate>?> GetCertificates(AuthToken userData)
    {
        try
        {
            var result = await r4bService.GetUserCertificates(userData);

            if (result != null)
            {
                if (result.ErrorCode == 0)
                {
                    // Copies the certificate fields one for one. The same mapping is repeated
                    // inside AutoAuth.
                    return result?.Data?.R4B?.GetUserCertificates?.Certificates?.Select(c => new Certificate
                    {
                        ExpirationDate = c.ExpirationDate,
                        CertificateData = c.CertificateData,
                        CertificateID = c.CertificateID,
                        CertificateSN = c.CertificateSN,
                        State = c.State,
                        InstalledBy = c.InstalledBy,
                        IssuedBy = c.IssuedBy,
                        IssuedDate = c.IssuedDate,
                    }).ToList();
                }

                await DisplayError(result.ErrorText, result.ErrorCode);
            }

            return null;
        }
        catch (Exception ex)
        {
            await logger.WriteLogAsync($"GetCertificates error => {ex.Message} | \nUserID: {userData.UserID}");
            await DisplayError(ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns the LoginRequest block on ErrorCode 0, which may itself be null if the nested data
    /// is missing. Other codes show an alert and return null.
    /// </summary>
    private async Task<LoginResponse?> Authentication(string login, string password)
    {
        try
        {
            var LoginResult = await r4bService.LoginRequest(login, password);

            if (LoginResult != null)
            {
                if (LoginResult.ErrorCode == 0)
                    return LoginResult?.Data?.R4B?.LoginRequest;

                await DisplayError(LoginResult.ErrorText, LoginResult.ErrorCode);
            }

            return null;
        }
        catch (Exception ex)
        {
            await logger.WriteLogAsync($"Authentication error => {ex.Message} | \nUser login: {login}");
            await DisplayError(ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Signs in again with the stored login and the stored PasswordHash sent as the password. Every
    /// failure clears CurrentUser and shows the form again, so the next launch does not try again.
    /// </summary>
    private async Task AutoAuth(UserData user)
    {
        try
        {
            var LoginResult = await r4bService.LoginRequest(user.Login, user.PasswordHash);

            if (LoginResult != null)
            {
                if (LoginResult.ErrorCode == 0)
                {
                    // A null login block with ErrorCode 0 gives no alert and goes straight to
                    // clearing CurrentUser.
                    var loginres = LoginResult?.Data?.R4B?.LoginRequest;

                    if (loginres != null)
                    {
                        var userData = loginres.AuthToken;
                        var userInfo = loginres.UserInfo;

                        var GetCertificatesResult = await r4bService.GetUserCertificates(userData);

                        if (GetCertificatesResult != null)
                        {
                            if (GetCertificatesResult.ErrorCode == 0)
                            {
                                var UserCertificates = GetCertificatesResult?.Data?.R4B?.GetUserCertificates?.Certificates?
                                .Select(c => new Certificate
                                {
                                    ExpirationDate = c.ExpirationDate,
                                    CertificateData = c.CertificateData,
                                    CertificateID = c.CertificateID,
                                    CertificateSN = c.CertificateSN,
                                    InstalledBy = c.InstalledBy,
                                    State = c.State,
                                    IssuedBy = c.IssuedBy,
                                    IssuedDate = c.IssuedDate,
                                }).ToList();

                                // PasswordHash and login are left as stored. Only the token, the
                                // private key and the certificates change.
                                if (UserCertificates != null)
                                {
                                    user.R4bToken = userData.TokenValue;

                                    user.PrivateKey = userInfo?.PrivateKey;
                                    user.Certificate = await CertificateWorkspace.SetupUserCertificates(UserCertificates);

                                    var CurrentConfig = dbContext.Config?.FirstOrDefault();
                                    var CurrentUserConfig = System.Text.Json.JsonSerializer.Deserialize<LanleRex.Database.Models.Config>(loginres.ConfigurationData);

                                    if (CurrentConfig == null)
                                    {
                                        dbContext.Config.Add(CurrentUserConfig);
                                    }
                                    else
                                    {
                                        dbContext.Remove(CurrentConfig);
                                        dbContext.Config.Add(CurrentUserConfig);
                                    }

                                    dbContext.SaveChanges();

                                    // Restores the culture saved at the last form sign-in.
                                    // CultureInfo throws on an unknown name, which the catch below
                                    // handles like a failed sign-in.
                                    LocalizationResourceManager.Instance.SetCulture(new System.Globalization.CultureInfo(user.LastCulture));

                                    // The page content is cleared before the root page is swapped.
                                    Content = null;
                                    App.Current.MainPage = new NavigationPage(serviceProvider.GetService<Certificates>());

                                    return;
                                }
                            }

                            // Also reached when the certificate request gives ErrorCode 0 but no
                            // list, so that alert reads Error(0).
                            await DisplayError(GetCertificatesResult.ErrorText, GetCertificatesResult.ErrorCode);
                        }
                    }
                }
                else
                    await DisplayError(LoginResult.ErrorText, LoginResult.ErrorCode);
            }
            // The user's CurrentUser flag is set to false on the tracked entity and saved here.
            user.CurrentUser = false;
            dbContext.SaveChanges();
            ProgressStatus(false);
        }
        catch (Exception ex)
        {
            // Exceptions are only logged, with no alert. The form then becomes visible again.
            user.CurrentUser = false;
            dbContext.SaveChanges();
            await logger.WriteLogAsync($"AutoAuth error => {ex.Message} | \nUser login: {user.Login}");
            ProgressStatus(false);
        }
    }

    /// <summary>
    /// Toggles masking of the password entry and swaps the sender's icon to match. The sender must
    /// be an ImageButton.
    /// </summary>
    private void ShowPassword(object sender, EventArgs e)
    {
        if (Password.IsPassword)
        {
            ((ImageButton)sender).Source = "hide_pass.png";
            Password.IsPassword = false;
        }
        else
        {
            ((ImageButton)sender).Source = "show_pass.png";
            Password.IsPassword = true;
        }
    }

    /// <summary>
    /// When true, this hides the form and shows the activity indicator, and when false it does the
    /// reverse. It is async void, so callers do not wait for the keyboard to close.
    /// </summary>
    private async void ProgressStatus(bool status)
    {
        MainContent.IsVisible = !status;
        Activity.IsVisible = status;

        // On Android the soft keyboard is hidden from both entries when the indicator shows.
        if (status && DeviceInfo.Platform == DevicePlatform.Android)
        {
            await Login.HideKeyboardAsync();
            await Password.HideKeyboardAsync();
        }
    }

    private async Task DisplayError(string message, int? errorCode = null)
    {
        var localize = LocalizationResourceManager.Instance;
        // The title is the localized Error text with the code in parentheses. For example, code 42
        // gives Error(42), and a null code leaves the parentheses empty.
        await DisplayAlert(localize["Error"] + $"({errorCode})", message, "OK");
    }

    /// <summary>
    /// Moves focus from the login entry to the password entry.
    /// </summary>
    private void GoToPass(object sender, EventArgs e) => Password.Focus();
}

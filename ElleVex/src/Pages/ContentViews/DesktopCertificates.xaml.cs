/*
 * Shows the signed-in user's certificate in a desktop layout and lets an owning page drive it
 * through the interface methods. The constructor appends the user's login to a label.
 * ProgressStatus switches between the main view and an activity indicator. UpdateData fills the
 * title, dates, issuer, serial and status colour from a Certificate. ShowMessage hides the
 * certificate info and shows one of two error panels. The settings and logout handlers re-raise
 * their clicks as public events, and CopySN puts the shown serial on the clipboard.
 */
using CommunityToolkit.Maui.Alerts;
using LanleRex.Database.Models;
using LanleRex.Enums;
using ElleVex.Pages.ContentViews.Interfaces;
using ElleVex.Localization;

namespace ElleVex.Pages.ContentViews;

public partial class DesktopCertificates : ContentView, ICertificatesPage
{
    public event EventHandler MoveToSettings;
    public event EventHandler LogoutRequested;

    public DesktopCertificates(UserData user)
    {
        InitializeComponent();

        LoginInfo.Text += user.Login;
    }

    public void ProgressStatus(bool state, bool withMessage = false)
    {
        // The main view and activity indicator are always opposite, while withMessage sets the
        // info text's visibility on its own, even when state is false.
        MainView.IsVisible = !state;
        Activity.IsVisible = state;
        ActivityInfo.IsVisible = withMessage;
    }

    public void UpdateData(Certificate updated_certificate)
    {
        var rm = LocalizationResourceManager.Instance.GetResourceManager();
        var culture = LocalizationResourceManager.Instance.GetCurrentCulture();

        // Only these three statuses set the title and description visibility; any other status
        // keeps the previous values, while the fields below are always overwritten.
        switch (updated_certificate.CertificateStatus)
        {
            case CertificateStatusEnum.Installed:
                // GetString returns null for a missing key, so the key itself is shown instead.
                certTitle.Text = rm.GetString("cert_TitleActive", culture) ?? "cert_TitleActive";
                certDescription.IsVisible = true;
                break;

            case CertificateStatusEnum.Invalid:
                certTitle.Text = rm.GetString("cert_TitleInvalid", culture) ?? "cert_TitleInvalid";
                certDescription.IsVisible = false;
                break;

            case CertificateStatusEnum.Expired:
                certTitle.Text = rm.GetString("cert_TitleExpired", culture) ?? "cert_TitleExpired";
                certDescription.IsVisible = false;
                break;
        }

        CertificateSN.Text = updated_certificate.CertificateSN;
        IssuedDate.Text = updated_certificate.IssuedDate.ToString("dd.MM.yyyy");
        ExpirationDate.Text = updated_certificate.ExpirationDate.ToString("dd.MM.yyyy");
        // The certificate's Color string is parsed here and again for the status label, so both
        // share one colour.
        certTitle.TextColor = Microsoft.Maui.Graphics.Color.Parse(updated_certificate.Color);
        validUntil.Text = " " + updated_certificate.ExpirationDate.ToString("dd.MM.yyyy");
        IssuedBy.Text = updated_certificate.IssuedBy;
        // The raw enum name is shown, not a localized string.
        CertificateStatus.Text = updated_certificate.CertificateStatus.ToString();
        CertificateStatus.TextColor = Microsoft.Maui.Graphics.Color.Parse(updated_certificate.Color);
    }

    public void ShowMessage(LanleRex.Enums.CertificateErrorMessageEnum type)
    {
        // Neither error panel is hidden here, so calls with different types can leave both
        // visible.
        CertInfo.IsVisible = false;

        if (type == LanleRex.Enums.CertificateErrorMessageEnum.IntalledToAnotherDevice)
        {
            AlreadyInstalled.IsVisible = true;
        }
        else
        {
            MainError.IsVisible = true;
        }
    }

    private void SettingsSeleted(object sender, EventArgs e)
    {
        // The original sender and args are passed on, so subscribers see the tapped control as
        // sender.
        MoveToSettings?.Invoke(sender, e);
    }

    private void LogoutRequesting(object sender, EventArgs e)
    {
        LogoutRequested?.Invoke(sender, e);
    }

    private async void CopySN(object sender, EventArgs e)
    {
        // The text copied is whatever serial the last UpdateData call displayed.
        await Clipboard.Default.SetTextAsync(CertificateSN.Text);
        await Toast.Make("CN was copyed!", CommunityToolkit.Maui.Core.ToastDuration.Short, 14).Show();
    } 
}

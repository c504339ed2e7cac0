/*
 * Displays a user's certificate and passes its buttons' actions on to the host as events. The
 * constructor appends the login to a label. UpdateData fills the labels from a Certificate and
 * picks a localized title by status. ProgressStatus swaps the main view for an activity indicator,
 * and ShowMessage replaces the certificate details with one of two error panels.
 */
using CommunityToolkit.Maui.Core.Platform;
using ElleVex.Localization;
using ElleVex.Pages.ContentViews.Interfaces;
using LanleRex.Database.Models;
using LanleRex.Enums;
using System.Diagnostics;
using Color = Microsoft.Maui.Graphics.Color;

namespace ElleVex.Pages.ContentViews;

public partial class MobileCertificates : ContentView, ICertificatesPage
{
    public MobileCertificates(UserData user) {
        InitializeComponent();
        // Appends rather than replaces, so text already in the label stays as a prefix.
        LoginInfo.Text += user.Login;
    }

    public event EventHandler? MoveToSettings;
    public event EventHandler? LogoutRequested;

    /// <summary>
    /// ActivityInfo follows withMessage alone, whatever state is.
    /// </summary>
    public void ProgressStatus(bool state, bool withMessage = false) {
        MainView.IsVisible = !state;
        Activity.IsVisible = state;
        ActivityInfo.IsVisible = withMessage;
    }
    public void UpdateData(Certificate updated_certificate) {
        var resourcesManager = LocalizationResourceManager.Instance.GetResourceManager();
        var culture = LocalizationResourceManager.Instance.GetCurrentCulture();
        // Any other status leaves the title and description as the previous call set them; a
        // missing resource string falls back to its key.
        switch (updated_certificate.CertificateStatus) {
            case CertificateStatusEnum.Installed:
                certTitle.Text = resourcesManager.GetString("cert_TitleActive", culture) ?? "cert_TitleActive";
                certDescription.IsVisible = true;
                break;
            case CertificateStatusEnum.Invalid:
                certTitle.Text = resourcesManager.GetString("cert_TitleInvalid", culture) ?? "cert_TitleInvalid";
                certDescription.IsVisible = false;
                break;
            case CertificateStatusEnum.Expired:
                certTitle.Text = resourcesManager.GetString("cert_TitleExpired", culture) ?? "cert_TitleExpired";
                certDescription.IsVisible = false;
                break;
        }
        // The title and the status label both take their colour from the certificate's Color
        // string.
        certTitle.TextColor = Color.Parse(updated_certificate.Color);

        validUntil.Text = " " + updated_certificate.ExpirationDate.ToString("dd.MM.yyyy");
        CertificateSN.Text = updated_certificate.CertificateSN;
        IssuedDate.Text = updated_certificate.IssuedDate.ToString("dd.MM.yyyy");
        ExpirationDate.Text = updated_certificate.ExpirationDate.ToString("dd.MM.yyyy");
        IssuedBy.Text = updated_certificate.IssuedBy;
        // Shows the enum member's name, not a localized string.
        CertificateStatus.Text = $"{updated_certificate.CertificateStatus}";
        CertificateStatus.TextColor = Color.Parse(updated_certificate.Color);
    }
    public void ShowMessage(CertificateErrorMessageEnum type) {
        // Nothing here hides the error panels again, so one stays visible once shown.
        CertInfo.IsVisible = false;
        if (type == CertificateErrorMessageEnum.IntalledToAnotherDevice)
            AlreadyInstalled.IsVisible = true;
        else
            MainError.IsVisible = true;
    }

    private void SettingsSeleted(object sender, EventArgs e)
    {
        MoveToSettings?.Invoke(sender,e);
    }
    private void LogoutRequesting(object sender, EventArgs e) {
        LogoutRequested?.Invoke(sender, e);
    }
    private async void CopySN(object sender, EventArgs e) {
        // Copies whatever the serial-number label shows at the time of the tap.
        await Clipboard.Default.SetTextAsync(CertificateSN.Text);
    }
}

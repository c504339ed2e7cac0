/*
 * Shows a certificate's issue and expiry dates, issuer and status in a popup, then closes it with
 * a result that tells the caller what to do next. The install button stays visible only when the
 * status equals Installed. It opens a file picker filtered to certificate files on Windows and
 * Android, and a chosen file returns an Install action with its path. Exit, or cancelling the
 * picker, returns None.
 */
using CommunityToolkit.Maui.Views;
using LanleRex.Database.Models;
using LanleRex.Enums;
using LanleRex.GlobalModels;

namespace ElleVex.Pages.PopUps;

public partial class CertificateInformation : Popup<CertificateInformationResult>
{
    public CertificateInformation(Certificate certificate)
    {
        InitializeComponent();
        // Dates are shown as two-digit day, two-digit month and four-digit year, separated by
        // dots.
        IssuedDate.Text = certificate.IssuedDate.ToString("dd.MM.yyyy");
        ExpirationDate.Text = certificate.ExpirationDate.ToString("dd.MM.yyyy");
        IssuedBy.Text = certificate.IssuedBy;
        CertificateStatus.Text = certificate.CertificateStatus.ToString();
        CertificateStatus.TextColor = Color.Parse(certificate.Color);
        if (!certificate.CertificateStatus.Equals(CertificateStatusEnum.Installed))
        {
            InstallBtn.IsVisible = false;
        }
    }

    private void Exit(object sender, EventArgs e)
    {
        CloseAsync(new CertificateInformationResult()
        {
            Action = CertificateActionEnum.None
        });
    }

    //PFX

    private async void Install(object sender, EventArgs e)
    {
        FileResult? file = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = "Choose the file",
            FileTypes = new FilePickerFileType(
                    new Dictionary<DevicePlatform, IEnumerable<string>>
                    {
                        {DevicePlatform.WinUI, new[] { ".pfx", ".crt" } },
                        {DevicePlatform.Android, new[] { "application/x-pkcs12", "application/x-x509-ca-cert" } }
                    })
        });

        // A null result means the user cancelled the picker.
        if (file != null)
        {
            CloseAsync(new CertificateInformationResult()
            {
                Action = CertificateActionEnum.Install,
                Path = file.FullPath
            });
            // Returning here keeps the popup from being closed a second time with None.
            return;
        }

        CloseAsync(new CertificateInformationResult()
        {
            Action = CertificateActionEnum.None
        });
    }
}

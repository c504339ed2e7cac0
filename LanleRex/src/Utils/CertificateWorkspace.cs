/*
 * Work out the state of the user's certificate on this device. SetupUserCertificates takes the
 * newest certificate with a recorded installing device, checks that record against DeviceHandler's
 * device ID and user name, and looks the certificate up by serial number in the current user's
 * Windows personal store or in Android secure storage. It then applies validity and expiry.
 * GetInstalledCertificate repeats that lookup and returns the certificate itself.
 */
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using ElleVex.Models.Additionals;
using LanleRex.Database.Models;
using LanleRex.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;

namespace LanleRex.Utils
{
    public static class CertificateWorkspace
    {
        public static async Task<Certificate?> SetupUserCertificates(List<Certificate> certificates)
        {
            // Picks the highest CertificateID among entries with a non-empty InstalledBy; with 3
            // and 5 installed and 7 not, it picks 5. An empty list, or one with nothing installed,
            // gives null, which is returned as is.
            Certificate? lastInstalledCertificate = certificates.OrderByDescending(c => c.CertificateID).FirstOrDefault(c => !string.IsNullOrEmpty(c.InstalledBy) ) ;

            if (lastInstalledCertificate != null)
            {
                // InstalledBy must be base64 of UTF-8 JSON for DeviceInformation; text that is not
                // base64 throws FormatException out of this method.
                var deviceInfoJson = Hasher.Base64Decode(lastInstalledCertificate.InstalledBy!);

                var deviceInfo = JsonSerializer.Deserialize<DeviceInformation>(deviceInfoJson);

                //if installed on another device change status
                if (deviceInfo!.DeviceID != DeviceHandler.GetDeviceId() || deviceInfo.UserName != DeviceHandler.GetUserName())
                {
                    lastInstalledCertificate.CertificateStatus = CertificateStatusEnum.InstalledToAnotherDevice;
                    // Returned early, so the store, validity and expiry checks below are skipped
                    // for such a certificate.
                    return lastInstalledCertificate;
                }

                //check if it is still installed
                if (DeviceInfo.Current.Platform == DevicePlatform.WinUI)
                {
                    using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadWrite);

                    // validOnly false matches on serial number alone, without chain or date
                    // checks; with no match the status is left as it came in.
                    X509Certificate2Collection matchedCertificates = store.Certificates.Find(X509FindType.FindBySerialNumber, lastInstalledCertificate.CertificateSN, false);

                    if (matchedCertificates.Count > 0)
                    {
                        lastInstalledCertificate.CertificateStatus = CertificateStatusEnum.Installed;
                        lastInstalledCertificate.UserPin = deviceInfo!.CertificatePinCode;
                    }

                    store.Close();
                }
                else if (DeviceInfo.Current.Platform == DevicePlatform.Android)
                {
                    string certBase64 = await SecureStorage.Default.GetAsync(lastInstalledCertificate.CertificateSN);

                    if (!string.IsNullOrEmpty(certBase64))
                    {
                        lastInstalledCertificate.CertificateStatus = CertificateStatusEnum.Installed;
                        lastInstalledCertificate.UserPin = deviceInfo!.CertificatePinCode;
                    }
                }

                // Runs after the install check and overrides Installed, so a certificate with
                // State false ends as Invalid even when present.
                if (!lastInstalledCertificate.State)
                {
                    lastInstalledCertificate.CertificateStatus = CertificateStatusEnum.Invalid;
                }
                else if (lastInstalledCertificate.ExpirationDate < DateTime.Now || lastInstalledCertificate.ExpirationDate.AddDays(-5) < DateTime.Now)
                {
                    // Marked once fewer than five days remain: for an expiry at noon on the 10th,
                    // the cut-off is noon on the 5th, after which it counts as Expired.
                    lastInstalledCertificate.CertificateStatus = CertificateStatusEnum.Expired;
                }
            }


            return lastInstalledCertificate;
        }

        // Retrieve cert
        public static async Task<X509Certificate2?> GetInstalledCertificate(Certificate certificate)
        {
            if (DeviceInfo.Current.Platform == DevicePlatform.WinUI)
            {
                using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);

                X509Certificate2Collection matchedCertificates = store.Certificates.Find(X509FindType.FindBySerialNumber, certificate.CertificateSN, false);

                store.Close();

                if (matchedCertificates.Count > 0)
                {
                    return matchedCertificates[0];
                }
                else return null;
            }
            else if (DeviceInfo.Current.Platform == DevicePlatform.Android)
            {
                // Secure storage holds the certificate as base64 under its serial number, and the
                // decoded bytes are loaded as an X509Certificate2.
                string certBase64 = await SecureStorage.Default.GetAsync(certificate.CertificateSN);

                if (!string.IsNullOrEmpty(certBase64))
                {
                    return new X509Certificate2(Convert.FromBase64String(certBase64));
                }

                return null;
            }

            // Platforms other than Windows and Android have no lookup and get null.
            return null;
        }
    }
}

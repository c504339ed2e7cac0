/*
 * Request models for binding a device to a certificate; CertificateWorkspace decodes a
 * certificate's InstalledBy text from base64 JSON into DeviceInformation and compares its UserName
 * and DeviceID with this device.
 */
namespace ElleVex.Models.Additionals
{
    public class AssignDeviceToCertificateModel
    {
        public required string R4bToken { get; set; }
        public required int CertificateID { get; set; }
        public required DeviceInformation DeviceInfo { get; set; }
    }

    public class DeviceInformation
    {
        public required string UserName { get; set; }
        public required string DeviceID { get; set; }
        public required string CertificatePinCode { get; set; }
    }
}

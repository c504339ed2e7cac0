/*
 * Holds one certificate record: its dates, issuer, serial number, user PIN and status. The display
 * colour and the Install, Sign and Recover flags are all derived from CertificateStatus and are
 * not stored separately.
 */
using LanleRex.Enums;
using System;

namespace LanleRex.Database.Models
{
    public class Certificate
    {
        public int ID { get; set; }

        public int CertificateID { get; set; }

        public string? CertificateData { get; set; }

        public DateTime IssuedDate { get; set; }

        public DateTime ExpirationDate { get; set; }

        public string? IssuedBy { get; set; }

        public bool State { get; set; }

        public string? InstalledBy { get; set; }

        public CertificateStatusEnum CertificateStatus { get; set; }

        public string? CertificateSN { get; set; }

        public string? UserPin { get; set; }

        /// <summary>
        /// Color is recomputed from CertificateStatus on every read, and a value assigned to it is
        /// not kept.
        /// </summary>
        public string Color
        {
            get => ContentConfigure(true);
            set => ContentConfigure(true);
        }

        public string ButtonContent
        {
            get => ContentConfigure();
            set => ContentConfigure();
        }

        /// <summary>
        /// Install is true only for NotInstalled. Sign and Recover are true together, and only for
        /// Installed, so an Expired or Blocked certificate offers none of the three.
        /// </summary>
        public bool Install => CertificateStatus == CertificateStatusEnum.NotInstalled;

        public bool Sign => CertificateStatus == CertificateStatusEnum.Installed;

        public bool Recover => CertificateStatus == CertificateStatusEnum.Installed;

        /// <summary>
        /// Maps the status to a colour name. NotInstalled, InstalledToAnotherDevice, Creating and
        /// Created give Orange; Installed gives Green; Invalid, Blocked and Expired give Red. A
        /// value the switch doesn't list, such as a number cast to the enum, leaves the empty
        /// string.
        /// </summary>
        private string ContentConfigure(bool isColor = false)
        {
            string content = string.Empty;

            switch (CertificateStatus)
            {
                case CertificateStatusEnum.NotInstalled:
                case CertificateStatusEnum.InstalledToAnotherDevice:
                case CertificateStatusEnum.Creating:
                case CertificateStatusEnum.Created:
                    content = "Orange";
                    break;
                case CertificateStatusEnum.Installed:
                    content = "Green";
                    break;
                case CertificateStatusEnum.Invalid:
                case CertificateStatusEnum.Blocked:
                    content = "Red";
                    break;
                case CertificateStatusEnum.Expired:
                    content = "Red";
                    break;
            }

            return content;
        }
    }
}

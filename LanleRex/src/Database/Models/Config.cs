/*
 * Maps the Config table: the service endpoints, a test-mode switch, a certificate switch and the
 * SMTP settings. Every column is nullable, so any of them may be absent.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace LanleRex.Database.Models
{
    [Table("Config")]
    public partial class Config
    {
        public int ConfigID { get; set; }
        public string? R4BHost { get; set; }
        /// <summary>
        /// CertificateService takes CertServiceURI from the first Config row as the base of every
        /// request URL.
        /// </summary>
        public string? CertServiceURI { get; set; }
        public string? R4BFrontURI { get; set; }
        public bool? TestMode { get; set; }
        public string? AutoSendMails { get; set; }
        public string? SMTPPassword { get; set; }
        public string? SMTPHost { get; set; }
        public int? SMTPPort { get; set; }
        public string? SMTPUserName { get; set; }
        public string? SMTPSenderMail { get; set; }
        public bool? SMTPEnableSSL { get; set; }
        public bool? UseCert { get; set; }
    }
}

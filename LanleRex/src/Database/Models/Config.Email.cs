/*
 * Adds email delivery settings to Config: the recipient, the mail host and port, and the sender's
 * address and password.
 */
namespace LanleRex.Database.Models
{
    public partial class Config
    {
        public int ID { get; set; }
        public string EmailTo { get; set; }
        public string EmailHost { get; set; }
        public int EmailHostPort { get; set; }
        public string EmailFrom { get; set; }
        public string EmailFromPassword { get; set; }
    }
}

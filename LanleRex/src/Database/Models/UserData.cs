/*
 * Holds one stored user record: account and enterprise identity, role number, credential strings,
 * last culture, last certificate order value and a linked Certificate.
 */
using System;

namespace LanleRex.Database.Models
{
    public class UserData
    {
        public int ID { get; set; }
        public string Login { get; set; }
        public int UserID { get; set; }
        public string UserName { get; set; }
        public int EnterpriseID { get; set; }
        public string EnterpriseName { get; set; }
        public int RoleType { get; set; }
        /// <summary>
        /// Only a flag; nothing here keeps a single record marked current.
        /// </summary>
        public bool CurrentUser { get; set; }
        public string PrivateKey { get; set; }
        public string PasswordHash { get; set; }
        public string R4bToken { get; set; }
        public string LastCulture { get; set; }
        public Guid? LastCertOrderPass { get; set; }

        public Certificate Certificate { get; set; }

    }
}

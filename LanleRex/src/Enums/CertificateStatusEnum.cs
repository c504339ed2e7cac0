/*
 * Eight certificate states covering installation, creation, expiry, invalidity and blocking.
 */
namespace LanleRex.Enums
{
    public enum CertificateStatusEnum
    {
        NotInstalled,
        Installed,
        Expired,
        Invalid,
        InstalledToAnotherDevice,
        Creating,
        Created,
        Blocked
    }
}

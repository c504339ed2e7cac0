/*
 * Names the two certificate actions a caller can pick: None or Install.
 */
namespace LanleRex.Enums
{
    public enum CertificateActionEnum
    {
        None, Install
    }
}

/*
 * Two certificate error message kinds: a main error and IntalledToAnotherDevice.
 */
namespace LanleRex.Enums
{
    public enum CertificateErrorMessageEnum
    {
        MainError,
        IntalledToAnotherDevice
    }
}

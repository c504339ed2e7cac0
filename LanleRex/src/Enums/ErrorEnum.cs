/*
 * Result codes where zero is success, minus one an internal error, and positive values specific
 * failures.
 */
namespace LanleRex.Enums
{
  public enum ErrorEnum
    {
        InternalError = -1,
        /// <summary>
        /// Values are explicit, so casting a stored or received integer always maps to the same
        /// member.
        /// </summary>
        Success = 0,
        IncorrectCertificatePassword = 1,
        CertificateNotYetInstalled = 2,
        UserIsNotAuthorizedYet = 3,
        InvalidRequest = 4,
        DecryptingRequestError = 5,
        EncryptResponseError = 6,
        EncryptedKeysIsRequired = 7,
        HMACSignatureIsRequired = 8,
        InvalidPublicIP = 9,
        CertificateNotFound = 10,
        CertificateIsExpired = 11,
        CertificateIsInvalid = 12,
        SessionIsOver = 13,
        SignIsCanceled =14
    }
}

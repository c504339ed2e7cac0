/*
 * Carries an error code and a required message, plus an optional decoded signing request.
 */
using LanleRex.Enums;

namespace LanleRex.GlobalModels
{
    public class DecryptResult
    {
        public ErrorEnum ErrorCode { get; set; }
        public required string ErrorMessage { get; set; }
        public DocumentSingRequest? Result { get; set; }
    }
}

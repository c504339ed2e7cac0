/*
 * Pairs a certificate action with an optional file path.
 */
using LanleRex.Enums;

namespace LanleRex.GlobalModels;

public class CertificateInformationResult
{
    public CertificateActionEnum Action { get; set; }

    public string? Path { get; set; }
}

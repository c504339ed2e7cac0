/*
 * Certificate response fields (an id, an error code, an optional message, the certificate text and
 * a checksum), where only Message is declared nullable.
 */
namespace LanleRex.Services.Moldes.Certificate;

public class CertResponse
{
    public string Id { get; set; }

    public int ErrorCode { get; set; }

    public string? Message { get; set; }

    public string Certificate { get; set; }
    
    public string CheckSum { get; set; }
}

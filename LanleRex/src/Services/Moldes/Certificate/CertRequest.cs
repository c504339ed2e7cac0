/*
 * Certificate request input: MainData and GlobalSecretKey must be set when the object is created,
 * while Sleep and TargetStatus may stay null.
 */
namespace LanleRex.Services.Moldes.Certificate;

public class CertRequest
{
    public required Data MainData { get; set; }
    public required string GlobalSecretKey { get; set; }

    public TimeSpan? Sleep { get; set; }

    public string? TargetStatus { get; set; }


}

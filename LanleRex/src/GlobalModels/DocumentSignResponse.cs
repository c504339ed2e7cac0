/*
 * Holds an integer error code, an optional message and the signed document strings.
 */
namespace LanleRex.GlobalModels;

public class DocumentSignResponse
{
    public int ErrorCode { get; set; }

    public string? ErrorMessage { get; set; }

    public List<string> SignedDocuments { get; set; }
}

/*
 * Wraps an optional list of string payloads to be signed.
 */
namespace LanleRex.GlobalModels
{
    public class DocumentSingRequest
    {
        public List<string>? DataToSign { get; set; }
    }
}

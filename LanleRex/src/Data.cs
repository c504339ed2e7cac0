/// <summary>
/// Holds a record's ID, terminal ID, email and password, plus optional checksum and CSR text.
/// </summary>
public class Data
{
    public required string Id { get; set; }
    public required string TerminalID { get; set; }
    public required string Email { get; set; }
    public required string Password { get; set; }
    public string CheckSum { get; set; }
    public string CSR { get; set; }
}

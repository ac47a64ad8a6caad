/*
 * Mutable holder for token, computer, client, an id and the last message id.
 */
namespace ZalmeTia;

internal sealed class ClientState
{
    public string Token { get; set; } = "";
    public string Computer { get; set; } = "";
    public string Client { get; set; } = "";
    public string RustdeskId { get; set; }="";
    public long LastMessageId { get; set; }
}

/*
 * The management and chat credentials of one computer, as activation returns them or as an
 * offline code carries them. Encode gives the base64url text of the UTF-8 JSON, which is what
 * RunMachine hands the elevated child and what a technician sends as an offline code. Its
 * alphabet has no dot, so an offline code never starts with the ticket prefix.
 */
using System.Text.Json;

namespace FenraFen;

internal sealed record DeploymentCode(
    int Version,
    int ComputerId,
    string RustdeskId,
    string Computer,
    string Client,
    string Management,
    string Chat,
    long Expires)
{
    internal string Encode() => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(this))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Malformed text, a code for another ID and an expired code all throw Code; an expiry equal
    /// to now already counts as expired.
    /// </summary>
    internal static DeploymentCode Parse(string text, string id, DateTimeOffset? now = null)
    {
        DeploymentCode? code;
        try
        {
            var base64 = text.Replace('-', '+').Replace('_', '/');
            code = JsonSerializer.Deserialize<DeploymentCode>(
                Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=')));
        }
        catch (Exception error) when (error is FormatException or JsonException) { code = null; }
        if (code is null || code.ComputerId < 1 || string.IsNullOrEmpty(code.Computer) ||
            string.IsNullOrEmpty(code.Client) || string.IsNullOrEmpty(code.Management) ||
            string.IsNullOrEmpty(code.Chat) || code.RustdeskId != id ||
            code.Expires <= (now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds())
            throw new InstallationFailure(InstallFailureKind.Code);
        return code;
    }
}

/*
 * The optional permanent password. Prepare keeps the chosen password CurrentUser-DPAPI-protected
 * in the user's private ALREVIK folder until the registration has a computer ID. Complete then
 * hands it to an elevated copy of this program, which applies it through the native tool, and
 * stores it in the vault; the pending file is deleted only after the vault confirms, so a vault
 * failure can be retried with the same password and operation ID.
 */
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using CysaVex;

namespace FenraFen;

internal static class PasswordProvisioning
{
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALREVIK", "Implantacao");
    private static readonly string PendingPath = Path.Combine(Folder, "senha.dpapi");

    /// <summary>OperationId lets the vault recognize a retried store of the same password.</summary>
    private sealed record Pending(string RustdeskId, string Password, string OperationId);

    /// <summary>
    /// 12 to 128 characters, counted in runes as CysaVex's RemotePassword does, with no control
    /// characters (line breaks included) and not only white space.
    /// </summary>
    internal static bool Valid(string password) =>
        password.EnumerateRunes().Count() is >= 12 and <= 128 &&
        !password.Any(char.IsControl) && !string.IsNullOrWhiteSpace(password);

    /// <summary>The password prepared earlier for this ID, or null.</summary>
    internal static string? Read(string id) => Load() is { } pending && pending.RustdeskId == id ? pending.Password : null;

    internal static void Prepare(string id, string password)
    {
        MachineProvisioning.PrivateFolder(Folder, WindowsIdentity.GetCurrent().User!.Value);
        NativeIdentity.CheckPath(PendingPath);
        var plain = JsonSerializer.SerializeToUtf8Bytes(new Pending(id, password, Guid.NewGuid().ToString()));
        try { File.WriteAllBytes(PendingPath, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser)); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// The elevated child gets the password through a LocalMachine-DPAPI request file in the
    /// private folder, named with its SID as for --machine; its exit code becomes a ChildFailure.
    /// </summary>
    internal static async Task Complete(string id, int computerId)
    {
        var pending = Load() is { } saved && saved.RustdeskId == id
            ? saved : throw new IOException("Senha permanente pendente ausente. Defina a senha novamente.");
        var sid = WindowsIdentity.GetCurrent().User!.Value;
        MachineProvisioning.PrivateFolder(Folder, sid);
        var request = Path.Combine(Folder, $"{Guid.NewGuid():N}.request");
        var plain = JsonSerializer.SerializeToUtf8Bytes(pending);
        try
        {
            File.WriteAllBytes(request, ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine));
            using var process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
            { UseShellExecute = true, Verb = "runas", Arguments = $"--password-machine \"{request}\" {sid}" }) ?? throw new IOException();
            await process.WaitForExitAsync();
            if (process.ExitCode != 0) throw InstallationDiagnostics.ChildFailure(process.ExitCode, InstallFailureKind.PasswordApply);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            if (File.Exists(request)) File.Delete(request);
        }
        try { await InstallationTicketService.StoreCredential(id, computerId, pending.Password, pending.OperationId); }
        catch (Exception) { throw new InstallationFailure(InstallFailureKind.VaultPending); }
        File.Delete(PendingPath);
    }

    /// <summary>
    /// The elevated child: applies the password for this computer's ID through the native tool,
    /// which must answer ALREVIK_PASSWORD_APPLIED.
    /// </summary>
    internal static async Task<int> ApplyMachine(string requestPath, string sid)
    {
        InstallationDiagnostics.CurrentStage = InstallStage.Password;
        var plain = MachineProvisioning.ReadRequest(requestPath, sid);
        Pending pending;
        try { pending = JsonSerializer.Deserialize<Pending>(plain) ?? throw new InstallationFailure(InstallFailureKind.Integrity); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        if (pending.RustdeskId != await NativeIdentity.ReadId() || !Valid(pending.Password))
            throw new InstallationFailure(InstallFailureKind.Integrity);
        new NativeOptions(NativeIdentity.NativePath).Verify();
        if (!await RemotePassword.Apply(NativeIdentity.NativePath, pending.Password))
            throw new InstallationFailure(InstallFailureKind.PasswordApply);
        return 0;
    }

    private static Pending? Load()
    {
        NativeIdentity.CheckPath(PendingPath);
        if (!File.Exists(PendingPath)) return null;
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(PendingPath), null, DataProtectionScope.CurrentUser);
        try { return JsonSerializer.Deserialize<Pending>(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
}

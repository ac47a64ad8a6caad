/*
 * The elevated side of registration. Complete reads the request file that RunMachine wrote,
 * parses the code against this computer's ID, enrolls the configuration agent with the code's
 * management token as CysaVex --enroll does, writes CysaVex's agent state in CysaVex's own path and
 * format, and creates and starts the SYSTEM task that runs CysaVex.exe --once from beside this
 * executable. Every run, and a verify-only run alone, then checks that state and that task.
 */
using System.IO;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using CysaVex;

namespace FenraFen;

internal static class MachineProvisioning
{
    private const string TaskName = @"\ALREVIK\Gerenciamento";
    private static readonly string Agent = Path.Combine(AppContext.BaseDirectory, "CysaVex.exe");
    private static readonly SecurityIdentifier LocalSystem = new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier Administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);

    internal static async Task<int> Complete(string requestPath, string sid, bool verifyOnly)
    {
        InstallationDiagnostics.CurrentStage = InstallStage.Management;
        var id = await NativeIdentity.ReadId();
        if (!verifyOnly)
        {
            var plain = ReadRequest(requestPath, sid);
            DeploymentCode code;
            try { code = DeploymentCode.Parse(Encoding.UTF8.GetString(plain), id); }
            finally { CryptographicOperations.ZeroMemory(plain); }
            using var response = await CysaVex.Program.Client.PostAsJsonAsync("gerenciamento/cadastrar",
                new { token = code.Management, rustdesk_id = id, hostname = Environment.MachineName });
            InstallationDiagnostics.CheckResponse(response);
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var computerId = document.RootElement.GetProperty("computer_id").GetInt32();
            if (computerId != code.ComputerId) throw new InstallationFailure(InstallFailureKind.Response);
            // The agent's folder is kept to SYSTEM and Administrators.
            PrivateFolder(Path.GetDirectoryName(CysaVex.Program.StatePath)!, LocalSystem.Value);
            NativeIdentity.CheckPath(CysaVex.Program.StatePath);
            var state = JsonSerializer.SerializeToUtf8Bytes(new CysaVex.Program.AgentState(
                document.RootElement.GetProperty("device_token").GetString()!, computerId, id, NativeIdentity.NativePath));
            try { File.WriteAllBytes(CysaVex.Program.StatePath, ProtectedData.Protect(state, null, DataProtectionScope.LocalMachine)); }
            finally { CryptographicOperations.ZeroMemory(state); }
            InstallationDiagnostics.CurrentStage = InstallStage.Task;
            NativeIdentity.CheckPath(Agent);
            if (await Schedule("/Create", "/TN", TaskName, "/TR", $"\"{Agent}\" --once", "/SC", "MINUTE", "/MO", "15",
                    "/RU", "SYSTEM", "/RL", "HIGHEST", "/F") != 0 || await Schedule("/Run", "/TN", TaskName) != 0)
                throw new InstallationFailure(InstallFailureKind.Task);
        }
        InstallationDiagnostics.CurrentStage = InstallStage.Management;
        NativeIdentity.CheckPath(CysaVex.Program.StatePath);
        var saved = ProtectedData.Unprotect(File.ReadAllBytes(CysaVex.Program.StatePath), null, DataProtectionScope.LocalMachine);
        try
        {
            if (JsonSerializer.Deserialize<CysaVex.Program.AgentState>(saved)?.RustdeskId != id)
                throw new InstallationFailure(InstallFailureKind.Integrity);
        }
        finally { CryptographicOperations.ZeroMemory(saved); }
        InstallationDiagnostics.CurrentStage = InstallStage.Task;
        if (await Schedule("/Query", "/TN", TaskName) != 0) throw new InstallationFailure(InstallFailureKind.Task);
        return 0;
    }

    /// <summary>
    /// Creates the folder and replaces its permissions with full control for the SID, SYSTEM and
    /// Administrators alone, inherited by everything inside.
    /// </summary>
    internal static void PrivateFolder(string folder, string sid)
    {
        NativeIdentity.CheckPath(folder);
        var directory = Directory.CreateDirectory(folder);
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var account in new[] { new SecurityIdentifier(sid), LocalSystem, Administrators })
            security.AddAccessRule(new FileSystemAccessRule(account, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        directory.SetAccessControl(security);
    }

    /// <summary>
    /// Reads and deletes a request that the user with this SID wrote in a private folder, and
    /// returns its LocalMachine-DPAPI plaintext, which the caller wipes.
    /// </summary>
    internal static byte[] ReadRequest(string path, string sid)
    {
        NativeIdentity.CheckPath(path);
        var owner = new FileInfo(path).GetAccessControl().GetOwner(typeof(SecurityIdentifier));
        if (owner != new SecurityIdentifier(sid) && owner != Administrators)
            throw new InstallationFailure(InstallFailureKind.Integrity);
        var encrypted = File.ReadAllBytes(path);
        File.Delete(path);
        return ProtectedData.Unprotect(encrypted, null, DataProtectionScope.LocalMachine);
    }

    /// <summary>Runs schtasks.exe from the system folder and returns its exit code.</summary>
    private static async Task<int> Schedule(params string[] arguments)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe"))
        { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InstallationFailure(InstallFailureKind.Task);
        await process.WaitForExitAsync();
        return process.ExitCode;
    }
}

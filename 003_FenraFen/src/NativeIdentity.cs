/*
 * Reads the ID of the native remote-access tool at its fixed install path, through CysaVex's
 * NativeOptions (which checks the path and the hashes before every run), and guards every path
 * that this program reads or writes against links.
 */
using System.IO;
using System.Text.RegularExpressions;
using CysaVex;

namespace FenraFen;

internal static class NativeIdentity
{
    /// <summary>The only location that NativeOptions.Verify accepts.</summary>
    internal static readonly string NativePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"ALREVIK Informatica\Acesso Remoto\rustdesk.exe");

    /// <summary>
    /// The ID must be 6 to 16 digits, as CysaVex enforces at enrollment.
    /// </summary>
    internal static async Task<string> ReadId()
    {
        CheckPath(NativePath);
        string id;
        try { id = await new NativeOptions(NativePath).Run("--get-id"); }
        catch (InvalidOperationException) { throw new InstallationFailure(InstallFailureKind.Native); }
        if (!Regex.IsMatch(id, "\\A[0-9]{6,16}\\z")) throw new InstallationFailure(InstallFailureKind.Native);
        return id;
    }

    /// <summary>
    /// Throws Integrity when the path, or any folder above it, exists as a reparse point (a
    /// symbolic link or junction); a path that does not exist yet passes.
    /// </summary>
    internal static void CheckPath(string path)
    {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InstallationFailure(InstallFailureKind.Integrity);
    }
}

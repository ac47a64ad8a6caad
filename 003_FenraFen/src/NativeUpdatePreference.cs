/*
 * Turns off the native remote-access tool's own update check in the current user's options file,
 * a TOML file whose [options] table holds quoted 'Y'/'N' values. Only the one setting is written;
 * every other line stays as it was.
 */
using System.IO;

namespace FenraFen;

internal static class NativeUpdatePreference
{
    internal static readonly string CurrentUserPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RustDesk", "config", "RustDesk2.toml");

    private const string Key = "enable-check-update";

    internal static void Apply(string path)
    {
        NativeIdentity.CheckPath(path);
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : [];
        var table = lines.FindIndex(line => line.Trim() == "[options]");
        if (table < 0)
        {
            lines.Add("[options]");
            table = lines.Count - 1;
        }
        // The table ends at the next header or at the end of the file.
        var end = lines.FindIndex(table + 1, line => line.TrimStart().StartsWith('['));
        if (end < 0) end = lines.Count;
        var current = lines.FindIndex(table + 1, end - table - 1, line => line.Split('=')[0].Trim() == Key);
        if (current >= 0) lines[current] = $"{Key} = 'N'";
        else lines.Insert(end, $"{Key} = 'N'");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllLines(path, lines);
    }
}

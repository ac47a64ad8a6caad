/*
 * Fetches a pending permanent-password change from the server, checks it, applies it through the
 * tool's command line and reports the outcome back. Sync sets up the shared data folder and the
 * real tool wrapper, then hands off to SyncCore, which only talks to the tool through IDevice.
 * SyncCore holds an exclusive lock file for the whole run. If an encrypted journal exists, it
 * resumes from that journal instead of asking the server. It saves the journal before and after
 * applying, so a restart continues from the last saved step, and deletes it only after the server
 * confirms the matching status.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CysaVex;

internal static class RemotePassword
{
    /// <summary>
    /// Journal contents. Applied is null until an apply has been attempted, then holds the tool's
    /// result. DeviceHash is the SHA-256 hex of the token, which ties the journal to that token.
    /// </summary>
    private sealed record Pending(
        string OperationId,
        string RustdeskId,
        int ComputerId,
        string DeviceHash,
        string Password,
        bool? Applied);

    /// <summary>
    /// SyncCore compares ReadId with the expected id before the change and again after it.
    /// </summary>
    internal interface IDevice
    {
        Task<string> ReadId();
        Task<bool> SetPassword(string password);
    }

    internal static async Task Sync(HttpClient client, string token, int computerId, string id, string nativePath)
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ALREVIK-ConfigurationAgent");
        new NativeOptions(nativePath).Verify();
        await SyncCore(client, token, computerId, id, folder, new NativeDevice(nativePath));
    }

    /// <summary>
    /// SetPassword calls Verify again before each apply, not only once when Sync starts.
    /// </summary>
    private sealed class NativeDevice(string path) : IDevice
    {
        public Task<string> ReadId() => new NativeOptions(path).Run("--get-id");
        public Task<bool> SetPassword(string password)
        {
            new NativeOptions(path).Verify();
            return Apply(path, password);
        }
    }

    internal static async Task SyncCore(
        HttpClient client,
        string token,
        int computerId,
        string id,
        string folder,
        IDevice native)
    {
        var journal = Path.Combine(folder, "password-change.dpapi");
        // Throws when the folder or the journal is a reparse point, so the journal is never read
        // or written through a link.
        foreach (var path in new[] { folder, journal })
            if ((File.Exists(path) || Directory.Exists(path)) &&
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException();
        // FileShare.None makes this an exclusive lock that lasts until the method ends, so a
        // second concurrent run fails here with an IOException.
        using var journalLock = new FileStream(
            Path.Combine(folder, "password-change.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
        if (await native.ReadId() != id) throw new InvalidDataException();

        Pending? pending = null;
        if (File.Exists(journal))
        {
            var encrypted = File.ReadAllBytes(journal);
            // Files over 16 KiB are rejected before decryption. Unprotect with CurrentUser scope
            // only succeeds for the user account that saved the file.
            if (encrypted.Length > 16 * 1024) throw new InvalidDataException();
            var plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            // A JSON null deserializes to null and is rejected. The decrypted bytes are zeroed
            // whether or not parsing succeeds.
            try { pending = JsonSerializer.Deserialize<Pending>(plain)
                ?? throw new InvalidDataException(); }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }

        if (pending is null)
        {
            using var message = new HttpRequestMessage(HttpMethod.Get, "gerenciamento/senha-permanente");
            message.Headers.Authorization = new("Bearer", token);
            using var response = await client.SendAsync(
                message, HttpCompletionOption.ResponseHeadersRead);
            // A 404 means nothing is pending, so pending stays null and the method returns below.
            if (response.StatusCode != HttpStatusCode.NotFound)
            {
                response.EnsureSuccessStatusCode();
                using var stream = await response.Content.ReadAsStreamAsync();
                // The buffer is one byte over the 8192 limit, so an oversized body can be
                // detected. For example, a 9000-byte body stops the loop at 8193 bytes and throws.
                // The 20-second token bounds the whole read.
                byte[] body = new byte[8193];
                int count = 0;
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                try
                {
                    while (count < body.Length)
                    {
                        int read = await stream.ReadAsync(body.AsMemory(count), cts.Token);
                        if (read == 0) break;
                        count += read;
                    }
                    if (count > 8192) throw new InvalidDataException();
                    using var document = JsonDocument.Parse(body.AsMemory(0, count));
                    var change = document.RootElement.GetProperty("change");
                    // A null change means nothing to do, and no journal is written.
                    if (change.ValueKind == JsonValueKind.Null) return;
                    string operationId = change.GetProperty("operation_id").GetString() ?? "";
                    string password = change.GetProperty("password").GetString() ?? "";
                    // Length is counted in runes, so a surrogate pair counts once. An 11-rune
                    // password throws, and so does a password made only of whitespace.
                    if (!Guid.TryParse(operationId, out _) ||
                        change.GetProperty("rustdesk_id").GetString() != id ||
                        password.EnumerateRunes().Count() is < 12 or > 128 ||
                        password.Any(char.IsControl) || string.IsNullOrWhiteSpace(password))
                        throw new InvalidDataException();
                    pending = new(operationId, id, computerId, hash, password, null);
                }
                finally { CryptographicOperations.ZeroMemory(body); }
                // The change is saved before applying, so a crash during the apply resumes with
                // the same operation instead of fetching again.
                Save(journal, pending);
            }
        }
        if (pending is null) return;
        // A journal written for another tool id, computer or token is rejected. It is left in
        // place, not applied.
        if (pending.RustdeskId != id || pending.ComputerId != computerId ||
            pending.DeviceHash != hash) throw new InvalidDataException();
        // Once true or false has been saved, a restart skips the apply and goes straight to
        // confirming. A failed result is reported, not retried.
        if (pending.Applied is null)
        {
            pending = pending with { Applied = await native.SetPassword(pending.Password) };
            Save(journal, pending);
        }
        if (await native.ReadId() != id) throw new InvalidDataException();
        using var confirmation = new HttpRequestMessage(
            HttpMethod.Post, "gerenciamento/senha-permanente/confirmar");
        confirmation.Headers.Authorization = new("Bearer", token);
        confirmation.Content = JsonContent.Create(new
        {
            operation_id = pending.OperationId,
            rustdesk_id = id,
            applied = pending.Applied.Value,
        });
        using var confirmed = await client.SendAsync(confirmation);
        confirmed.EnsureSuccessStatusCode();
        using var confirmedDocument = JsonDocument.Parse(
            await confirmed.Content.ReadAsStringAsync());
        // If the server's status does not match applied, the method throws and keeps the journal,
        // so the next run confirms again.
        if (confirmedDocument.RootElement.GetProperty("status").GetString() !=
            (pending.Applied.Value ? "applied" : "failed")) throw new InvalidDataException();
        File.Delete(journal);
    }

    /// <summary>
    /// Writes to a uniquely named temp file, flushes it to disk, then replaces the journal with a
    /// move, so the journal file is either the previous version or the complete new one. The
    /// plaintext is zeroed, and the temp file is removed if the move did not happen.
    /// </summary>
    private static void Save(string journal, Pending pending)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(pending);
        var temporary = journal + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            using (FileStream stream = new(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(encrypted);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, journal, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Returns true only when the tool exits with code 0 and its trimmed output is exactly the
    /// marker. One 20-second timeout covers the write, the exit and both reads; on timeout the
    /// process tree is killed and the result is false.
    /// </summary>
    internal static async Task<bool> Apply(string path, string password)
    {
        ProcessStartInfo start = new(path)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            WorkingDirectory = Path.GetDirectoryName(path)!,
        };
        start.ArgumentList.Add("--password-stdin");
        using Process process = Process.Start(start) ?? throw new IOException();
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(20));
        // Both streams start draining before stdin is written, so the child cannot stall on a full
        // output pipe.
        var stdout = process.StandardOutput.ReadToEndAsync(timeout.Token);
        var stderr = process.StandardError.ReadToEndAsync(timeout.Token);
        try
        {
            await process.StandardInput.WriteAsync(password.AsMemory(), timeout.Token);
            // Closing stdin marks the end of the password for the child.
            process.StandardInput.Close();
            await process.WaitForExitAsync(timeout.Token);
            string output = await stdout; await stderr;
            return process.ExitCode == 0 &&
                output.Trim() == "ALREVIK_PASSWORD_APPLIED";
        }
        catch (OperationCanceledException)
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            return false;
        }
    }
}

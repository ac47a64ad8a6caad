/*
 * Enrolls a machine once and later runs unattended sync passes, choosing the mode from the
 * command-line arguments. Enrollment needs an administrator and reads the native tool's ID. It
 * shows a dialog for the invitation, posts it, and keeps the returned device token and computer ID
 * encrypted with machine-scope DPAPI. A sync pass must run as SYSTEM and reads that state back. It
 * fetches the desired options, applies them through ConfigurationEngine and posts a confirmation,
 * then syncs the remote password and hardware inventory. The outcome is reported through the
 * process exit code.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace CysaVex;

public static class Program {
    /// <summary>
    /// Persisted between runs. NativePath is stored as a full path, so later SYSTEM runs resolve
    /// the same executable whatever their working directory.
    /// </summary>
    internal sealed record AgentState(string DeviceToken, int ComputerId, string RustdeskId, string NativePath);

    internal static readonly string StatePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ALREVIK-ConfigurationAgent", "state.dpapi");
    /// <summary>
    /// Redirects are not followed, so a 3xx answer fails EnsureSuccessStatusCode. The 20-second
    /// timeout applies to each request made through this shared client.
    /// </summary>
    internal static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri("https://manager.example/"), Timeout = TimeSpan.FromSeconds(20) };

    [STAThread]
    public static int Main(string[] args) {
        try {
            if (args.Length == 2 && args[0] == "--enroll") return Enroll(args[1]);
            // Exit code 2 covers wrong arguments, and also a correct "--once" that is not running
            // as LocalSystem. Any exception escaping either mode becomes exit code 1.
            if (args.Length != 1 || args[0] != "--once" || !WindowsIdentity.GetCurrent().IsSystem) return 2;
            return Sync().GetAwaiter().GetResult();
        } catch (Exception) {
            Console.Error.WriteLine("Falha de gerenciamento. Nenhuma confirmacao de sucesso foi enviada.");
            return 1;
        }
    }

    private static int Enroll(string nativePath) {
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) return 2;
        // Enrollment happens only once: an existing state file throws, which Main turns into exit
        // code 1.
        if (File.Exists(StatePath)) throw new InvalidOperationException("Componente ja cadastrado");
        var options = new NativeOptions(Path.GetFullPath(nativePath));
        // The ID must be 6 to 16 digits. "123456" passes, while "12345" or "12 3456" returns 2
        // before any window is shown.
        options.Verify(); var id = options.Run(["--get-id"]).GetAwaiter().GetResult(); if (!System.Text.RegularExpressions.Regex.IsMatch(id, "^[0-9]{6,16}$")) return 2;
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = $"Cadastrar {Environment.MachineName} — ID {id}\nCole o convite de 10 minutos gerado no painel ALREVIK.", TextWrapping = TextWrapping.Wrap });
        var token = new PasswordBox { Margin = new Thickness(0, 15, 0, 15), MaxLength = 43 };
        panel.Children.Add(token);
        var button = new Button { Content = "Cadastrar este computador", Padding = new Thickness(10) };
        panel.Children.Add(button);
        var window = new Window { Title = "ALREVIK — Configuracoes do cliente", Content = panel, Width = 470, Height = 230, WindowStartupLocation = WindowStartupLocation.CenterScreen };
        var result = 1;
        button.Click += async (_, _) => {
            button.IsEnabled = false;
            try {
                using var response = await Client.PostAsJsonAsync("gerenciamento/cadastrar", new { token = token.Password, rustdesk_id = id, hostname = Environment.MachineName });
                // Cleared right after the post, before the status check, so a failed attempt still
                // empties the box.
                token.Clear();
                response.EnsureSuccessStatusCode();
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                var bytes = JsonSerializer.SerializeToUtf8Bytes(new AgentState(document.RootElement.GetProperty("device_token").GetString()!, document.RootElement.GetProperty("computer_id").GetInt32(), id, Path.GetFullPath(nativePath)));
                // The finally block zeroes the serialized token bytes whether or not the write
                // succeeds.
                try { Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!); File.WriteAllBytes(StatePath, ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine)); } finally { CryptographicOperations.ZeroMemory(bytes); }
                // Set only after the state is written. Closing the window any other way leaves the
                // result at 1.
                result = 0;
                window.Close();
            } catch (Exception) { MessageBox.Show(window, "Nao foi possivel cadastrar. Confira o convite, o ID e a disponibilidade da API."); button.IsEnabled = true; }
        };
        // Blocks until the window closes. The async click handler runs on this dialog's
        // dispatcher.
        window.ShowDialog();
        return result;
    }

    private static async Task<int> Sync() {
        var protectedBytes = File.ReadAllBytes(StatePath);
        var plaintext = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.LocalMachine);
        AgentState state;
        // The decrypted JSON is wiped even when deserialization throws. Null JSON counts as
        // invalid data.
        try { state = JsonSerializer.Deserialize<AgentState>(plaintext) ?? throw new InvalidDataException(); }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
        using var request = new HttpRequestMessage(HttpMethod.Get, "gerenciamento/sincronizar");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", state.DeviceToken);
        using var response = await Client.SendAsync(request);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var root = document.RootElement;
        // The server must echo the enrolled ID. A mismatch returns 2 without applying options or
        // sending a confirmation.
        if (root.GetProperty("rustdesk_id").GetString() != state.RustdeskId) return 2;
        var expected = JsonSerializer.Deserialize<Dictionary<string, string>>(root.GetProperty("options")) ?? new();
        var applied = await ConfigurationEngine.Apply(new NativeOptions(state.NativePath), state.RustdeskId, expected);
        using var confirmation = new HttpRequestMessage(HttpMethod.Post, "gerenciamento/confirmar");
        confirmation.Headers.Authorization = new AuthenticationHeaderValue("Bearer", state.DeviceToken);
        // Echoes the revision from the sync response, tying this report to the options that were
        // applied.
        confirmation.Content = JsonContent.Create(new { rustdesk_id = state.RustdeskId, revision = root.GetProperty("revision").GetInt32(), status = applied.Status, error = applied.Error, options = applied.Options });
        using var acknowledged = await Client.SendAsync(confirmation);
        acknowledged.EnsureSuccessStatusCode();
        // Any failure here propagates to Main as exit code 1, and inventory is then skipped.
        await RemotePassword.Sync(Client, state.DeviceToken, state.ComputerId, state.RustdeskId, state.NativePath);
        try {
            await HardwareInventory.Sync(Client, state.DeviceToken, state.NativePath, state.RustdeskId);
        } catch (HardwareInventory.CollectionFailure failure) {
            Console.Error.WriteLine(failure.Message);
            return failure.TaskResult;
        } catch (JsonException) {
            Console.Error.WriteLine("Formato de inventario invalido.");
            return 42;
        } catch (HttpRequestException error) {
            Console.Error.WriteLine("Falha no envio de inventario.");
            // An HTTP status is offset by 1000, so 503 gives 1503. A failure with no status, such
            // as a connection error, gives 45.
            return error.StatusCode is { } code ? 1000 + (int)code : 45;
        } catch (Exception) {
            Console.Error.WriteLine("Falha ao preparar ou finalizar o inventario local.");
            return 46;
        }
        // Reached only after inventory succeeds. A "failed" apply status still yields 1, even
        // though its confirmation was already accepted.
        return applied.Status == "failed" ? 1 : 0;
    }
}

/*
 * Starts the client side of the chat: one instance per Windows user, held by a named mutex, over
 * the chat link that FenraFen saved for this user. With --background the window starts minimized
 * and a newly announced message brings it up. LastMessageId is saved back into the link file, so
 * a message is announced only once across runs.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using BriraDor;

namespace ZalmeTia;

internal static class Program
{
    /// <summary>
    /// Written by FenraFen as CurrentUser-DPAPI-protected JSON with the ClientState names.
    /// </summary>
    private static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALREVIK", "Chat-LAB", "state.dpapi");

    /// <summary>
    /// Request bodies go out with snake_case names, the naming of the server's replies.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    [STAThread]
    private static int Main(string[] args)
    {
        var background = args is ["--background"];
        if (args.Length != 0 && !background) return 2;
        // FenraFen takes an existing mutex of this name as a running chat, so a second copy exits.
        using var instance = new Mutex(true, $@"Local\AlrevikChatLab-{WindowsIdentity.GetCurrent().User!.Value}", out var createdNew);
        if (!createdNew) return 0;
        var state = Load();
        if (state is null)
        {
            MessageBox.Show("O chat ainda não foi ativado para este usuário. Conclua a instalação ALREVIK.", "Chat ALREVIK");
            return 1;
        }
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        { BaseAddress = new Uri("https://manager.example/"), Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.Authorization = new("Bearer", state.Token);
        var app = new Application();
        ChatConversationWindow window = null!;
        window = new ChatConversationWindow(state.Computer, state.Client, "chat/cliente",
            (method, path, body) => Send(http, method, path, body), clientSide: true,
            incoming: (id, text) =>
            {
                if (id <= state.LastMessageId) return;
                state.LastMessageId = id;
                // An empty text is a ticket update written by this user: nothing to bring up.
                if (text.Length > 0)
                {
                    if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                    window.Activate();
                }
                Save(state);
            });
        if (background) window.WindowState = WindowState.Minimized;
        return app.Run(window);
    }

    /// <summary>
    /// The send delegate of the conversation window: a JSON body when one is given, an exception
    /// on any non-success status, and the parsed reply, which the caller disposes.
    /// </summary>
    internal static async Task<JsonDocument> Send(HttpClient http, HttpMethod method, string path, object? body)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        using var response = await http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Returns null when no link was saved; the decrypted JSON is wiped after parsing.
    /// </summary>
    private static ClientState? Load()
    {
        if (!File.Exists(StatePath)) return null;
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(StatePath), null, DataProtectionScope.CurrentUser);
        try { return JsonSerializer.Deserialize<ClientState>(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    private static void Save(ClientState state)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(state);
        try { File.WriteAllBytes(StatePath, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser)); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
}

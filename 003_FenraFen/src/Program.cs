/*
 * Runs a one-window setup flow and also acts as its own elevated helper. With the argument shapes
 * "--password-machine a b", "--machine path sid" or "--verify-machine", it runs that provisioning
 * step headless and returns an exit code. With no arguments in a non-SYSTEM session it builds the
 * WPF window. The finish click walks fixed stages in order: code inspection or parsing, elevated
 * provisioning by relaunching this executable, optional password, chat linking, the startup
 * choice, and the chat name. Static fields carry the ID, the current stage for error reports, and
 * button.Tag, which decides what the next click does.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace FenraFen;

internal static class Program
{
    /// <summary>
    /// Per-user folder under local application data that holds the chat link; SaveChat restricts it
    /// to the current user's SID before writing.
    /// </summary>
    private static readonly string ChatFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALREVIK", "Chat-LAB");
    /// <summary>
    /// The chat link is encrypted with CurrentUser DPAPI scope, so only this Windows account can
    /// read it back. SaveChat opens it with CreateNew, so an existing file is never overwritten.
    /// </summary>
    private static readonly string ChatStatePath = Path.Combine(ChatFolder, "state.dpapi");
    /// <summary>
    /// Resolved beside this executable. The quoted path plus " --background" is written to the Run
    /// key and later compared character for character, so both places must build the same string.
    /// </summary>
    private static readonly string ChatExe = Path.Combine(AppContext.BaseDirectory, "Chat", "ZalmeTia.exe");

    private static StackPanel passwordPanel = null!;
    private static PasswordBox passwordField = null!;
    private static PasswordBox passwordConfirmation = null!;
    /// <summary>
    /// Stage passed to InstallationDiagnostics.Describe by FailStage. Each step sets it before work
    /// that can throw, so a failure is reported under the step that was running.
    /// </summary>
    private static InstallStage stage;
    private static TextBlock status = null!;
    /// <summary>
    /// Text the copy button places on the clipboard; replaced on every FailStage call.
    /// </summary>
    private static string diagnosticText = string.Empty;
    private static Button copyDiagnostic = null!;
    private static string id = string.Empty;
    private static TextBlock identity = null!;
    private static TextBox idField = null!;
    private static TextBox displayNameField = null!;
    /// <summary>
    /// True only when a chat link already exists and no ticket or password is pending; the Run key
    /// is then left exactly as the user had it.
    /// </summary>
    private static bool preserveStartup;
    private static CheckBox passwordOption = null!;
    private static Button button = null!;
    private static PasswordBox codeField = null!;
    private static CheckBox startup = null!;
    /// <summary>
    /// Decides whether the QR button is re-enabled after a click. It is cleared once a ticket or
    /// password is pending or activation has begun.
    /// </summary>
    private static bool pairingAvailable;
    private static Button pairingButton = null!;
    private static Window window = null!;
    /// <summary>
    /// Set only by a successful QR approval; its RequestSecret is sent only while the code box
    /// still holds the approved Code.
    /// </summary>
    private static InstallationPairing.Approved? approvedPairing;
    /// <summary>
    /// Set after the password step succeeds, so a retry after a later failure does not apply the
    /// password a second time.
    /// </summary>
    private static bool passwordFinished;

    [STAThread]
    private static int Main(string[] args)
    {
        // Elevated child for the password step. Main is synchronous on an STA thread, so the async
        // work runs on the pool and is awaited by blocking. Any exception becomes an exit code
        // through ChildExitCode, which the parent process reads.
        if (args.Length == 3 && args[0] == "--password-machine")
        {
            try { return Task.Run(() => PasswordProvisioning.ApplyMachine(args[1], args[2])).GetAwaiter().GetResult(); }
            catch (Exception error) { return InstallationDiagnostics.ChildExitCode(error); }
        }
        // Elevated child launched by RunMachine with a code: args[1] is the encrypted request file
        // and args[2] the caller's SID.
        if (args.Length == 3 && args[0] == "--machine")
        {
            try { return Task.Run(() => MachineProvisioning.Complete(args[1], args[2], verifyOnly: false)).GetAwaiter().GetResult(); }
            catch (Exception error) { return InstallationDiagnostics.ChildExitCode(error); }
        }
        // Verify-only child launched by RunMachine(null); no request file is involved.
        if (args.Length == 1 && args[0] == "--verify-machine")
        {
            try { return Task.Run(() => MachineProvisioning.Complete(string.Empty, string.Empty, verifyOnly: true)).GetAwaiter().GetResult(); }
            catch (Exception error) { return InstallationDiagnostics.ChildExitCode(error); }
        }
        // Any other argument shape, or running as LocalSystem, exits with 2 without showing a
        // window.
        if (args.Length != 0 || WindowsIdentity.GetCurrent().IsSystem) return 2;

        var app = new Application();
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "Concluir instalação ALREVIK", FontSize = 24, FontWeight = FontWeights.SemiBold });
        identity = new TextBlock { Text = "Conferindo o acesso remoto…", Margin = new Thickness(0, 12, 0, 10), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(identity);
        idField = new TextBox { IsReadOnly = true, FontSize = 20, Padding = new Thickness(7), Margin = new Thickness(0, 0, 0, 14) };
        panel.Children.Add(idField);
        panel.Children.Add(new TextBlock { Text = "Nome de exibição no ALREVIK e no chat", FontWeight = FontWeights.SemiBold });
        displayNameField = new TextBox { MaxLength = 80, Padding = new Thickness(8), Margin = new Thickness(0, 5, 0, 6), ToolTip = "Exemplo: Recepção - Maria" };
        panel.Children.Add(displayNameField);
        panel.Children.Add(new TextBlock { Text = "Escolha um nome fácil de reconhecer. Ele aparecerá na lista de computadores e no chat.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 0, 0, 12) });
        pairingButton = new Button { Content = "Solicitar aprovação por QR", IsEnabled = false, Padding = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 10) };
        panel.Children.Add(pairingButton);
        panel.Children.Add(new TextBlock { Text = "Se o técnico já enviou um código de instalação, cole abaixo.", TextWrapping = TextWrapping.Wrap });
        codeField = new PasswordBox { MaxLength = 2048, Padding = new Thickness(8), Margin = new Thickness(0, 12, 0, 10) };
        panel.Children.Add(codeField);
        passwordOption = new CheckBox { Content = "Definir senha permanente e guardar no cofre ALREVIK", Margin = new Thickness(0, 5, 0, 8) };
        panel.Children.Add(passwordOption);
        passwordPanel = new StackPanel { Visibility = Visibility.Collapsed };
        passwordPanel.Children.Add(new TextBlock { Text = "Senha permanente (12 a 128 caracteres)" });
        passwordField = new PasswordBox { MaxLength = 256, Padding = new Thickness(6), Margin = new Thickness(0, 4, 0, 6) };
        passwordPanel.Children.Add(passwordField);
        passwordPanel.Children.Add(new TextBlock { Text = "Confirmar senha permanente" });
        passwordConfirmation = new PasswordBox { MaxLength = 256, Padding = new Thickness(6), Margin = new Thickness(0, 4, 0, 8) };
        passwordPanel.Children.Add(passwordConfirmation);
        panel.Children.Add(passwordPanel);
        passwordOption.Checked += (_, _) => passwordPanel.Visibility = Visibility.Visible;
        // Unchecking also clears both boxes, so no typed password stays in the hidden panel.
        passwordOption.Unchecked += (_, _) => { passwordPanel.Visibility = Visibility.Collapsed; passwordField.Clear(); passwordConfirmation.Clear(); };
        startup = new CheckBox { Content = "Receber mensagens ao entrar neste usuário do Windows", IsChecked = true, Margin = new Thickness(0, 5, 0, 15) };
        panel.Children.Add(startup);
        status = new TextBlock { TextWrapping = TextWrapping.Wrap, MinHeight = 65 };
        panel.Children.Add(status);
        // Shared state starts from known values before any handler can read it.
        stage = InstallStage.Verify;
        diagnosticText = string.Empty;
        copyDiagnostic = new Button { Content = "Copiar diagnóstico para o técnico", Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 10), Padding = new Thickness(6) };
        // Clipboard access can throw; on failure the button text points the user to the
        // diagnostics folder instead.
        copyDiagnostic.Click += (_, _) =>
        {
            try { Clipboard.SetText(diagnosticText); copyDiagnostic.Content = "Diagnóstico copiado"; }
            catch { copyDiagnostic.Content = "Abra o resultado em ALREVIK / Diagnosticos no perfil do Windows"; }
        };
        panel.Children.Add(copyDiagnostic);
        // Stays disabled until Loaded has read the ID, so a failed load leaves no way to start
        // registration.
        button = new Button { Content = "Concluir cadastro", Padding = new Thickness(10), IsEnabled = false };
        panel.Children.Add(button);
        panel.Children.Add(new TextBlock { Text = "O computador não será reiniciado automaticamente.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 15, 0, 0) });
        window = new Window { Title = "ALREVIK — Finalizar instalação", Width = 610, Height = 730, Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, WindowStartupLocation = WindowStartupLocation.CenterScreen };
        id = string.Empty;
        preserveStartup = false;
        passwordFinished = false;
        pairingAvailable = false;
        approvedPairing = null;

        // Reads the ID first. If any step here throws, FailStage reports it under the Verify
        // stage, and both action buttons stay disabled.
        window.Loaded += async (_, _) =>
        {
            try
            {
                id = await NativeIdentity.ReadId();
                NativeUpdatePreference.Apply(NativeUpdatePreference.CurrentUserPath);
                identity.Text = "ID ALREVIK deste computador:";
                idField.Text = id;
                var existing = ReadChat();
                var pendingTicket = InstallationTicketService.SavedTicket(id);
                displayNameField.Text = InstallationTicketService.SavedDisplayName(id) ?? string.Empty;
                var pendingPassword = PasswordProvisioning.Read(id);
                // Example: an existing chat with no saved ticket and no pending password gives
                // true. An existing chat plus a saved ticket gives false, so the startup choice is
                // rewritten after the resumed registration.
                preserveStartup = existing is not null && pendingTicket is null && pendingPassword is null;
                // A password prepared in an earlier run forces the option on and locks the fields.
                // The finish click then reuses the prepared value and skips validating the empty
                // boxes.
                if (pendingPassword is not null)
                {
                    passwordOption.IsChecked = true;
                    passwordOption.IsEnabled = false;
                    passwordPanel.IsEnabled = false;
                    status.Text = "A configuração protegida de senha será retomada ao concluir.";
                }
                if (existing is not null)
                {
                    // A saved link for a different ID stops the load instead of being reused.
                    if (existing.RustdeskId != id)
                        throw new IOException("O vínculo de chat salvo pertence a outro ID. Peça a revisão pelo suporte.");
                    status.Text = "Vínculo de chat existente encontrado. Conferindo gerenciamento…";
                    // The && short-circuit means the elevation prompt appears only in the fully
                    // settled case. A declined prompt or a non-zero exit gives false and falls
                    // through to the repair path below.
                    if (preserveStartup && await RunMachine(null))
                    {
                        displayNameField.Text = existing.Computer;
                        displayNameField.IsReadOnly = true;
                        status.Text = "Instalação existente conferida. Cadastro e preferência de início preservados.";
                        button.Content = "Abrir chat";
                        codeField.IsEnabled = false;
                        startup.IsEnabled = false;
                        passwordOption.IsEnabled = false;
                        button.IsEnabled = true;
                        // The "existing" tag makes the next click open the chat and close,
                        // skipping registration entirely.
                        button.Tag = "existing";
                        return;
                    }
                    // A preserved startup choice cannot be changed during the repair either.
                    startup.IsEnabled = !preserveStartup;
                    status.Text = "O chat existente será preservado. Use um código para concluir ou reparar o gerenciamento.";
                }
                // Resumes a saved ticket; an empty string when none exists.
                codeField.Password = pendingTicket ?? "";
                // QR approval is offered only when nothing is pending, so a resumed ticket or
                // password flow is not replaced by a fresh approval.
                pairingAvailable = pendingTicket is null && pendingPassword is null;
                pairingButton.IsEnabled = pairingAvailable;
                button.IsEnabled = true;
            }
            catch (Exception error)
            {
                FailStage(error);
            }
        };
        // The name is validated before the request, so the approval carries the same name that the
        // finish click validates. A null result leaves every field unchanged. On approval, the
        // name and code are locked so the code still matches approvedPairing at finish time.
        pairingButton.Click += (_, _) =>
        {
            try
            {
                var name = InstallationTicketService.ValidateDisplayName(displayNameField.Text);
                var approved = InstallationPairing.Request(window, id, name);
                if (approved is null) return;
                approvedPairing = approved;
                displayNameField.IsReadOnly = true;
                codeField.Password = approvedPairing.Code;
                codeField.IsEnabled = false;
                status.Foreground = Brushes.Black;
                status.Text = "Solicitação aprovada. Confira o cliente ao concluir o cadastro.";
            }
            catch (Exception error)
            {
                // Pairing failures are classified as Preview rather than under whatever stage was
                // last set.
                stage = InstallStage.Preview;
                FailStage(error);
            }
        };
        button.Click += async (_, _) =>
        {
            // After a completed run, the tag turns this button into a close or open-and-close
            // action.
            if (button.Tag as string == "done") { window.Close(); return; }
            if (button.Tag as string is "done-open" or "existing") { try { OpenChat(); window.Close(); } catch { FailStage(new InstallationFailure(InstallFailureKind.ChatStart)); } return; }

            // Both buttons stay disabled for the whole attempt; the finally block re-enables them,
            // including on the early returns after a declined confirmation.
            button.IsEnabled = false;
            pairingButton.IsEnabled = false;
            try
            {
                stage = InstallStage.Input;
                copyDiagnostic.Visibility = Visibility.Collapsed;
                status.Foreground = Brushes.Black;
                // Trimming keeps pasted whitespace from breaking the prefix test and the
                // comparison with the approved code.
                var input = codeField.Password.Trim();
                // The secret is sent only when the trimmed input equals the approved Code; a
                // manually typed code sends null.
                var pairingSecret = approvedPairing?.Code == input ? approvedPairing.RequestSecret : null;
                var displayName = InstallationTicketService.ValidateDisplayName(displayNameField.Text);
                var pendingPassword = PasswordProvisioning.Read(id);
                // Example: option unchecked but a prepared password pending gives true. After the
                // password succeeded on an earlier click, passwordFinished makes it false even if
                // the option is still checked.
                var wantsPassword = !passwordFinished && ((passwordOption.IsChecked ?? false) || pendingPassword is not null);
                if (wantsPassword)
                {
                    // These checks run before any network call or elevation, so an invalid
                    // combination fails with nothing changed.
                    if (!InstallationTicketService.Valid(input))
                        throw new IOException("Para guardar a senha no cofre, use o código gerado pelo técnico na tela principal do ALREVIK.");
                    // New passwords are validated only when nothing was prepared earlier; a
                    // pending one is taken as already valid.
                    if (pendingPassword is null)
                        InstallationDiagnostics.ValidatePassword(passwordField.Password, passwordConfirmation.Password);
                }
                DeploymentCode code;
                // Codes with the versioned ticket prefix go through online inspection and then
                // activation. Anything else is parsed offline against this ID.
                if (input.StartsWith("ALREVIK2.", StringComparison.Ordinal))
                {
                    stage = InstallStage.Preview;
                    status.Text = "Conferindo o cliente do código…";
                    var preview = await InstallationTicketService.Inspect(input, id, displayName, pairingSecret);
                    // Declining returns before activation. The finally block re-enables the
                    // buttons, and pairingAvailable is unchanged, so QR stays offered.
                    if (MessageBox.Show(window, $"Cadastrar {displayName}, ID {id}, no cliente {preview.Client}?", "Conferir cliente", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return;
                    stage = InstallStage.Register;
                    // From activation on, QR approval is no longer offered, even if a later stage
                    // fails.
                    pairingAvailable = false;
                    status.Text = "Cadastrando este computador…";
                    code = await InstallationTicketService.Activate(input, id, preview, displayName, pairingSecret);
                }
                else
                {
                    code = DeploymentCode.Parse(input, id);
                    // An older code carries its own computer name, which must equal the chosen
                    // display name exactly (ordinal comparison).
                    if (code.Computer != displayName)
                        throw new IOException("Este código antigo já possui outro nome de exibição. Gere um novo Código de instalação na tela principal do ALREVIK para cadastrar com o nome escolhido.");
                    if (MessageBox.Show(window, $"Vincular o ID {id} a {code.Client} / {code.Computer}?", "Conferir cliente", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return;
                }
                // The password is prepared only when Read found nothing. On later clicks a
                // non-null Read skips validation and reuses what was stored.
                if (wantsPassword && pendingPassword is null) PasswordProvisioning.Prepare(id, passwordField.Password);

                // RunMachine with a code throws on a non-zero child exit or refused elevation, so
                // its own failure kinds reach FailStage.
                stage = InstallStage.Management;
                status.Text = "Preparando gerenciamento. Aceite a autorização do Windows…";
                if (!await RunMachine(code)) throw new InstallationFailure(InstallFailureKind.Unexpected);

                if (wantsPassword)
                {
                    stage = InstallStage.Password;
                    status.Text = "Aplicando a senha permanente. Aceite a autorização do Windows…";
                    // The computer ID comes from the code or activation result. Disabling the
                    // option afterwards keeps retries from reaching this step again.
                    await PasswordProvisioning.Complete(id, code.ComputerId);
                    passwordFinished = true;
                    passwordOption.IsChecked = false;
                    passwordOption.IsEnabled = false;
                }

                stage = InstallStage.Chat;
                status.Text = "Gerenciamento preparado. Ativando o chat…";
                // A chat link is created only when none is saved. An existing link is reused if it
                // belongs to this ID and rejected otherwise.
                var chat = ReadChat();
                if (chat is null)
                {
                    // Redirects are refused and the call times out after 20 seconds.
                    using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
                    using var response = await http.PostAsJsonAsync("https://manager.example/chat/cliente/vincular", new { invitation = code.Chat });
                    InstallationDiagnostics.CheckResponse(response);
                    using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                    var root = document.RootElement;
                    // The returned computer ID and remote ID must match the code and this machine
                    // before anything is saved, so a mismatched link is never stored.
                    if (root.GetProperty("computer_id").GetInt32() != code.ComputerId || root.GetProperty("rustdesk_id").GetString() != id)
                        throw new IOException("Vínculo de chat retornado divergente. Contate o suporte.");
                    SaveChat(new ChatState(root.GetProperty("client_token").GetString()!, root.GetProperty("computer").GetString()!, root.GetProperty("client").GetString()!, id));
                }
                else if (chat.RustdeskId != id)
                {
                    throw new IOException("Vínculo de chat existente divergente. Nenhuma substituição foi realizada.");
                }

                // Persist the choice before the first chat inspection so a UI/profile failure cannot lose consent.
                stage = InstallStage.Startup;
                // When preserving, the user's earlier choice is untouched. Otherwise a checked box
                // writes the quoted command, and an unchecked one removes it; the false argument
                // means a missing value does not throw.
                if (!preserveStartup)
                {
                    using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
                    if (startup.IsChecked == true) run.SetValue("ALREVIKChatLab", $"\"{ChatExe}\" --background");
                    else run.DeleteValue("ALREVIKChatLab", false);
                }

                stage = InstallStage.Profile;
                // Runs after the Run key is written, so a failure here leaves the startup choice
                // already stored and a retry finds the saved chat link.
                await ConfigureInitialChatName(code.Computer, id);
                // The ticket is marked complete only after the chat name is confirmed by the
                // server.
                InstallationTicketService.Complete();
                displayNameField.Text = code.Computer;
                displayNameField.IsReadOnly = true;
                codeField.Clear();
                status.Text = "Cadastro concluído. Gerenciamento e chat preparados. Confira o contato no painel; não é preciso reiniciar agora.";
                if (passwordFinished) status.Text += " Senha permanente aplicada e confirmada no cofre ALREVIK.";
                // A failed background start is reported through FailStage, but registration stays
                // complete and the button still switches to its finished mode.
                var started = false;
                try
                {
                    started = StartBackgroundChatIfEnabled();
                }
                catch
                {
                    FailStage(new InstallationFailure(InstallFailureKind.ChatStart));
                }
                // "done" only closes on the next click. "done-open" first opens the chat, used
                // when the background copy was not started.
                button.Content = started ? "Concluir" : "Abrir chat e concluir";
                button.Tag = started ? "done" : "done-open";
                codeField.IsEnabled = false;
                if (started) status.Foreground = Brushes.DarkGreen;
            }
            catch (Exception error)
            {
                FailStage(error);
            }
            finally
            {
                // Runs after every attempt, so typed passwords never stay in the boxes; a retry
                // needs them typed again unless one is already prepared.
                passwordField.Clear();
                passwordConfirmation.Clear();
                button.IsEnabled = true;
                // QR is re-enabled only while still allowed and before a finished tag is set.
                pairingButton.IsEnabled = pairingAvailable && button.Tag is null;
            }
        };
        app.Run(window);
        return 0;
    }

    /// <summary>
    /// Turns any exception into a message using the current stage, shows it in red, and keeps a
    /// recorded copy for the technician. The button tag is left unchanged, so a retry repeats the
    /// click flow.
    /// </summary>
    private static void FailStage(Exception error)
    {
        var diagnostic = InstallationDiagnostics.Describe(error, stage);
        status.Text = diagnostic.UserMessage;
        status.Foreground = Brushes.DarkRed;
        diagnosticText = InstallationDiagnostics.Record(diagnostic);
        copyDiagnostic.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Relaunches this executable elevated through the shell "runas" verb, which requires
    /// UseShellExecute. In provisioning mode it hands over the code through a file, because
    /// arguments only carry the path and SID. Verify mode reports failure as false, while
    /// provisioning mode throws.
    /// </summary>
    private static async Task<bool> RunMachine(DeploymentCode? code)
    {
        string? request = null;
        try
        {
            var sid = WindowsIdentity.GetCurrent().User!.Value;
            var info = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" };
            if (code is null)
            {
                info.Arguments = "--verify-machine";
            }
            else
            {
                var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALREVIK", "Implantacao");
                MachineProvisioning.PrivateFolder(root, sid);
                // A new GUID in "N" format (32 hex digits) gives each attempt its own request
                // file.
                request = Path.Combine(root, $"{Guid.NewGuid():N}.request");
                var bytes = Encoding.UTF8.GetBytes(code.Encode());
                try
                {
                    // LocalMachine scope lets the elevated child on this computer decrypt the
                    // request; the plaintext never touches disk.
                    File.WriteAllBytes(request, System.Security.Cryptography.ProtectedData.Protect(bytes, null, System.Security.Cryptography.DataProtectionScope.LocalMachine));
                }
                finally
                {
                    // Plaintext bytes are wiped even when the write fails.
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
                }
                info.Arguments = $"--machine \"{request}\" {sid}";
            }
            using var process = Process.Start(info) ?? throw new IOException();
            await process.WaitForExitAsync();
            // Only provisioning mode turns a non-zero exit into a ChildFailure carrying that code;
            // verify mode just returns false.
            if (code is not null && process.ExitCode != 0)
                throw InstallationDiagnostics.ChildFailure(process.ExitCode, InstallFailureKind.Unexpected);
            return process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception win32)
        {
            if (code is null) return false;
            // Starting an elevated process throws Win32Exception when elevation does not happen.
            // Error 1223 (the user declined) is mapped to Uac and any other code to
            // WindowsPermission. In verify mode it just returns false.
            throw new InstallationFailure(win32.NativeErrorCode == 1223 ? InstallFailureKind.Uac : InstallFailureKind.WindowsPermission);
        }
        finally
        {
            // The request file is removed on every outcome, including a child that already deleted
            // it.
            if (request is not null && File.Exists(request)) File.Delete(request);
        }
    }

    /// <summary>
    /// Reads the chat profile for the current Windows user name, sends back its existing picture
    /// with the new name, and then checks the reply. The reply must show the new name and an
    /// unchanged sender_key; otherwise it throws.
    /// </summary>
    private static async Task ConfigureInitialChatName(string name, string id)
    {
        name = InstallationTicketService.ValidateDisplayName(name);
        var chat = ReadChat() ?? throw new IOException("Vínculo de chat ausente. Tente concluir novamente.");
        if (chat.RustdeskId != id) throw new IOException("Vínculo de chat de outro computador.");
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        { BaseAddress = new Uri("https://manager.example"), Timeout = TimeSpan.FromSeconds(25), MaxResponseContentBufferSize = 1048576 };
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", chat.Token);
        // The Windows user name is escaped because it can contain spaces or other reserved
        // characters.
        var route = "/chat/cliente/perfil?username=" + Uri.EscapeDataString(Environment.UserName);
        using var before = await http.GetAsync(route);
        InstallationDiagnostics.CheckResponse(before);
        using var profile = JsonDocument.Parse(await before.Content.ReadAsStringAsync());
        var picture = profile.RootElement.GetProperty("picture").GetString();
        var author = profile.RootElement.GetProperty("sender_key").GetString();
        using var response = await http.PutAsJsonAsync(route, new { picture, name });
        InstallationDiagnostics.CheckResponse(response);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        if (document.RootElement.GetProperty("name").GetString() != name || document.RootElement.GetProperty("sender_key").GetString() != author) throw new IOException("Não foi possível confirmar o nome do chat. Tente concluir novamente.");
    }

    /// <summary>
    /// Stored chat link; LastMessageId defaults to 0 when this code creates it.
    /// </summary>
    private sealed record ChatState(string Token, string Computer, string Client, string RustdeskId, long LastMessageId = 0);
    /// <summary>
    /// Returns null only when the file is absent. Decryption errors propagate, a JSON null becomes
    /// an IOException, and the decrypted bytes are wiped afterwards.
    /// </summary>
    private static ChatState? ReadChat()
    {
        NativeIdentity.CheckPath(ChatStatePath);
        if (!File.Exists(ChatStatePath)) return null;
        var bytes = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(ChatStatePath), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        try { return JsonSerializer.Deserialize<ChatState>(bytes) ?? throw new IOException("Cadastro de chat inválido."); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    }
    /// <summary>
    /// Restricts the folder to this user's SID, then writes the encrypted JSON with CreateNew.
    /// Flush(true) forces the data to disk before returning, and the plaintext is wiped in every
    /// case.
    /// </summary>
    private static void SaveChat(ChatState state)
    {
        MachineProvisioning.PrivateFolder(ChatFolder, WindowsIdentity.GetCurrent().User!.Value);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state);
        try
        {
            using var stream = new FileStream(ChatStatePath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            stream.Write(System.Security.Cryptography.ProtectedData.Protect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            stream.Flush(true);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        }
    }
    /// <summary>
    /// Starts the chat only when the Run value equals the exact command this code writes. An
    /// existing per-SID named mutex is taken as a running instance, so it returns true without
    /// launching another.
    /// </summary>
    private static bool StartBackgroundChatIfEnabled()
    {
        using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        if (run?.GetValue("ALREVIKChatLab") as string != $"\"{ChatExe}\" --background") return false;
        var sid = WindowsIdentity.GetCurrent().User!.Value;
        // OpenExisting throws WaitHandleCannotBeOpenedException when no instance holds the mutex;
        // other exceptions reach the caller's catch.
        try { using var _ = System.Threading.Mutex.OpenExisting($@"Local\AlrevikChatLab-{sid}"); return true; } catch (WaitHandleCannotBeOpenedException) { }
        NativeIdentity.CheckPath(ChatExe);
        using var process = Process.Start(new ProcessStartInfo(ChatExe, "--background") { UseShellExecute = true });
        return process is not null;
    }
    /// <summary>
    /// Opens the chat in foreground mode (no --background), after the same path check used before
    /// every launch.
    /// </summary>
    private static void OpenChat() { NativeIdentity.CheckPath(ChatExe); Process.Start(new ProcessStartInfo(ChatExe) { UseShellExecute = true }); }
}

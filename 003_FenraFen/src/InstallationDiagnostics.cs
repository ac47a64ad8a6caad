/*
 * Checks server replies, install codes and passwords, sorts any failure into a numbered kind, and
 * turns that kind into a Portuguese support report. CheckResponse, ValidatePreview and
 * ValidatePassword throw an InstallationFailure that already carries its kind. Classify maps every
 * other exception by its type, and falls back on the stage only when the type gives no answer.
 * ChildExitCode and ChildFailure carry a kind across a child process as its exit code, and
 * ChildExitCode reads the shared CurrentStage to do so. Describe builds the report from a kind and
 * a stage, and Record writes it as JSON to one local file that each call overwrites.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;

namespace FenraFen;

/// <summary>
/// Steps of the enrollment; Describe turns each one into a label, and Classify uses some of them as
/// a fallback kind.
/// </summary>
internal enum InstallStage
{
    Verify,
    Input,
    Preview,
    Register,
    Management,
    Task,
    Password,
    Vault,
    Chat,
    Startup,
    Profile
}

/// <summary>
/// Values run from 40 to 61 with no gaps, so each one can serve as a child process exit code
/// without clashing with 0 or with the raw codes 2 and 3 that ChildFailure translates.
/// </summary>
internal enum InstallFailureKind
{
    Clock = 40,
    Code = 41,
    Authorization = 42,
    Conflict = 43,
    Server = 44,
    Dns = 45,
    Network = 46,
    Tls = 47,
    Timeout = 48,
    PasswordFormat = 49,
    PasswordConfirmation = 50,
    Uac = 51,
    WindowsPermission = 52,
    Response = 53,
    Task = 54,
    Integrity = 55,
    Native = 56,
    PasswordApply = 57,
    VaultPending = 58,
    Unexpected = 59,
    Name = 60,
    ChatStart = 61
}

/// <summary>
/// Holds no state apart from CurrentStage, which is process-wide and has no locking.
/// </summary>
internal static class InstallationDiagnostics
{
    /// <summary>
    /// 960 seconds is 16 minutes; ValidatePreview treats a later expiry as a clock error.
    /// </summary>
    internal const int MaxTicketLifetimeSeconds = 960;

    /// <summary>
    /// ChildExitCode reads this value, so it must name the running step when that method is called.
    /// </summary>
    internal static InstallStage CurrentStage { get; set; } = InstallStage.Verify;

    internal static void CheckResponse(
        HttpResponseMessage response,
        DateTimeOffset? now = null)
    {
        // A fixed now makes the skew check repeatable in tests.
        var local = now ?? DateTimeOffset.UtcNow;
        // Duration makes the skew check work in both directions, and replies without a Date header
        // skip it. For example, a server time of 12:02:00 against a local 12:00:30 is 90 seconds
        // apart, which is over one minute, so the call throws Clock with the server time.
        if (response.Headers.Date is { } server &&
            (server - local).Duration() > TimeSpan.FromMinutes(1))
            throw new InstallationFailure(InstallFailureKind.Clock, server);
        // The clock check runs first, so even a successful reply fails when the clocks differ.
        if (response.IsSuccessStatusCode) return;

        // The arms are tested in order: 401 means the code was refused, 429 and every status of
        // 500 or more count as a server problem, and anything else that failed, such as 400 or
        // 404, is an unrecognized reply.
        var kind = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => InstallFailureKind.Code,
            HttpStatusCode.Forbidden => InstallFailureKind.Authorization,
            HttpStatusCode.Conflict => InstallFailureKind.Conflict,
            HttpStatusCode.TooManyRequests => InstallFailureKind.Server,
            >= HttpStatusCode.InternalServerError => InstallFailureKind.Server,
            _ => InstallFailureKind.Response
        };
        throw new InstallationFailure(kind);
    }

    internal static void ValidatePreview(
        int clientId,
        string client,
        long expires,
        DateTimeOffset? now = null)
    {
        // A missing client id or a name outside 1 to 200 characters means the preview payload is
        // malformed, not that the code is bad.
        if (clientId < 1 || client.Length is < 1 or > 200)
            throw new InstallationFailure(
                InstallFailureKind.Response);
        var current = (now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds();
        // An expiry equal to now already counts as expired. For example, with now at 1,000,000, an
        // expiry of 1,000,000 throws Code, 1,000,960 passes, and 1,000,961 throws Clock.
        if (expires <= current)
            throw new InstallationFailure(InstallFailureKind.Code);
        // A ticket that claims more than the maximum lifetime points to a local clock running
        // behind the server.
        if (expires > current + MaxTicketLifetimeSeconds)
            throw new InstallationFailure(
                InstallFailureKind.Clock);
    }

    internal static void ValidatePassword(
        string password,
        string confirmation)
    {
        // The format is checked before the match, so a badly formed password reports
        // PasswordFormat even when the two entries differ.
        if (!PasswordProvisioning.Valid(password))
            throw new InstallationFailure(InstallFailureKind.PasswordFormat);
        // The comparison is ordinal, so a difference in case or in a visually similar character
        // counts as a mismatch.
        if (!string.Equals(password, confirmation, StringComparison.Ordinal))
            throw new InstallationFailure(
                InstallFailureKind.PasswordConfirmation);
    }

    internal static InstallFailureKind Classify(Exception error, InstallStage stage)
    {
        // Kinds that were set on purpose win over every check by type that follows.
        if (error is InstallationFailure failure) return failure.Kind;
        // Only native error 1223 maps to Uac; any other Win32Exception falls through to the stage
        // fallback.
        if (error is System.ComponentModel.Win32Exception
            { NativeErrorCode: 1223 })
            return InstallFailureKind.Uac;
        if (error is UnauthorizedAccessException)
            return InstallFailureKind.WindowsPermission;
        // TaskCanceledException, which HttpClient throws when a request times out, derives from
        // OperationCanceledException, so it lands here, and so does a deliberate cancellation.
        if (error is OperationCanceledException or TimeoutException)
            return InstallFailureKind.Timeout;
        if (error is AuthenticationException)
            return InstallFailureKind.Tls;
        if (error is CryptographicException)
            return InstallFailureKind.Integrity;
        if (error is JsonException or KeyNotFoundException or FormatException)
            return InstallFailureKind.Response;
        // This test comes after the JSON and format tests, so a request error is classified only
        // by its own details.
        if (error is HttpRequestException request)
        {
            // A TLS failure wrapped inside the request exception is recognized before the error
            // enum is read.
            if (request.InnerException is AuthenticationException)
                return InstallFailureKind.Tls;
            return request.HttpRequestError switch
            {
                HttpRequestError.NameResolutionError => InstallFailureKind.Dns,
                HttpRequestError.SecureConnectionError =>
                    InstallFailureKind.Tls,
                _ => InstallFailureKind.Network
            };
        }
        // Only Input, Task, Verify, Password and Vault have their own fallback; Preview, Register,
        // Management, Chat, Startup and Profile all give Unexpected. ChatStart can come out of
        // Classify only as the Kind of an InstallationFailure.
        return stage switch
        {
            InstallStage.Input => InstallFailureKind.Name,
            InstallStage.Task => InstallFailureKind.Task,
            InstallStage.Verify => InstallFailureKind.Native,
            InstallStage.Password => InstallFailureKind.PasswordApply,
            InstallStage.Vault => InstallFailureKind.VaultPending,
            _ => InstallFailureKind.Unexpected
        };
    }

    /// <summary>
    /// The kind's numeric value becomes the exit code, for example 49 for PasswordFormat, using the
    /// stage set in CurrentStage.
    /// </summary>
    internal static int ChildExitCode(Exception error)
        => (int)Classify(error, CurrentStage);

    internal static InstallationFailure ChildFailure(
        int exitCode,
        InstallFailureKind fallback)
    {
        // Enum.IsDefined accepts the boxed int, so exit codes 40 to 61 map straight back to their
        // kind. Code 2 becomes WindowsPermission, code 3 becomes Integrity, and any other code, 0
        // and 1 included, takes the fallback.
        var kind = Enum.IsDefined(typeof(InstallFailureKind), exitCode)
            ? exitCode
            : exitCode switch
            {
                2 => (int)InstallFailureKind.WindowsPermission,
                3 => (int)InstallFailureKind.Integrity,
                _ => (int)fallback
            };
        return new InstallationFailure((InstallFailureKind)kind);
    }

    internal static InstallationDiagnostic Describe(
        Exception error,
        InstallStage stage,
        DateTimeOffset? localTime = null)
    {
        // The stage passed in here, not CurrentStage, drives both the fallback classification and
        // the label.
        var kind = Classify(error, stage);
        // Each kind gets a fixed reference code, a cause and a next step; Unexpected and any
        // unlisted value fall to the generic last arm.
        var (code, cause, action) = kind switch
        {
            InstallFailureKind.Clock =>
                ("ALREVIK-HORA-01",
                 "A data ou a hora deste computador difere do servidor ALREVIK.",
                 "Confira data, hora e fuso do Windows antes de tentar novamente. Em domínio, confira a sincronização com o responsável pelo servidor."),
            InstallFailureKind.Code =>
                ("ALREVIK-CODIGO-01",
                 "O código ou convite foi recusado ou expirou.",
                 "Confira a hora e gere um código válido para a mesma empresa. Se já há cadastro, retome nesta janela sem apagar os dados."),
            InstallFailureKind.Authorization =>
                ("ALREVIK-ACESSO-01",
                 "O servidor não autorizou o vínculo solicitado.",
                 "Confira a empresa selecionada e as permissões do técnico. Não altere senhas nem remova o cadastro para contornar o aviso."),
            InstallFailureKind.Conflict =>
                ("ALREVIK-VINCULO-01",
                 "Há um vínculo existente ou uma solicitação em andamento para este computador.",
                 "O técnico deve conferir o ID e a empresa no painel antes de continuar. Preserve o cadastro existente."),
            InstallFailureKind.Server =>
                ("ALREVIK-SERVIDOR-01",
                 "O serviço ALREVIK está indisponível ou limitou a solicitação.",
                 "Aguarde e tente novamente nesta janela. Se persistir, informe a referência ao suporte."),
            InstallFailureKind.Dns =>
                ("ALREVIK-REDE-DNS",
                 "Não foi possível localizar o servidor ALREVIK.",
                 "Confira a conexão de rede e o DNS deste computador."),
            InstallFailureKind.Network =>
                ("ALREVIK-REDE-01",
                 "Não foi possível estabelecer comunicação com o ALREVIK.",
                 "Confira internet, proxy e regras de saída da rede para o serviço ALREVIK."),
            InstallFailureKind.Tls =>
                ("ALREVIK-HTTPS-01",
                 "A conexão HTTPS com o ALREVIK não pôde ser validada.",
                 "Confira data, hora e certificados do Windows. Encaminhe a referência ao técnico; a validação do certificado foi mantida."),
            InstallFailureKind.Timeout =>
                ("ALREVIK-TEMPO-01",
                 "A etapa excedeu o tempo de espera.",
                 "Confira a conexão e se há uma autorização do Windows aguardando. Retome nesta janela sem reinstalar."),
            InstallFailureKind.PasswordFormat =>
                ("ALREVIK-SENHA-01",
                 "A senha permanente não atende ao formato necessário.",
                 "Use de 12 a 128 caracteres, sem campos vazios, quebras de linha ou caracteres de controle."),
            InstallFailureKind.PasswordConfirmation =>
                ("ALREVIK-SENHA-02",
                 "A senha e a confirmação são diferentes.",
                 "Digite a mesma senha nos dois campos. Ela não foi enviada nem aplicada nesta etapa."),
            InstallFailureKind.Uac =>
                ("ALREVIK-WINDOWS-01",
                 "A autorização de administrador foi cancelada.",
                 "Tente novamente e confirme a autorização do Windows para concluir o gerenciamento."),
            InstallFailureKind.WindowsPermission =>
                ("ALREVIK-WINDOWS-02",
                 "O Windows não permitiu concluir a operação.",
                 "Confira a autorização de administrador e as permissões da pasta e do Agendador de Tarefas."),
            InstallFailureKind.Response =>
                ("ALREVIK-RESPOSTA-01",
                 "O servidor retornou dados que o aplicativo não reconheceu.",
                 "Preserve esta janela e informe a referência ao suporte. Não envie o código ou a senha pelo chat."),
            InstallFailureKind.Task =>
                ("ALREVIK-TAREFA-01",
                 "Não foi possível criar, conferir ou iniciar a tarefa de gerenciamento.",
                 "O cadastro pode já existir no painel, mas esta instalação ainda não terminou. Confira o Agendador de Tarefas com o técnico."),
            InstallFailureKind.Integrity =>
                ("ALREVIK-DADOS-01",
                 "Um arquivo ou cadastro protegido não passou na conferência.",
                 "Use o pacote indicado pelo técnico e o mesmo perfil do Windows. Preserve os dados existentes para revisão."),
            InstallFailureKind.Native =>
                ("ALREVIK-MOTOR-01",
                 "Não foi possível conferir o ID ou o componente de acesso remoto.",
                 "Confira o serviço ALREVIK/RustDesk e os arquivos instalados. Informe a referência ao técnico."),
            InstallFailureKind.PasswordApply =>
                ("ALREVIK-SENHA-03",
                 "A aplicação da senha permanente ainda não foi confirmada pelo componente local.",
                 "Confira a autorização do Windows e o serviço de acesso remoto. Retome nesta janela; não informe sua senha ao suporte."),
            InstallFailureKind.VaultPending =>
                ("ALREVIK-COFRE-01",
                 "A senha foi aplicada no computador, mas o cofre ainda não confirmou o recebimento.",
                 "O pedido protegido foi preservado. Confira a comunicação e retome nesta janela; o técnico deve verificar o cofre antes de conectar."),
            InstallFailureKind.Name =>
                ("ALREVIK-NOME-01",
                 "Confira os dados informados para o cadastro.",
                 "Informe um nome de exibição de 1 a 80 caracteres e um código de instalação válido."),
            InstallFailureKind.ChatStart =>
                ("ALREVIK-CHAT-01",
                 "O cadastro foi concluído, mas o chat não abriu automaticamente.",
                 "Use o botão Abrir chat e concluir ou o atalho ALREVIK Chat Suporte. Não é necessário cadastrar novamente."),
            _ =>
                ("ALREVIK-ETAPA-01",
                 "A instalação não concluiu a etapa indicada abaixo.",
                 "Preserve esta janela, copie o diagnóstico e encaminhe ao suporte. Não apague o cadastro nem repita a instalação automaticamente.")
        };

        // Profile has no arm of its own and gets the label in the default arm.
        var label = stage switch
        {
            InstallStage.Verify => "Conferir instalação",
            InstallStage.Input => "Conferir dados",
            InstallStage.Preview => "Conferir código e empresa",
            InstallStage.Register => "Cadastrar computador",
            InstallStage.Management => "Preparar gerenciamento",
            InstallStage.Task => "Tarefa de gerenciamento",
            InstallStage.Password => "Aplicar senha permanente",
            InstallStage.Vault => "Confirmar senha no cofre",
            InstallStage.Chat => "Ativar chat",
            InstallStage.Startup => "Configurar início do chat",
            _ => "Confirmar nome do chat"
        };
        // The timestamp defaults to local time, not UTC, and the server time is filled only for an
        // InstallationFailure, so it is null for every other exception.
        return new InstallationDiagnostic(
            code,
            label,
            cause,
            action,
            localTime ?? DateTimeOffset.Now,
            (error as InstallationFailure)?.ServerTime);
    }

    internal static string Record(InstallationDiagnostic diagnostic)
    {
        // Serialization happens outside the try, so the caller gets the text even when writing the
        // file fails.
        var text = JsonSerializer.Serialize(
            diagnostic,
            new JsonSerializerOptions { WriteIndented = true });
        try
        {
            // The single file name means each report replaces the previous one.
            var path = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "ALREVIK",
                "Diagnosticos",
                "instalacao-ultimo.json");
            // This check runs inside the try, so if it throws, the file is simply not written.
            NativeIdentity.CheckPath(path);
            // CreateDirectory does nothing when the folder already exists, so a repeated report
            // does not fail here.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        catch
        {
        }
        // Any exception while writing was swallowed above, so the returned text does not prove
        // that the file exists.
        return text;
    }
}

/*
 * Tests the installer's rules through its public static helpers, with no network or UI. Deployment
 * codes are encoded and parsed back against a fixed clock. Server replies, clock skew, preview
 * data, passwords and exceptions are sorted into failure kinds. That kind is turned into child
 * exit codes and user reports. Tickets and display names are validated. File work on a temporary
 * folder covers refusing linked paths and editing the update setting in a TOML file.
 */
using System.Net;
using System.Security.Authentication;
using System.Text.Json;
using FenraFen;

namespace Tests;

public class DeploymentCodeTests
{
    /// <summary>
    /// Fixed instant: one million Unix seconds, so every expiry below is measured from it.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(1_000_000);
    /// <summary>
    /// Expires 600 seconds after Now, so parsing at Now is inside the window.
    /// </summary>
    private static readonly DeploymentCode Code = new(1, 7, "123456", "Recepção", "Loja", "management-token", "chat-token", 1_000_600);

    [Fact]
    public void OfflineCodeRoundTrips()
    {
        // The encoded text must parse back to an equal record when given the matching id and a
        // time before expiry.
        var text = Code.Encode();
        Assert.Equal(Code, DeploymentCode.Parse(text, "123456", Now));
        // The offline code must not look like an installation ticket, which carries this prefix,
        // and must carry no padding characters.
        Assert.False(text.StartsWith("ALREVIK2."));
        Assert.DoesNotContain('=', text);
    }

    [Fact]
    public void RejectsCodesThatDoNotFitThisComputer()
    {
        // Each case must fail with the Code kind rather than any other kind or exception.
        void Rejected(string text, DateTimeOffset now) =>
            Assert.Equal(InstallFailureKind.Code, Assert.Throws<InstallationFailure>(() => DeploymentCode.Parse(text, "123456", now)).Kind);
        Rejected((Code with { RustdeskId = "654321" }).Encode(), Now);
        // Parsing exactly at the expiry second is refused, so a code is valid only strictly before
        // Expires.
        Rejected(Code.Encode(), DateTimeOffset.FromUnixTimeSeconds(Code.Expires));
        // A zero ComputerId and an empty Chat value both count as a malformed code.
        Rejected((Code with { ComputerId = 0 }).Encode(), Now);
        Rejected((Code with { Chat = "" }).Encode(), Now);
        // Text that is not a valid encoding, and a short encoded text that does not hold a code,
        // are both refused.
        Rejected("not a code!", Now);
        Rejected("bnVsbA", Now);
    }
}

public class InstallationDiagnosticsTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(1_000_000);

    /// <summary>
    /// Unwraps the thrown failure so each assertion compares only its kind.
    /// </summary>
    private static InstallFailureKind KindOf(Action action) => Assert.Throws<InstallationFailure>(action).Kind;

    /// <summary>
    /// Kinds pass through InlineData as ints and are cast back inside the test. 401 maps to Code,
    /// 403 to Authorization and 409 to Conflict. 429 and 502 both count as Server trouble, while
    /// 404 is a bad Response.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, (int)InstallFailureKind.Code)]
    [InlineData(HttpStatusCode.Forbidden, (int)InstallFailureKind.Authorization)]
    [InlineData(HttpStatusCode.Conflict, (int)InstallFailureKind.Conflict)]
    [InlineData(HttpStatusCode.TooManyRequests, (int)InstallFailureKind.Server)]
    [InlineData(HttpStatusCode.BadGateway, (int)InstallFailureKind.Server)]
    [InlineData(HttpStatusCode.NotFound, (int)InstallFailureKind.Response)]
    public void FailedRepliesAreSorted(HttpStatusCode status, int kind) =>
        Assert.Equal((InstallFailureKind)kind, KindOf(() => InstallationDiagnostics.CheckResponse(new HttpResponseMessage(status), Now)));

    [Fact]
    public void ClockSkewFailsEvenASuccessfulReply()
    {
        var reply = new HttpResponseMessage(HttpStatusCode.OK);
        // A Date header 61 seconds behind local time fails with Clock and keeps the server's time
        // on the failure, even though the status is 200.
        reply.Headers.Date = Now.AddSeconds(-61);
        var failure = Assert.Throws<InstallationFailure>(() => InstallationDiagnostics.CheckResponse(reply, Now));
        Assert.Equal((InstallFailureKind.Clock, reply.Headers.Date), (failure.Kind, failure.ServerTime));
        // 60 seconds ahead is accepted, so the check tolerates at least that much skew in this
        // direction.
        reply.Headers.Date = Now.AddSeconds(60);
        InstallationDiagnostics.CheckResponse(reply, Now);
    }

    [Fact]
    public void PreviewNeedsAClientAndAPlausibleExpiry()
    {
        var now = Now.ToUnixTimeSeconds();
        // A zero client id or an empty client name is a bad server reply, not a bad code.
        Assert.Equal(InstallFailureKind.Response, KindOf(() => InstallationDiagnostics.ValidatePreview(0, "Loja", now + 60, Now)));
        Assert.Equal(InstallFailureKind.Response, KindOf(() => InstallationDiagnostics.ValidatePreview(1, "", now + 60, Now)));
        // An expiry equal to now means the code has lapsed (Code). An expiry more than 960 seconds
        // ahead points at a wrong clock (Clock). Exactly 960 seconds passes.
        Assert.Equal(InstallFailureKind.Code, KindOf(() => InstallationDiagnostics.ValidatePreview(1, "Loja", now, Now)));
        Assert.Equal(InstallFailureKind.Clock, KindOf(() => InstallationDiagnostics.ValidatePreview(1, "Loja", now + 961, Now)));
        InstallationDiagnostics.ValidatePreview(1, "Loja", now + 960, Now);
    }

    [Fact]
    public void PasswordRuleCountsRunesAndRefusesControlCharacters()
    {
        // Length limits are 12 to 128 inclusive, shown by the 11, 12, 128 and 129 cases.
        Assert.False(PasswordProvisioning.Valid(new string('a', 11)));
        Assert.True(PasswordProvisioning.Valid(new string('a', 12)));
        Assert.True(PasswordProvisioning.Valid(new string('a', 128)));
        Assert.False(PasswordProvisioning.Valid(new string('a', 129)));
        // 64 emoji are accepted: 64 runes, 128 UTF-16 chars.
        Assert.True(PasswordProvisioning.Valid(string.Concat(Enumerable.Repeat("😀", 64))));
        // A newline inside, or twelve spaces with nothing else, makes the password invalid.
        Assert.False(PasswordProvisioning.Valid("correct horse\nbattery"));
        Assert.False(PasswordProvisioning.Valid(new string(' ', 12)));
        // A bad format is reported before any mismatch with the confirmation. Confirmation is
        // compared case-sensitively, so "Correct" versus "correct" is a mismatch.
        Assert.Equal(InstallFailureKind.PasswordFormat, KindOf(() => InstallationDiagnostics.ValidatePassword("short", "other")));
        Assert.Equal(InstallFailureKind.PasswordConfirmation, KindOf(() => InstallationDiagnostics.ValidatePassword("Correct horse", "correct horse")));
    }

    [Fact]
    public void ErrorsAreClassifiedByTypeBeforeStage()
    {
        // The same Win32Exception type at the same stage yields different kinds depending on its
        // native error code.
        Assert.Equal(InstallFailureKind.Uac, InstallationDiagnostics.Classify(new System.ComponentModel.Win32Exception(1223), InstallStage.Task));
        Assert.Equal(InstallFailureKind.Task, InstallationDiagnostics.Classify(new System.ComponentModel.Win32Exception(5), InstallStage.Task));
        // Network errors are split by cause: name resolution, a TLS authentication inner
        // exception, or cancellation as a timeout. A JSON parse error counts as a bad response.
        Assert.Equal(InstallFailureKind.Dns, InstallationDiagnostics.Classify(new HttpRequestException(HttpRequestError.NameResolutionError), InstallStage.Register));
        Assert.Equal(InstallFailureKind.Tls, InstallationDiagnostics.Classify(new HttpRequestException("", new AuthenticationException()), InstallStage.Register));
        Assert.Equal(InstallFailureKind.Timeout, InstallationDiagnostics.Classify(new TaskCanceledException(), InstallStage.Register));
        Assert.Equal(InstallFailureKind.Response, InstallationDiagnostics.Classify(new JsonException(), InstallStage.Register));
        // An exception type with no mapping falls back to Unexpected, whatever the stage.
        Assert.Equal(InstallFailureKind.Unexpected, InstallationDiagnostics.Classify(new IOException(), InstallStage.Chat));
    }

    [Fact]
    public void ChildExitCodesCarryTheKind()
    {
        // The static stage set here is what ChildExitCode reads, so the code it returns maps back
        // to PasswordApply.
        InstallationDiagnostics.CurrentStage = InstallStage.Password;
        var code = InstallationDiagnostics.ChildExitCode(new IOException());
        Assert.Equal(InstallFailureKind.PasswordApply, InstallationDiagnostics.ChildFailure(code, InstallFailureKind.Task).Kind);
        // Exit codes 2 and 3 have fixed kinds. Code 1 yields the fallback kind passed in, here
        // Task.
        Assert.Equal(InstallFailureKind.WindowsPermission, InstallationDiagnostics.ChildFailure(2, InstallFailureKind.Task).Kind);
        Assert.Equal(InstallFailureKind.Integrity, InstallationDiagnostics.ChildFailure(3, InstallFailureKind.Task).Kind);
        Assert.Equal(InstallFailureKind.Task, InstallationDiagnostics.ChildFailure(1, InstallFailureKind.Task).Kind);
    }

    [Fact]
    public void ReportNamesTheReferenceStepAndServerTime()
    {
        // A Clock failure at the Preview stage gets its own reference code in the user message.
        var diagnostic = InstallationDiagnostics.Describe(new InstallationFailure(InstallFailureKind.Clock, Now), InstallStage.Preview, Now);
        Assert.Contains("Referência: ALREVIK-HORA-01", diagnostic.UserMessage);
        var report = JsonDocument.Parse(InstallationDiagnostics.Record(diagnostic)).RootElement;
        // Record writes JSON with exactly these six properties, in this order.
        Assert.Equal(["Code", "Label", "Cause", "Action", "Time", "ServerTime"], report.EnumerateObject().Select(p => p.Name));
        Assert.Equal("Conferir código e empresa", report.GetProperty("Label").GetString());
        Assert.Equal(Now, report.GetProperty("ServerTime").GetDateTimeOffset());
        // An exception without a failure kind is described by its stage instead and carries no
        // server time.
        var other = InstallationDiagnostics.Describe(new IOException(), InstallStage.Profile, Now);
        Assert.Equal(("ALREVIK-ETAPA-01", "Confirmar nome do chat", null), (other.Code, other.Label, other.ServerTime));
    }
}

public class InstallationInputTests
{
    [Fact]
    public void TicketHasThePrefixAndAFullSecret()
    {
        var secret = InstallationTicketService.NewSecret();
        // Valid only with this exact prefix followed by the whole secret. A missing first
        // character or a trailing newline fails.
        Assert.True(InstallationTicketService.Valid("ALREVIK2." + secret));
        Assert.False(InstallationTicketService.Valid("MGL2." + secret));
        Assert.False(InstallationTicketService.Valid("ALREVIK2." + secret[1..]));
        Assert.False(InstallationTicketService.Valid("ALREVIK2." + secret + "\n"));
    }

    [Fact]
    public void DisplayNameIsTrimmedAndBounded()
    {
        // Surrounding spaces are trimmed. Blank input, 81 characters or a tab inside throw
        // InvalidOperationException.
        Assert.Equal("Recepção", InstallationTicketService.ValidateDisplayName("  Recepção  "));
        Assert.Throws<InvalidOperationException>(() => InstallationTicketService.ValidateDisplayName("   "));
        Assert.Throws<InvalidOperationException>(() => InstallationTicketService.ValidateDisplayName(new string('a', 81)));
        Assert.Throws<InvalidOperationException>(() => InstallationTicketService.ValidateDisplayName("a\tb"));
    }
}

public class LocalFileTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it after, so every test gets its own
    /// temporary folder, deleted recursively.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void LinkedPathsAreRefused()
    {
        var real = Directory.CreateDirectory(Path.Combine(folder, "real")).FullName;
        var link = Path.Combine(folder, "link");
        // A path through the symbolic link is refused with Integrity while the same file reached
        // directly passes. Applying the update setting through the link also fails.
        Directory.CreateSymbolicLink(link, real);
        NativeIdentity.CheckPath(Path.Combine(real, "state.dpapi"));
        Assert.Equal(InstallFailureKind.Integrity, Assert.Throws<InstallationFailure>(() => NativeIdentity.CheckPath(Path.Combine(link, "state.dpapi"))).Kind);
        Assert.Throws<InstallationFailure>(() => NativeUpdatePreference.Apply(Path.Combine(link, "RustDesk2.toml")));
    }

    [Fact]
    public void UpdateCheckIsTurnedOffKeepingTheRest()
    {
        var path = Path.Combine(folder, "RustDesk2.toml");
        File.WriteAllLines(path, ["rendezvous_server = 'a:21116'", "[options]", "enable-check-update = 'Y'", "direct-server = 'Y'", "[ui]", "theme = 'dark'"]);
        NativeUpdatePreference.Apply(path);
        // Only the value under [options] changes; lines before and after the section stay as they
        // were.
        Assert.Equal(["rendezvous_server = 'a:21116'", "[options]", "enable-check-update = 'N'", "direct-server = 'Y'", "[ui]", "theme = 'dark'"], File.ReadAllLines(path));

        File.WriteAllLines(path, ["[options]", "direct-server = 'Y'", "[ui]", "enable-check-update = 'Y'"]);
        NativeUpdatePreference.Apply(path);
        // With no key under [options], one is appended at the end of that section, before [ui].
        // The same key under [ui] is left alone.
        Assert.Equal(["[options]", "direct-server = 'Y'", "enable-check-update = 'N'", "[ui]", "enable-check-update = 'Y'"], File.ReadAllLines(path));

        var fresh = Path.Combine(folder, "config", "RustDesk2.toml");
        // A missing file and folder are created, holding just the [options] section with the
        // setting off.
        NativeUpdatePreference.Apply(fresh);
        Assert.Equal(["[options]", "enable-check-update = 'N'"], File.ReadAllLines(fresh));
    }
}

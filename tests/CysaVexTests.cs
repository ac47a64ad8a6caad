/*
 * Covers CysaVex's ConfigurationEngine.Apply, RemotePassword.SyncCore and the embedded inventory
 * script. Native answers --get-id and --option reads from its dictionary and records every other
 * call as a write. That lets the tests count calls, drop writes, change the ID after a given
 * number of reads, or report an unknown audio value. RemotePasswordTests drive SyncCore through
 * FakeServer and Device in a temporary folder, and check whether the password-change journal file
 * stays or goes.
 */
using System.Net;
using System.Text.Json;
using CysaVex;

namespace Tests;

public class ConfigurationEngineTests
{
    /// <summary>
    /// Stands in for the native tool's command line: reads and writes options, and can change its ID
    /// after a number of ID reads or ignore writes.
    /// </summary>
    private sealed class Native(bool ignoreWrites = false, int idReadsBeforeChange = int.MaxValue, string observedAudio = "Y") : INativeOptions
    {
        /// <summary>
        /// Every key starts as "Y" except access-mode, which starts as "full". So Desired differs
        /// only in access-mode and enable-audio, while enable-keyboard already matches.
        /// </summary>
        internal readonly Dictionary<string, string> Options = ConfigurationEngine.Keys.ToDictionary(k => k, k => k == "access-mode" ? "full" : "Y");
        internal readonly List<string[]> Writes = [];
        internal int Calls;
        private int idReads;

        public Task<string> Run(params string[] arguments)
        {
            Calls++;
            // With idReadsBeforeChange set to 1, the first read gives 123456 and every later read
            // gives 999999.
            if (arguments is ["--get-id"]) return Task.FromResult(++idReads > idReadsBeforeChange ? "999999" : "123456");
            // Only reads of enable-audio are overridden, so a write still lands in Options but the
            // read-back disagrees.
            if (arguments is ["--option", var key]) return Task.FromResult(key == "enable-audio" && observedAudio != "Y" ? observedAudio : Options[key]);
            // Any other argument list counts as a write, with the key at index 1 and the value at
            // index 2.
            Writes.Add(arguments);
            if (!ignoreWrites) Options[arguments[1]] = arguments[2];
            return Task.FromResult("");
        }
    }

    private static Dictionary<string, string> Desired() => new() { ["access-mode"] = "custom", ["enable-audio"] = "N", ["enable-keyboard"] = "Y" };

    [Fact]
    public async Task AppliesOnlyDifferingOptionsAndReadsThemBack()
    {
        var native = new Native();
        var result = await ConfigurationEngine.Apply(native, "123456", Desired());
        Assert.Equal(("applied", ""), (result.Status, result.Error));
        // Order sorts the keys, because the test does not fix the order of the writes.
        Assert.Equal(["access-mode", "enable-audio"], native.Writes.Select(w => w[1]).Order());
        Assert.Equal("N", result.Options["enable-audio"]);
        // The result reports 12 options read back, more than the three requested.
        Assert.Equal(12, result.Options.Count);
    }

    [Fact]
    public async Task EmptyRequestOnlyObserves()
    {
        var native = new Native();
        var result = await ConfigurationEngine.Apply(native, "123456", []);
        Assert.Equal("observed", result.Status);
        Assert.Empty(native.Writes);
    }

    [Fact]
    public async Task RejectedRequestNeverReachesTheTool()
    {
        var native = new Native();
        var invalidValue = await ConfigurationEngine.Apply(native, "123456", new() { ["access-mode"] = "custom", ["enable-audio"] = "maybe" });
        var withoutAccessMode = await ConfigurationEngine.Apply(native, "123456", new() { ["enable-audio"] = "N" });
        // A value outside Y/N and a request without access-mode both fail. Calls staying at 0
        // shows that the request is rejected before even the ID is read.
        Assert.All([invalidValue, withoutAccessMode], r => Assert.Equal(("failed", "native-failed"), (r.Status, r.Error)));
        Assert.Equal(0, native.Calls);
    }

    [Fact]
    public async Task ReportsToolFaults()
    {
        // The ID already differs on the first read, so no options are reported.
        var otherId = await ConfigurationEngine.Apply(new Native(), "654321", Desired());
        Assert.Equal("identity-mismatch", otherId.Error);
        Assert.Empty(otherId.Options);

        // The ID matches at first and changes on a later read; that is still a mismatch with no
        // options.
        var idChanged = await ConfigurationEngine.Apply(new Native(idReadsBeforeChange: 1), "123456", Desired());
        Assert.Equal("identity-mismatch", idChanged.Error);
        Assert.Empty(idChanged.Options);

        var unchanged = await ConfigurationEngine.Apply(new Native(ignoreWrites: true), "123456", Desired());
        Assert.Equal("readback-mismatch", unchanged.Error);
        // With writes dropped, the result carries the value actually observed, "Y", rather than
        // the desired "N".
        Assert.Equal("Y", unchanged.Options["enable-audio"]);

        // An unreadable observed value fails as native-failed and reports no options.
        var unknownValue = await ConfigurationEngine.Apply(new Native(observedAudio: "maybe"), "123456", Desired());
        Assert.Equal(("failed", "native-failed"), (unknownValue.Status, unknownValue.Error));
        Assert.Empty(unknownValue.Options);
    }
}

public class RemotePasswordTests : IDisposable
{
    private const string Id = "123456";
    private const string Operation = "4a0b7c9e-2f51-4d3a-9a55-0c1e6b2f7d18";
    /// <summary>
    /// Each test gets its own new folder, and Dispose deletes it with everything inside.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    private sealed class Device(string id, bool applies = true) : RemotePassword.IDevice
    {
        internal readonly List<string> Passwords = [];
        public Task<string> ReadId() => Task.FromResult(id);
        public Task<bool> SetPassword(string password)
        {
            Passwords.Add(password);
            return Task.FromResult(applies);
        }
    }

    /// <summary>
    /// Builds the server's pending-change reply in its snake_case names; id defaults to the
    /// device's own ID.
    /// </summary>
    private static string Change(string password, string id = Id) =>
        JsonSerializer.Serialize(new { change = new { operation_id = Operation, rustdesk_id = id, password } });

    private Task Sync(FakeServer server, Device device) =>
        RemotePassword.SyncCore(server.Client(), "device-token", 7, Id, folder, device);

    private bool JournalExists => File.Exists(Path.Combine(folder, "password-change.dpapi"));

    public void Dispose() => Directory.Delete(folder, true);

    [WindowsFact]
    public async Task AppliesConfirmsAndResumesFromTheJournal()
    {
        var status = "failed";
        var server = new FakeServer(r => r.Method == HttpMethod.Get
            ? FakeServer.Json(Change("correct horse battery"))
            : FakeServer.Json($"{{\"status\":\"{status}\"}}"));
        var device = new Device(Id);
        // The server answers with the wrong status, so the journal stays for the next run.
        await Assert.ThrowsAsync<InvalidDataException>(() => Sync(server, device));
        Assert.True(JournalExists);

        status = "applied";
        await Sync(server, device);
        // Across both runs the password was set only once and fetched only once, so the second run
        // resumed from the journal.
        Assert.Equal(["correct horse battery"], device.Passwords);
        Assert.Single(server.Requests, r => r.Method == HttpMethod.Get);
        // The last request is the confirmation, carrying the journal's operation ID, and the
        // journal is deleted only after it is accepted.
        var confirmation = JsonDocument.Parse(server.Requests[^1].Body!).RootElement;
        Assert.Equal("/gerenciamento/senha-permanente/confirmar", server.Requests[^1].Path);
        Assert.Equal(Operation, confirmation.GetProperty("operation_id").GetString());
        Assert.True(confirmation.GetProperty("applied").GetBoolean());
        Assert.False(JournalExists);
    }

    [Theory]
    [InlineData(HttpStatusCode.NotFound, "")]
    [InlineData(HttpStatusCode.OK, "{\"change\":null}")]
    public async Task NothingPendingChangesNothing(HttpStatusCode status, string body)
    {
        // A 404 with no body and a null change both mean nothing is pending: one request, no
        // password set, no journal written.
        var server = new FakeServer(_ => FakeServer.Json(body, status));
        var device = new Device(Id);
        await Sync(server, device);
        Assert.Single(server.Requests);
        Assert.Empty(device.Passwords);
        Assert.False(JournalExists);
    }

    [Fact]
    public async Task RejectsAChangeItCannotTrust()
    {
        // "eleven char" has 11 characters, one under the minimum of 12.
        var shortPassword = new FakeServer(_ => FakeServer.Json(Change("eleven char")));
        await Assert.ThrowsAsync<InvalidDataException>(() => Sync(shortPassword, new Device(Id)));
        var otherComputer = new FakeServer(_ => FakeServer.Json(Change("correct horse battery", "999999")));
        await Assert.ThrowsAsync<InvalidDataException>(() => Sync(otherComputer, new Device(Id)));
        Assert.False(JournalExists);

        var server = new FakeServer(_ => FakeServer.Json(Change("correct horse battery")));
        // A device whose ID differs fails with no request sent, so the device ID is checked before
        // the server is contacted.
        await Assert.ThrowsAsync<InvalidDataException>(() => Sync(server, new Device("999999")));
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task OversizedReplyIsRejected()
    {
        // The padding keeps the JSON valid, so only the reply's length can cause the rejection.
        var server = new FakeServer(_ => FakeServer.Json(new string(' ', 9000) + Change("correct horse battery")));
        await Assert.ThrowsAsync<InvalidDataException>(() => Sync(server, new Device(Id)));
    }
}

public class HardwareInventoryTests
{
    [Fact]
    public void CollectorScriptIsEmbeddedWithTheCurrentSchema()
    {
        using var resource = typeof(ConfigurationEngine).Assembly.GetManifestResourceStream("CysaVex.HardwareInventory.ps1");
        Assert.NotNull(resource);
        var script = new StreamReader(resource).ReadToEnd();
        // The script text must declare schema_version 2.
        Assert.Matches(@"schema_version\s*=\s*2\b", script);
    }
}

/*
 * Checks ZalmeTia's Send delegate and the chat link that Program loads and saves. Sent posts a
 * body through Send to a FakeServer that always answers {"id":5}, checks that the reply comes back
 * parsed, and returns the JSON that the server received, so each test can compare property names
 * and their order. A failing status must surface as an HttpRequestException, and ClientState must
 * read and write the installer's default property names.
 */
using System.Net;
using System.Text.Json;
using BriraDor;
using ZalmeTia;

namespace Tests;

public class ChatClientTests
{
    private static async Task<JsonElement> Sent(object body)
    {
        // Every request gets this reply, so the id of 5 shows that Send returns the parsed reply
        // and not the request body.
        var server = new FakeServer(_ => FakeServer.Json("{\"id\":5}"));
        using var reply = await ZalmeTia.Program.Send(server.Client(), HttpMethod.Post, "chat/cliente/mensagens", body);
        Assert.Equal(5, reply.RootElement.GetProperty("id").GetInt32());
        // Single also asserts that exactly one request went out; Clone keeps the element usable
        // apart from the parsed document.
        return JsonDocument.Parse(server.Requests.Single().Body!).RootElement.Clone();
    }

    [Fact]
    public async Task RequestsGoOutWithTheServerNames()
    {
        var message = await Sent(new PostMessageRequest("Olá", "k1", "Maria", new ChatAttachmentPayload("a.png", "image", "AAEC", 3)));
        // The names follow the record's positional order, lower-cased by the snake_case policy.
        Assert.Equal(["text", "key", "sender", "attachment"], message.EnumerateObject().Select(p => p.Name));
        Assert.Equal(["name", "kind", "data", "size"], message.GetProperty("attachment").EnumerateObject().Select(p => p.Name));
        // Size is a long and must stay a JSON number.
        Assert.Equal(3, message.GetProperty("attachment").GetProperty("size").GetInt64());

        var ticket = await Sent(new TicketMessage("k2", "Impressora", "Não imprime"));
        Assert.Equal(["key", "subject", "description"], ticket.EnumerateObject().Select(p => p.Name));
        // A record with no properties is sent as the empty object {}.
        Assert.Empty((await Sent(new InviteRequest())).EnumerateObject());
    }

    [Fact]
    public async Task FailedRequestThrows()
    {
        var server = new FakeServer(_ => FakeServer.Json("{}", HttpStatusCode.Conflict));
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => ZalmeTia.Program.Send(server.Client(), HttpMethod.Get, "chat/cliente/perfil", null));
        Assert.Equal(HttpStatusCode.Conflict, error.StatusCode);
        // No body means Send sets no request content at all.
        Assert.Null(server.Requests.Single().Body);
    }

    [Fact]
    public void ReadsAndKeepsTheChatLinkThatTheInstallerWrites()
    {
        // The installer's ChatState serializes with these default names.
        const string link = "{\"Token\":\"t\",\"Computer\":\"Recepção\",\"Client\":\"Loja\",\"RustdeskId\":\"123456\",\"LastMessageId\":0}";
        // Program.Load and Save use default options here, not the snake_case Json options, so the
        // names written back match the names read.
        var state = JsonSerializer.Deserialize<ClientState>(link)!;
        Assert.Equal(("t", "Recepção", "Loja", "123456"), (state.Token, state.Computer, state.Client, state.RustdeskId));
        // A changed LastMessageId must survive the write, or messages already announced would be
        // announced again on the next run.
        state.LastMessageId = 42;
        var saved = JsonDocument.Parse(JsonSerializer.Serialize(state)).RootElement;
        Assert.Equal(["Token", "Computer", "Client", "RustdeskId", "LastMessageId"], saved.EnumerateObject().Select(p => p.Name));
        Assert.Equal(42, saved.GetProperty("LastMessageId").GetInt64());
    }
}

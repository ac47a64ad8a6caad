/*
 * Test doubles shared by the tests: a fact that runs only where DPAPI exists, and an HTTP handler
 * that answers in place of the management server and records each request with its body.
 */
namespace Tests;

public sealed class WindowsFactAttribute : FactAttribute
{
    public WindowsFactAttribute()
    {
        if (!OperatingSystem.IsWindows()) Skip = "DPAPI runs only on Windows.";
    }
}

internal sealed class FakeServer(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    internal List<(HttpMethod Method, string Path, string? Body)> Requests { get; } = [];

    internal HttpClient Client() => new(this) { BaseAddress = new Uri("https://manager.example/") };

    internal static HttpResponseMessage Json(string json, System.Net.HttpStatusCode status = System.Net.HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(token);
        Requests.Add((request.Method, request.RequestUri!.AbsolutePath, body));
        return answer(request);
    }
}

/*
 * Runs a modal dialog that registers this machine with a remote request endpoint, shows the
 * returned payload as a QR image and read-only text, then polls that request's result endpoint
 * every five seconds. All network work runs in the dialog's Loaded handler, and closing the dialog
 * cancels the shared token, which stops any pending delay or request. Post sends JSON and parses
 * the reply, and Render turns the payload into a bitmap.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using QRCoder;

namespace FenraFen;

/// <summary>Requests endpoint acceptance without offering a responder-chosen attestation value.</summary>
internal static class InstallationPairing
{
    private const string Requests = "https://manager.meltaren.com.br/implantacao/solicitacoes";
    internal sealed record Approved(string Code, string RequestSecret);

    /// <summary>
    /// Returns null whenever the dialog closes without a validated approval, whether through
    /// cancelling, expiry or an error.
    /// </summary>
    internal static Approved? Request(Window? owner, string id, string displayName)
    {
        using var cancellation = new CancellationTokenSource();
        // Redirects are not followed, so a 3xx reply reaches the response check in Post as it is.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        // A response body larger than 8 KiB fails while being buffered, and the exception ends the
        // attempt with the error message.
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 8L * 1024 };
        var root = new StackPanel { Margin = new Thickness(24) };
        var status = new TextBlock { Text = "Enviando a solicitação…", TextWrapping = TextWrapping.Wrap };
        var image = new Image { Width = 240, Height = 240, Margin = new Thickness(0, 12, 0, 12) };
        var text = new TextBox { IsReadOnly = true, Visibility = Visibility.Collapsed, Padding = new Thickness(7) };
        var cancel = new Button { Content = "Cancelar", IsCancel = true, Margin = new Thickness(0, 12, 0, 0) };
        root.Children.Add(status); root.Children.Add(image); root.Children.Add(text); root.Children.Add(cancel);
        var dialog = new Window { Owner = owner, Title = "Aprovação da instalação", Content = root, Width = 460, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Approved? approved = null;
        // The endpoint proves possession of this secret while polling. It cannot choose the final value.
        var secret = InstallationTicketService.NewSecret();
        var token = cancellation.Token;
        dialog.Closed += (_, _) => cancellation.Cancel(); // releases the connection and cancels polling if the dialog closes.
        dialog.Loaded += async (_, _) =>
        {
            try
            {
                using var started = await Post(http, Requests, new { rustdesk_id = id, hostname = displayName, request_secret = secret }, token);
                // A missing property throws, and a JSON null becomes an empty string that fails
                // the pattern check below.
                var requestId = started.RootElement.GetProperty("request_id").GetString() ?? "";
                var payload = started.RootElement.GetProperty("qr_payload").GetString() ?? "";
                var expires = started.RootElement.GetProperty("expires").GetInt64();
                // The time is read once for both bounds, so with now at 1000 only an expiry from
                // 1001 through 1960 is accepted.
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // A trusted response is bound to a fresh endpoint-generated request and expires within the QR lifetime.
                if (!Regex.IsMatch(requestId, @"\A[A-Za-z0-9_-]{22}\z") ||
                    payload != "ALREVIK-ATIVACAO:" + requestId ||
                    expires <= now || expires > now + 960)
                {
                    throw new IOException("Resposta de solicitação inválida.");
                }
                // These updates run on the UI thread because the Loaded handler resumes on the
                // dispatcher after each await.
                image.Source = Render(payload); text.Text = payload; text.Visibility = Visibility.Visible;
                status.Text = "Mostre o QR ao técnico ou envie o identificador abaixo. Aguardando aprovação.";
                // Each pass waits five seconds before polling, so the first poll comes about five
                // seconds after the QR appears.
                while (DateTimeOffset.UtcNow.ToUnixTimeSeconds() < expires)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), token);
                    using var result = await Post(http, Requests + "/" + requestId + "/resultado", new { request_secret = secret }, token);
                    // A missing or non-boolean "approved" field throws and stops polling rather
                    // than retrying.
                    if (!result.RootElement.GetProperty("approved").GetBoolean()) continue;
                    var code = result.RootElement.GetProperty("code").GetString() ?? "";
                    if (!InstallationTicketService.Valid(code)) throw new IOException("Aprovação inválida.");
                    // Setting DialogResult closes the dialog, which raises Closed and cancels the
                    // token, so no further polling happens.
                    approved = new(code, secret); dialog.DialogResult = true; return;
                }
                status.Text = "A solicitação expirou. Feche esta janela para iniciar outra.";
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception)
            {
                // The dialog is already closing, so its status text is left unchanged.
                if (token.IsCancellationRequested) return;
                status.Text = "Não foi possível receber a aprovação. Tente novamente ou use o código enviado pelo técnico.";
            }
        };
        // approved is assigned just before DialogResult is set to true, so a true result always
        // carries a value.
        return dialog.ShowDialog() == true ? approved : null;
    }

    private static BitmapImage Render(string payload)
    {
        using var data = QRCodeGenerator.GenerateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        using var svg = new PngByteQRCode(data);
        using var stream = new MemoryStream(svg.GetGraphic(8)); // at least four modules of quiet-zone padding.
        // OnLoad decodes the pixels before the stream is disposed, and Freeze makes the bitmap
        // read-only and usable from any thread.
        var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze();
        return image;
    }

    private static async Task<JsonDocument> Post(HttpClient http, string uri, object body, CancellationToken token)
    {
        using var response = await http.PostAsJsonAsync(uri, body, token);
        InstallationDiagnostics.CheckResponse(response);
        var text = await response.Content.ReadAsStringAsync(token);
        // JSON nested deeper than five levels makes Parse throw. Callers own the returned document
        // and dispose it.
        var options = new JsonDocumentOptions { MaxDepth = 5 };
        return JsonDocument.Parse(text, options);
    }
}

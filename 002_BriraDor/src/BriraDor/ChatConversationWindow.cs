/*
 * Hosts one support conversation over an injected request delegate and a five-second poll. Loaded
 * starts the timer, loads the local profile, then polls. Each poll advances the message cursors,
 * appends bubbles, enables the compose controls and reports new ids through the optional
 * callbacks. Outgoing messages carry one optional attachment and an idempotency key; a failed send
 * is held in the pending fields and resent unchanged. Attachments are downloaded on demand, either
 * lazily as viewport thumbnails, in a full-size viewer, or into a file. The clientSide flag
 * switches the profile route, the headings and which action buttons appear.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace BriraDor;

/// <summary>Visual client for the authenticated remote-control chat.</summary>
public sealed class ChatConversationWindow : Window
{
    /// <summary>
    /// Every server call goes through this delegate with a path built from route; each caller
    /// disposes the returned JsonDocument.
    /// </summary>
    private readonly Func<HttpMethod, string, object?, Task<JsonDocument>> send;
    private readonly string route;
    private readonly StackPanel messages, ownIdentity;
    private readonly ScrollViewer transcript;
    private readonly TextBox compose;
    private readonly TextBlock state, computerHeading, secondaryHeading;
    private readonly Button submit, attach, invitation, revoke, openTicket, trackTickets;
    private readonly StackPanel draftPanel;
    private readonly DispatcherTimer timer;
    private readonly bool clientSide;
    private readonly List<ImagePreview> imagePreviews = [];
    private readonly string localUserName;
    /// <summary>
    /// Set by RefreshProfile. Poll skips items whose sender_key equals it, because SendMessage
    /// already appended those messages locally. While it is null, only items whose sender_key is a
    /// JSON null match.
    /// </summary>
    private string? localSenderKey;
    /// <summary>
    /// reading stops overlapping Poll runs, such as a timer tick during a slow request. writing is
    /// true while SendMessage is in flight, and it blocks pasting, picking, draft removal and a
    /// second send.
    /// </summary>
    private bool reading, writing;
    /// <summary>
    /// after is the highest id seen in "recent" and is sent as the poll's after parameter.
    /// channelId is the highest id seen in "recent_chat", reported through received but never sent
    /// in the query.
    /// </summary>
    private long after, channelId;
    /// <summary>
    /// pendingText, pendingKey and pendingAttachment hold a send that has not yet succeeded. While
    /// pendingText is non-null, the next send repeats them instead of reading the compose box and
    /// draft.
    /// </summary>
    private string? pendingText;
    private string? pendingKey;
    private AttachmentDraft? draft, pendingAttachment;
    private bool pickingAttachment;
    /// <summary>
    /// Limits in bytes, 5 MiB for files and 2 MiB for images. They apply to picked files, pasted
    /// PNGs and declared sizes before any download.
    /// </summary>
    private const int FileLimit = 5 * 1024 * 1024, ImageLimit = 2 * 1024 * 1024;
    /// <summary>
    /// received gets a newly opened ticket id and the newest foreign "recent_chat" id. incoming
    /// gets an id with notification text.
    /// </summary>
    private readonly Action<long>? received;
    private readonly Action<long, string>? incoming;
    /// <summary>
    /// loadingPreviews keeps a single thumbnail loop running. closed ends that loop after the
    /// window closes.
    /// </summary>
    private bool loadingPreviews, closed;

    /// <summary>Raised after the local user's profile is created, changes, or is removed.</summary>
    public event Action? ProfileChanged;

    /// <summary>
    /// On the client side the user name is escaped into the query, so "a b" becomes
    /// "username=a%20b"; the technician side uses a fixed path.
    /// </summary>
    private string ProfileRoute => clientSide
        ? "chat/cliente/perfil?username=" + Uri.EscapeDataString(localUserName)
        : "chat/perfil";

    /// <summary>
    /// Kind is "image" or "file". Data holds the raw bytes, which are base64-encoded only when
    /// sent.
    /// </summary>
    private sealed record AttachmentDraft(string Name, string Kind, byte[] Data);
    /// <summary>
    /// A thumbnail button still waiting for its image. It is removed from the list before its
    /// download is attempted.
    /// </summary>
    private sealed record ImagePreview(Button Button, long Id, string Name, long Size);

    /// <summary>
    /// Only the controls and handlers are built here; no request is made until Loaded fires.
    /// </summary>
    public ChatConversationWindow(
        string computer,
        string client,
        string route,
        Func<HttpMethod, string, object?, Task<JsonDocument>> sender,
        bool clientSide = false,
        Action<long>? received = null,
        Action<long, string>? incoming = null,
        string? localUserName = null)
    {
        messages = new() { Margin = new(16) };
        compose = new()
        {
            MaxLength = PostMessageRequest.MaximumTextLength,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 65,
            MaxHeight = 120,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new(10),
        };
        // Send and attach start disabled. The first successful Poll enables them, so nothing can
        // be sent before the chat has answered.
        submit = new() { Content = "Enviar", Padding = new(18, 9, 18, 9), Margin = new(10, 0, 0, 0), IsEnabled = false };
        attach = new() { Content = "Anexar…", Padding = new(8), Margin = new(0, 0, 8, 0), IsEnabled = false };
        invitation = new()
        {
            Content = "Vincular chat do cliente", FontSize = 12, Padding = new(8),
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 8, 0, 0), Visibility = Visibility.Collapsed,
        };
        revoke = new() { Content = "Desvincular chat", FontSize = 12, Padding = new(8), Margin = new(8, 8, 0, 0), Visibility = Visibility.Collapsed };
        timer = new() { Interval = TimeSpan.FromSeconds(5) };
        trackTickets = new() { Content = "Acompanhar chamados", Padding = new(8, 4, 8, 4), Margin = new(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        this.route = route;
        send = sender;
        this.clientSide = clientSide;
        // Falls back to the Windows account name. It is used in the profile route, in the poll's
        // client_id and as the sender of outgoing messages.
        this.localUserName = localUserName ?? Environment.UserName;
        Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/ALREVIKChat.ico"));
        this.received = received;
        this.incoming = incoming;
        Title = "ALREVIK — Conversa com " + computer;
        Width = 560; Height = 650; MinWidth = 420; MinHeight = 450; FontSize = 14;
        Background = Brushes.White;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var root = new Grid();
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new());
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var heading = new StackPanel { Margin = new(20, 18, 20, 14) };
        computerHeading = new TextBlock { FontSize = 21, FontWeight = FontWeights.SemiBold };
        // The client sees a support heading with the computer below it. The technician sees the
        // computer with the client below it.
        computerHeading.Text = clientSide ? "Converse com o suporte ALREVIK" : computer;
        heading.Children.Add(computerHeading);
        secondaryHeading = new TextBlock { Foreground = Brushes.SlateGray, Margin = new(0, 3, 0, 8) };
        secondaryHeading.Text = clientSide ? computer : client;
        heading.Children.Add(secondaryHeading);
        ownIdentity = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 10, 0, 4) };
        // RefreshProfile removes and reinserts children 0 and 1, so the avatar and the name must
        // remain the first two children of this panel.
        ownIdentity.Children.Add(ChatProfileView.Avatar(this.localUserName, null, 36));
        ownIdentity.Children.Add(new TextBlock { Text = "Você: " + this.localUserName, VerticalAlignment = VerticalAlignment.Center });
        var editOwn = new Button { Content = "Meu perfil…", Padding = new(8, 4, 8, 4), Margin = new(12, 0, 0, 0) };
        ownIdentity.Children.Add(editOwn);
        openTicket = new() { Content = "Abrir chamado", Padding = new(8, 4, 8, 4), Margin = new(8, 0, 0, 0), Visibility = Visibility.Collapsed };
        ownIdentity.Children.Add(openTicket);
        openTicket.Click += (_, _) => ShowTicketForm();
        heading.Children.Add(ownIdentity);
        // ProfileChanged is raised only when both the edit and the refresh complete without
        // throwing. Any failure just shows a note, and the chat keeps running.
        editOwn.Click += async (_, _) =>
        {
            try { await ChatProfileView.Edit(this, ProfileRoute, this.localUserName, send); await RefreshProfile(); ProfileChanged?.Invoke(); }
            catch { state.Text = "O perfil ainda não está disponível. O chat continua funcionando."; }
        };
        state = new TextBlock { Text = "Conectando ao chat…", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray };
        heading.Children.Add(state);
        var headingActions = new StackPanel { Orientation = Orientation.Horizontal };
        headingActions.Children.Add(invitation);
        headingActions.Children.Add(revoke);
        headingActions.Children.Add(trackTickets);
        heading.Children.Add(headingActions);
        trackTickets.Click += (_, _) => new ChatTicketTrackingWindow(this, send).ShowDialog();
        root.Children.Add(heading);
        transcript = new() { Content = messages, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = new SolidColorBrush(Color.FromRgb(245, 247, 250)) };
        // Scrolling and visibility changes both trigger lazy loading of the image thumbnails that
        // are now in view.
        transcript.ScrollChanged += async (_, _) => await LoadVisiblePreviews();
        IsVisibleChanged += async (_, _) => await LoadVisiblePreviews();
        Grid.SetRow(transcript, 1); root.Children.Add(transcript);

        // Row 0 holds the draft chip across all three columns. Row 1 holds attach, the text box
        // and send.
        var composeTray = new Grid { Margin = new(16) };
        composeTray.RowDefinitions.Add(new() { Height = GridLength.Auto });
        composeTray.RowDefinitions.Add(new());
        composeTray.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        composeTray.ColumnDefinitions.Add(new());
        composeTray.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        draftPanel = new()
        {
            Orientation = Orientation.Horizontal,
            Visibility = Visibility.Collapsed,
            Margin = new(0, 0, 0, 8),
        };
        Grid.SetColumnSpan(draftPanel, 3);
        composeTray.Children.Add(draftPanel);
        Grid.SetRow(attach, 1); composeTray.Children.Add(attach);
        Grid.SetColumn(compose, 1); Grid.SetRow(compose, 1); composeTray.Children.Add(compose);
        Grid.SetColumn(submit, 2); Grid.SetRow(submit, 1); composeTray.Children.Add(submit);
        Grid.SetRow(composeTray, 2); root.Children.Add(composeTray);
        Content = root;

        timer.Tick += async (_, _) => await Poll();
        // The profile is loaded before the first Poll so that localSenderKey can already filter
        // this user's own messages out of that first response.
        Loaded += async (_, _) => { timer.Start(); await RefreshProfile(); await Poll(); };
        // Clearing imagePreviews leaves the thumbnail loop nothing to download after the window
        // closes.
        Closed += (_, _) => { closed = true; timer.Stop(); imagePreviews.Clear(); };
        submit.Click += async (_, _) => await SendMessage();
        attach.Click += async (_, _) => await PickFile();
        compose.PreviewKeyDown += async (_, e) =>
        {
            // Enter inserts a line; only Ctrl+Enter submits.
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                await SendMessage();
            }
            // A paste is intercepted only when attaching is allowed and no send is running. A
            // clipboard without an image returns before Handled is set, so a normal text paste
            // still happens.
            if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && attach.IsEnabled && !writing)
            {
                try
                {
                    if (Clipboard.GetImage() is not { } image) return;
                    e.Handled = true;
                    // The longer side is capped at 1600 px. A 3200×1200 image gets scale 0.5 and
                    // becomes 1600×600; an 800×600 image gets min(1, 2) = 1 and is left unscaled.
                    var scale = Math.Min(1, 1600d / Math.Max(image.PixelWidth, image.PixelHeight));
                    var bounded = scale < 1
                        ? new TransformedBitmap(image, new ScaleTransform(scale, scale))
                        : image;
                    using var stream = new MemoryStream();
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bounded));
                    encoder.Save(stream);
                    // An encoded PNG over 2 MiB is thrown as an IOException so that it reaches the
                    // same size message as a clipboard failure.
                    if (stream.Length > ImageLimit) throw new IOException();
                    // This replaces any draft already shown; only one attachment is kept.
                    SetDraft(new("Imagem colada.png", "image", stream.ToArray()));
                }
                catch (Exception)
                {
                    // The key is marked handled even on failure, so the default paste does not
                    // also run.
                    e.Handled = true;
                    state.Text = "Não foi possível colar a imagem. Use uma imagem de até 2 MB.";
                }
            }
        };
        invitation.Click += async (_, _) => await Invite();
        revoke.Click += async (_, _) =>
        {
            if (MessageBox.Show(this, "Desvincular o chat deste computador? O acesso remoto e suas configurações permanecem preservados.", "Chat ALREVIK", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            revoke.IsEnabled = false;
            // The DELETE response is disposed only after the follow-up Poll has refreshed the
            // window.
            try { using (await send(HttpMethod.Delete, route + "/vinculo", null)) await Poll(); }
            catch (Exception) { state.Text = "Não foi possível desvincular. Confira sua sessão."; }
            finally { revoke.IsEnabled = true; }
        };
    }

    /// <summary>
    /// Opens a modal form that posts a ticket with an idempotency key. The key survives failed
    /// attempts as long as the subject and description stay unchanged.
    /// </summary>
    private void ShowTicketForm()
    {
        var panel = new StackPanel { Margin = new(20) };
        var subject = new TextBox { MaxLength = 120, Padding = new(6), Margin = new(0, 4, 0, 12) };
        var description = new TextBox { MaxLength = 2000, Padding = new(6), Margin = new(0, 4, 0, 12), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 140, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        AutomationProperties.SetName(subject, "Assunto");
        AutomationProperties.SetName(description, "Descrição");
        panel.Children.Add(new TextBlock { Text = "Assunto" });
        panel.Children.Add(subject);
        panel.Children.Add(new TextBlock { Text = "Descrição" });
        panel.Children.Add(description);
        var feedback = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 10) };
        panel.Children.Add(feedback);
        var submitTicket = new Button { Content = "Enviar chamado", Padding = new(12, 7, 12, 7), HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(submitTicket);
        var dialog = new Window { Owner = this, Title = "Abrir chamado ALREVIK", Width = 460, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel, ResizeMode = ResizeMode.NoResize };
        // Both values are captured by the click handler. draftTicket keeps the texts of the last
        // failed attempt so the handler can decide whether to reuse the key.
        string? key = null; (string Subject, string Description)? draftTicket = null;
        bool sending = false, finished = false;
        dialog.Loaded += (_, _) => subject.Focus();
        // Closing is refused while a post is in flight, so the result is never lost with the
        // dialog.
        dialog.Closing += (_, e) => { if (sending) e.Cancel = true; };
        submitTicket.Click += async (_, _) =>
        {
            if (sending || finished) return;
            // On the first attempt draftTicket is null, the comparison is false and a new GUID is
            // made. After a failure with the same texts, the old key is resent; after any edit, a
            // fresh key is made.
            key = draftTicket?.Subject == subject.Text && draftTicket?.Description == description.Text ? key : Guid.NewGuid().ToString();
            sending = true; submitTicket.IsEnabled = false; feedback.Text = "Enviando chamado…"; feedback.Foreground = Brushes.SlateGray;
            try
            {
                using var r = await send(HttpMethod.Post, route + "/chamados", new TicketMessage(key, subject.Text, description.Text));
                // The new ticket id is passed to received only when the response carries it as a
                // number.
                if (r.RootElement.TryGetProperty("ticket_id", out var id) && id.ValueKind is JsonValueKind.Number)
                    received?.Invoke(id.GetInt64());
                draftTicket = null;
                // finished blocks further clicks, and the finally block keeps the button disabled.
                finished = true;
                feedback.Text = ""; feedback.Foreground = Brushes.SlateGray; draftTicket = null; dialog.Close();
            }
            catch (Exception)
            {
                // Remembering the failed texts lets an unchanged retry reuse the same key.
                draftTicket = (subject.Text, description.Text);
                feedback.Text = "Não foi possível enviar o chamado. Tente reenviar."; feedback.Foreground = Brushes.Firebrick;
            }
            finally { sending = false; submitTicket.IsEnabled = !finished; }
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Fetches the profile, stores sender_key and redraws the avatar and name, falling back to the
    /// login name when name is null. Any failure is swallowed and leaves the old display; an
    /// exception after sender_key is read still keeps the new key.
    /// </summary>
    public async Task RefreshProfile()
    {
        try
        {
            using var response = await send(HttpMethod.Get, ProfileRoute, null);
            var profile = response.RootElement;
            localSenderKey = profile.GetProperty("sender_key").GetString();
            var name = profile.GetProperty("name").GetString() ?? localUserName;
            ownIdentity.Children.RemoveRange(0, 2);
            ownIdentity.Children.Insert(0, ChatProfileView.Avatar(name, profile.GetProperty("picture").GetString(), 36));
            ownIdentity.Children.Insert(1, new TextBlock { Text = "Você: " + name, VerticalAlignment = VerticalAlignment.Center });
        }
        catch { }
    }

    /// <summary>
    /// Starts the timer and fires one Poll without awaiting it; Poll's reading flag covers an
    /// overlap with a tick.
    /// </summary>
    public void StartPolling()
    {
        timer.Start();
        _ = Poll();
    }

    /// <summary>
    /// Fetches everything after the cursor, then updates presence, buttons, tickets and both
    /// message streams. Any failure, including a missing property, is swallowed, so the controls
    /// keep their previous state until a later tick succeeds.
    /// </summary>
    public async Task Poll()
    {
        if (reading) return;
        reading = true;
        try
        {
            // after starts at 0, so the first poll asks for messages newer than id 0.
            using var doc = await send(HttpMethod.Get, route + "/mensagens?client_id=" + Uri.EscapeDataString(localUserName) + "&after=" + after.ToString(), null);
            var root = doc.RootElement;
            state.Text = root.GetProperty("client_present").GetBoolean() ? "Cliente presente" : "Cliente ausente";
            // The compose buttons are enabled only here, after a successful response, and stay off
            // while a send or a file pick is running.
            submit.IsEnabled = !writing;
            attach.IsEnabled = !writing && !pickingAttachment;
            invitation.Visibility = revoke.Visibility = clientSide ? Visibility.Collapsed : Visibility.Visible;
            openTicket.Visibility = trackTickets.Visibility = clientSide ? Visibility.Visible : Visibility.Collapsed;
            // "chamados" is optional. Each ticket is appended as a card, followed by each of its
            // updates.
            if (root.TryGetProperty("chamados", out var incomingTickets))
                foreach (var ticket in incomingTickets.EnumerateArray())
                {
                    var ticketId = ticket.GetProperty("id").GetInt64();
                    var status = ticket.GetProperty("status").GetString();
                    Append("Chamado", $"#{ticketId} · {ticket.GetProperty("subject").GetString()}\n{ticket.GetProperty("description").GetString()}\nStatus: {status}", DateTimeOffset.FromUnixTimeSeconds(ticket.GetProperty("created_at").GetInt64()), !clientSide, null, "system", ticketId, default);
                    foreach (var update in ticket.GetProperty("mensagens").EnumerateArray())
                    {
                        var by = update.GetProperty("sender").GetString();
                        var role = update.GetProperty("sender_role").GetString();
                        // Only the sender value "technician" counts as support. Any other sender
                        // is labeled as the local user and drawn on the own side.
                        Append(by == "technician" ? "ALREVIK" : "Você", update.GetProperty("text").GetString() ?? "", DateTimeOffset.FromUnixTimeSeconds(update.GetProperty("created_at").GetInt64()), by != "technician", update.GetProperty("sender_picture").GetString(), role ?? "", ticketId, default);
                    }
                    // A ticket update is announced only when the ticket has updates and "recent"
                    // is empty. The text is the subject when support wrote last, and empty
                    // otherwise.
                    if (ticket.GetProperty("mensagens").GetArrayLength() is > 0 && root.GetProperty("recent").GetArrayLength() == 0)
                    {
                        var last = ticket.GetProperty("mensagens")[ticket.GetProperty("mensagens").GetArrayLength() - 1].GetProperty("sender").GetString();
                        incoming?.Invoke(ticketId, last == "technician" ? (ticket.GetProperty("subject").GetString() ?? "Chamado") : "");
                    }
                }
            // latestForeign and latestChatId stay 0 when no foreign item arrives, which suppresses
            // the callbacks. The label/text pair comes from "recent" alone, so it always matches
            // latestForeign.
            long latestForeign = 0, latestChatId = 0;
            string newestLabel = "", newestText = "";
            foreach (var item in root.GetProperty("recent").EnumerateArray())
            {
                var id = item.GetProperty("id").GetInt64();
                // The cursor moves before the own-message skip, so this user's messages are never
                // requested again either.
                after = Math.Max(after, id);
                var sender = item.GetProperty("sender").GetString();
                var senderKey = item.TryGetProperty("sender_key", out var rawKey) ? rawKey.GetString() : "";
                if (senderKey == localSenderKey) continue;
                // Here the support sender value is "tecnico". Anything else is shown as the
                // client.
                var label = sender == "tecnico" ? "ALREVIK" : "Cliente";
                var text = item.GetProperty("text").GetString() ?? "";
                var createdAt = item.GetProperty("created_at").GetInt64();
                Append(label, text, DateTimeOffset.FromUnixTimeSeconds(createdAt), sender != "tecnico",
                    item.GetProperty("sender_picture").GetString(),
                    sender == "tecnico" ? "technician" : "client", id, item.GetProperty("attachment"));
                if (id > latestForeign)
                    (newestLabel, newestText, latestForeign) = (label, text, id);
            }
            // Same handling as "recent", but the cursor moved here is channelId.
            foreach (var item in root.GetProperty("recent_chat").EnumerateArray())
            {
                var id = item.GetProperty("id").GetInt64();
                channelId = Math.Max(channelId, id);
                var sender = item.GetProperty("sender").GetString();
                var senderKey = item.TryGetProperty("sender_key", out var rawKey) ? rawKey.GetString() : "";
                if (senderKey == localSenderKey) continue;
                var label = sender == "tecnico" ? "ALREVIK" : "Cliente";
                var text = item.GetProperty("text").GetString() ?? "";
                var createdAt = item.GetProperty("created_at").GetInt64();
                Append(label, text, DateTimeOffset.FromUnixTimeSeconds(createdAt), sender != "tecnico",
                    item.GetProperty("sender_picture").GetString(),
                    sender == "tecnico" ? "technician" : "client", id, item.GetProperty("attachment"));
                if (id > latestChatId)
                    latestChatId = id;
            }
            if (latestChatId > 0) received?.Invoke(latestChatId);
            if (latestForeign > 0) incoming?.Invoke(latestForeign, newestLabel + ": " + newestText);
        }
        catch (Exception) { }
        finally { reading = false; }
    }

    /// <summary>
    /// Builds one bubble: a meta line, then either plain text or an attachment block. Own bubbles
    /// are tinted and indented 35 px on the left; others are indented on the right.
    /// default(JsonElement) has ValueKind Undefined, so it takes the plain-text branch.
    /// </summary>
    private void Append(string label, string text, DateTimeOffset at, bool mine, string? photo, string role, long id, JsonElement attachment)
    {
        var row = new StackPanel();
        var meta = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 7) };
        meta.Children.Add(ChatProfileView.Avatar(label, photo, 36));
        meta.Children.Add(new TextBlock { Text = label + "\n" + (role == "technician" ? "Técnico ALREVIK" : "Cliente") + " · " + at.ToString("dd/MM HH:mm"), FontSize = 11, Foreground = Brushes.SlateGray, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(meta);
        if (attachment.ValueKind is JsonValueKind.Object)
        {
            var name = attachment.GetProperty("name").GetString() ?? "Anexo";
            var image = attachment.GetProperty("kind").GetString() == "image";
            var size = attachment.GetProperty("size").GetInt64();
            // The caption is hidden when it equals the "Anexo: name" text that SendMessage
            // generates for attachment-only messages.
            if (text != "Anexo: " + name) row.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
            row.Children.Add(new TextBlock
            {
                Text = $"{name} · {Math.Max(1, (size + 1023) / 1024)} KB",
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold,
                Margin = new(0, 5, 0, 5),
            });
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            if (image)
            {
                var preview = new Button
                {
                    Content = "Ver imagem", Width = 220, Height = 144, Padding = new(4), Margin = new(0, 0, 0, 8),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Stretch,
                    ToolTip = "Abrir imagem em tamanho maior",
                };
                AutomationProperties.SetName(preview, "Abrir imagem " + name);
                preview.Click += async (_, _) => await ReadAttachment(preview, id, name, size, true);
                row.Children.Add(preview);
                // Registering the button lets LoadVisiblePreviews fill in its thumbnail once it
                // scrolls into view.
                imagePreviews.Add(new(preview, id, name, size));
            }
            var save = new Button { Content = "Salvar arquivo", Padding = new(7) };
            save.Click += async (_, _) => await ReadAttachment(save, id, name, size, false);
            actions.Children.Add(save);
            row.Children.Add(actions);
        }
        else row.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        messages.Children.Add(new Border
        {
            Child = row, Background = mine ? new SolidColorBrush(Color.FromRgb(225, 239, 251)) : Brushes.White,
            CornerRadius = new(8), Padding = new(12), Margin = new(mine ? 35 : 0, 0, mine ? 0 : 35, 10)
        });
        // More than 500 rows drops the oldest. Its preview entries are removed first so no
        // download targets a detached button.
        if (messages.Children.Count > 500)
        {
            // Keep the transcript bounded: drop the oldest row and its pending image previews.
            var oldest = messages.Children[0];
            imagePreviews.RemoveAll(preview => preview.Button.IsDescendantOf(oldest));
            messages.Children.RemoveAt(0);
        }
        transcript.ScrollToEnd();
    }

    /// <summary>
    /// Downloads thumbnails one at a time, only for buttons currently in the viewport. Each preview
    /// is removed from the list before its download, so a failure is never retried automatically.
    /// </summary>
    private async Task LoadVisiblePreviews()
    {
        if (closed || !IsVisible || loadingPreviews) return;
        loadingPreviews = true;
        try
        {
            // Layout is complete only after the loaded bubbles have been measured; then decode
            // only the image thumbnails in the viewport instead of the whole transcript.
            await Dispatcher.Yield(DispatcherPriority.ContextIdle);
            while (!closed && IsVisible)
            {
                var preview = imagePreviews.Find(candidate =>
                {
                    var button = candidate.Button;
                    if (!button.IsLoaded || button.ActualHeight <= 0 || !button.IsDescendantOf(transcript))
                        return false;
                    // A button is visible when any part of it overlaps the viewport. With a
                    // viewport height of 400, a button at top −100 with height 144 ends at 44 and
                    // counts as visible.
                    var top = button.TranslatePoint(new(0, 0), transcript).Y;
                    return top < transcript.ViewportHeight && top + button.ActualHeight > 0;
                });
                if (preview == null) break;
                imagePreviews.Remove(preview);
                try
                {
                    var data = await DownloadAttachment(preview.Id, preview.Name, preview.Size, true);
                    // The row may have been trimmed or the window closed during the await; in
                    // either case the image is dropped.
                    if (closed || !preview.Button.IsDescendantOf(transcript)) continue;
                    preview.Button.Content = new Image
                    {
                        Source = DecodeThumbnail(data),
                        Stretch = Stretch.Uniform,
                    };
                }
                catch (Exception) { }
            }
        }
        finally { loadingPreviews = false; }
    }

    /// <summary>
    /// Reads the pixel size without decoding, rewinds, then decodes with the longer side capped at
    /// 360. A 1200×800 image decodes 360 wide with its height scaled; a 300×500 image decodes 360
    /// high; a 300×300 image stays full size.
    /// </summary>
    private static BitmapImage DecodeThumbnail(byte[] data)
    {
        using var stream = new MemoryStream(data);
        var source = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default);
        var width = source.PixelWidth;
        var height = source.PixelHeight;
        stream.Position = 0;
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole stream during EndInit, so disposing the stream on return is fine.
        // Freeze makes the bitmap immutable.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        // Decode only to the thumbnail's bounds while preserving aspect ratio. Opening
        // the image still decodes the full bitmap.
        if (width >= height && width > 360) bitmap.DecodePixelWidth = 360;
        if (height > width && height > 360) bitmap.DecodePixelHeight = 360;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Null hides the chip. Any other value replaces the chip's contents.
    /// </summary>
    private void SetDraft(AttachmentDraft? value)
    {
        draft = value;
        draftPanel.Children.Clear();
        draftPanel.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible;
        if (value == null) return;
        draftPanel.Children.Add(new TextBlock { Text = value.Name, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 220, VerticalAlignment = VerticalAlignment.Center });
        var remove = new Button { Content = "Remover", Padding = new(6), Margin = new(8, 0, 0, 0) };
        // Removal is ignored during a send, because the draft is still being posted.
        remove.Click += (_, _) => { if (!writing) SetDraft(null); };
        draftPanel.Children.Add(remove);
    }

    /// <summary>
    /// Reads a chosen file fully into a draft. The kind comes from the extension alone: "Foto.JPG"
    /// becomes ".jpg", so the file is treated as an image with the 2 MiB limit.
    /// </summary>
    private async Task PickFile()
    {
        if (writing || pickingAttachment || !attach.IsEnabled) return;
        var picker = new OpenFileDialog { Title = "Anexar ao chat", CheckFileExists = true };
        if (picker.ShowDialog(this) != true) return;
        pickingAttachment = true;
        attach.IsEnabled = false;
        try
        {
            var extension = Path.GetExtension(picker.FileName).ToLowerInvariant();
            var isImage = extension is ".png" or ".jpg" or ".jpeg";
            var limit = isImage ? ImageLimit : FileLimit;
            using var input = File.OpenRead(picker.FileName);
            // Empty files are rejected along with oversized ones.
            if (input.Length is < 1 || input.Length > limit)
            {
                state.Text = isImage ? "Selecione uma imagem de até 2 MB." : "Selecione um arquivo de até 5 MB.";
                return;
            }
            // The int cast cannot overflow because the length was checked to be at most 5 MiB.
            var data = new byte[(int)input.Length];
            await input.ReadExactlyAsync(data);
            // If the window closed while the file was read, the bytes are discarded.
            if (IsLoaded) SetDraft(new(Path.GetFileName(picker.FileName), isImage ? "image" : "file", data));
        }
        catch (Exception) { state.Text = "Não foi possível ler o arquivo."; }
        finally { pickingAttachment = false; attach.IsEnabled = submit.IsEnabled; }
    }

    /// <summary>
    /// Fetches an attachment and rejects it with an IOException unless the declared size is within
    /// the limit and the returned name, kind, base64 length and decoded length all match.
    /// </summary>
    private async Task<byte[]> DownloadAttachment(long id, string name, long size, bool requireImage)
    {
        if (size is < 1 || size > (requireImage ? ImageLimit : FileLimit)) throw new IOException();
        using var response = await send(HttpMethod.Get, route + "/anexos/" + id.ToString(), null);
        var item = response.RootElement;
        var encoded = item.GetProperty("data").GetString() ?? "";
        // The base64 length must be 4·ceil(size/3): a 5-byte file needs 4·((5+2)/3) = 8
        // characters.
        if (encoded.Length != 4 * ((size + 2) / 3) ||
            item.GetProperty("name").GetString() != name ||
            (requireImage && item.GetProperty("kind").GetString() != "image"))
            throw new IOException();
        var data = Convert.FromBase64String(encoded);
        if (data.Length != size) throw new IOException();
        return data;
    }

    /// <summary>
    /// The save target is asked for before downloading, and the button is disabled during the work.
    /// Image views are opened in a modal window.
    /// </summary>
    private async Task ReadAttachment(Button action, long id, string name, long size, bool showImage)
    {
        string? destination = null;
        if (!showImage)
        {
            var save = new SaveFileDialog { FileName = Path.GetFileName(name), OverwritePrompt = true, Title = "Salvar anexo do chat" };
            if (save.ShowDialog(this) != true) return;
            destination = save.FileName;
        }
        action.IsEnabled = false;
        try
        {
            var data = await DownloadAttachment(id, name, size, showImage);
            if (!IsLoaded) return;
            if (destination != null)
            {
                // The temporary file sits in the destination folder, so the final File.Move is a
                // rename within that folder. CreateNew fails instead of overwriting an existing
                // file.
                var temporary = Path.Combine(
                    Path.GetDirectoryName(destination)!,
                    Guid.NewGuid().ToString() + ".alrevik-download");
                try
                {
                    await using (var output = new FileStream(
                        temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        await output.WriteAsync(data);
                    File.Move(temporary, destination, true);
                }
                finally { File.Delete(temporary); }
            }
            else
            {
                using var stream = new MemoryStream(data);
                // OnLoad decodes the full image now, so the stream may be disposed when this block
                // ends.
                var bitmap = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                new Window
                {
                    Owner = this, Title = name, Width = 760, Height = 600,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Content = new Image { Source = bitmap, Stretch = Stretch.Uniform },
                }.ShowDialog();
            }
        }
        catch (Exception)
        {
            if (IsLoaded) state.Text = "Não foi possível abrir este anexo.";
        }
        finally { action.IsEnabled = true; }
    }

    /// <summary>
    /// Posts the compose text and the draft, appends the result locally, advances this side's
    /// cursor, then polls. Any failure keeps the pending fields for an identical retry.
    /// </summary>
    private async Task SendMessage()
    {
        if (writing) return;
        var text = compose.Text.Trim();
        if (text.Length > PostMessageRequest.MaximumTextLength)
        {
            state.Text = "Limite de 2.000 caracteres.";
            return;
        }
        // Retry the exact failed message/attachment with the same idempotency key so a retry
        // after an uncertain response cannot duplicate it.
        var attachment = pendingText == null ? draft : pendingAttachment;
        // A message with only an attachment gets the text "Anexo: name". With no text and no
        // attachment, nothing is sent.
        var snapshot = pendingText ?? (text.Length == 0 && attachment != null ? "Anexo: " + attachment.Name : text);
        if (snapshot.Length == 0) return;
        if (pendingText == null) pendingKey = Guid.NewGuid().ToString();
        pendingText = snapshot;
        pendingAttachment = attachment;
        writing = true;
        submit.IsEnabled = false;
        state.Text = "Enviando mensagem…";
        try
        {
            using (var sent = await send(HttpMethod.Post, route + "/mensagens", new PostMessageRequest(
                snapshot, pendingKey, localUserName,
                attachment is { } outgoing
                    ? new ChatAttachmentPayload(outgoing.Name, outgoing.Kind,
                        Convert.ToBase64String(outgoing.Data), outgoing.Data.LongLength)
                    : null)))
            {
                // A response without an id is still treated as success: the form is cleared but
                // nothing is appended.
                if (sent.RootElement.TryGetProperty("id", out var messageId))
                {
                    var outgoingId = messageId.GetInt64();
                    var sentAt = sent.RootElement.GetProperty("created_at").GetInt64();
                    Append("Você", pendingText, DateTimeOffset.FromUnixTimeSeconds(sentAt), true, null,
                        clientSide ? "client" : "technician", outgoingId, default);
                    // The client's own messages come back in "recent_chat" and the technician's in
                    // "recent", so the matching cursor skips them.
                    if (clientSide) channelId = Math.Max(channelId, outgoingId);
                    else after = Math.Max(after, outgoingId);
                }
            }
            compose.Clear();
            pendingText = null;
            pendingAttachment = null;
            pendingKey = null;
            SetDraft(null);
            // This presence text is provisional; the Poll just below replaces it.
            state.Text = "Cliente presente";
            await Poll();
        }
        catch (Exception) { state.Text = "Mensagem não enviada. Confira a conexão e sua sessão."; }
        finally { writing = false; submit.IsEnabled = true; }
    }

    /// <summary>
    /// After confirmation, requests a one-time invitation and shows it in a read-only box so it can
    /// be copied.
    /// </summary>
    private async Task Invite()
    {
        if (MessageBox.Show(this, "Gerar um convite de chat para este computador? O vínculo anterior será substituído quando o novo convite for usado.", "Vincular chat", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        invitation.IsEnabled = false;
        try
        {
            using var doc = await send(HttpMethod.Post, route + "/convite", new InviteRequest());
            var panel = new StackPanel { Margin = new(20) };
            // The computer name and remote ID come from the response; the "10 minutes" text is
            // fixed in the client.
            panel.Children.Add(new TextBlock { Text = doc.RootElement.GetProperty("computer").GetString() + " · ID " + doc.RootElement.GetProperty("rustdesk_id").GetString() + "\nConvite de uso único, válido por 10 minutos.\nCole no ALREVIK Chat do cliente.", TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new TextBox { Text = doc.RootElement.GetProperty("invitation").GetString(), IsReadOnly = true, Margin = new(0, 15, 0, 0) });
            new Window { Title = "Convite de chat", Owner = this, Width = 520, Height = 220, Content = panel, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
        }
        catch (Exception)
        {
            MessageBox.Show(this, "Não foi possível gerar o convite. Confira sua sessão e a disponibilidade do chat.", "Chat ALREVIK");
        }
        finally { invitation.IsEnabled = true; }
    }
}

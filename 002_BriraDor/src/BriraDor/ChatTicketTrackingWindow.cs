/*
 * Shows the support tickets opened from this computer and the details of the one picked. When the
 * window loads, it fetches the ticket list through the injected send delegate and fills the combo
 * box with TicketOption items. Consultar then fetches that ticket's route and rebuilds the details
 * panel line by line. Changing the selection clears the old details and message. Any failed
 * request or missing required JSON property ends up as a message in the feedback text instead of
 * an exception.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;

namespace BriraDor;

internal sealed class ChatTicketTrackingWindow : Window
{
    private const string Route = "chat/cliente/chamados";
    /// <summary>
    /// Takes an HTTP method, a route relative to the server and an optional body, and returns the
    /// parsed reply; every request in this window goes through it, and each reply is disposed right
    /// after it is read.
    /// </summary>
    private readonly Func<HttpMethod, string, object?, Task<JsonDocument>> send;
    /// <summary>
    /// DisplayMemberPath makes the combo box show each TicketOption's Label text.
    /// </summary>
    private readonly ComboBox tickets = new() { MinWidth = 180, DisplayMemberPath = "Label" };
    /// <summary>
    /// Stays disabled until LoadTickets has added at least one ticket.
    /// </summary>
    private readonly Button consult = new() { Content = "Consultar", Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(8, 0, 0, 0), IsEnabled = false };
    private readonly TextBlock feedback = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10), Foreground = Brushes.SlateGray };
    private readonly StackPanel details = new();

    public ChatTicketTrackingWindow(Window owner, Func<HttpMethod, string, object?, Task<JsonDocument>> send)
    {
        this.send = send;
        Owner = owner;
        Title = "Chamados deste computador";
        Width = 520; Height = 430; MinWidth = 430; MinHeight = 300; FontSize = 14;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var layout = new DockPanel { Margin = new Thickness(18) };
        var controls = new StackPanel();
        var row = new WrapPanel();
        AutomationProperties.SetName(tickets, "Chamados deste computador");
        row.Children.Add(tickets); row.Children.Add(consult);
        controls.Children.Add(row); controls.Children.Add(feedback);
        DockPanel.SetDock(controls, Dock.Top);
        layout.Children.Add(controls);
        layout.Children.Add(new ScrollViewer { Content = details, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = layout;
        // Keeps the details of the previously consulted ticket from staying on screen beside a
        // different selection.
        tickets.SelectionChanged += (_, _) => { details.Children.Clear(); feedback.Text = ""; };
        // The list is requested only after the window is shown, so the window opens empty and
        // fills in when the reply arrives.
        Loaded += async (_, _) => await LoadTickets();
        consult.Click += async (_, _) => await LoadDetails();
    }

    private async Task LoadTickets()
    {
        try
        {
            // The reply must hold a "tickets" array whose items have "id" and "title"; if any is
            // missing, GetProperty throws and the catch below shows the error text.
            using var document = await send(HttpMethod.Get, Route, null);
            tickets.Items.Clear();
            foreach (var ticket in document.RootElement.GetProperty("tickets").EnumerateArray())
            {
                var id = ticket.GetProperty("id").GetInt32();
                var title = ticket.GetProperty("title").GetString() ?? "Sem título";
                // Status is optional in the list; a missing one or a code outside 1–6 both read
                // "Não informado".
                var status = ticket.TryGetProperty("status", out var s)?StatusText(s.GetInt32()):"Não informado";
                // Example: id 42, title "Impressora", status 2 gives "#42 — Impressora (Em
                // atendimento (atribuído))".
                tickets.Items.Add(new TicketOption(id, $"#{id} — {title} ({status})"));
            }
            tickets.IsEnabled = tickets.Items.Count>0; consult.IsEnabled = tickets.Items.Count>0;
            feedback.Text = tickets.Items.Count==0 ? "Sem chamados. Você pode abrir um pelo botão da equipe." : "Escolha um chamado para consultar o andamento.";
        }
        catch { feedback.Text = "Não foi possível carregar os chamados."; }
    }

    private async Task LoadDetails()
    {
        // With nothing selected, no request is made.
        if (tickets.SelectedItem is not TicketOption selected) return;
        try
        {
            // Example: ticket 42 is requested at chat/cliente/chamados/42, and the reply must hold
            // a "ticket" object.
            using var document = await send(HttpMethod.Get, $"{Route}/{selected.Id}", null);
            var root = document.RootElement.GetProperty("ticket"); details.Children.Clear();
            details.Children.Add(Line($"Chamado #{root.GetProperty("id").GetInt32()}", true));
            details.Children.Add(Line($"Título: {root.GetProperty("title").GetString()}"));
            // Unlike in the list, "status" is required here, and its absence sends control to the
            // catch.
            details.Children.Add(Line($"Status: {StatusText(root.GetProperty("status").GetInt32())}"));
            if (root.TryGetProperty("category",out var category)) details.Children.Add(Line($"Categoria: {category.GetString()}"));
            if (root.TryGetProperty("created_at",out var created)) details.Children.Add(Line($"Criado em: {created.GetString()}"));
            if (root.TryGetProperty("updated_at",out var updated)) details.Children.Add(Line($"Atualizado em: {updated.GetString()}"));
            // Notes count as visible only when the property exists and is true; a non-boolean
            // value makes GetBoolean throw.
            var notesVisible = root.TryGetProperty("public_notes_visible",out var visible)&&visible.GetBoolean();
            // A default JsonElement has ValueKind Undefined, so a missing notes property falls
            // through to the else branch below.
            var notes=root.TryGetProperty("public_notes_core",out var notesCore)?notesCore:default;
            details.Children.Add(Line("Notas públicas registradas pelos técnicos:", true));
            // A notes array with entries prints each "message"; otherwise the placeholder wording
            // depends on notesVisible.
            if (notes.ValueKind==JsonValueKind.Array && notes.GetArrayLength()>0) foreach (var item in notes.EnumerateArray()) details.Children.Add(Line(item.GetProperty("message").GetString()??""));
            else details.Children.Add(Line(notesVisible?"Nenhuma nota pública registrada.":"Nenhuma nota pública disponível no momento."));
        }
        catch { feedback.Text="Não foi possível consultar este chamado."; }
    }

    private static TextBlock Line(string text, bool bold=false) => new() { Text=text, TextWrapping=TextWrapping.Wrap, FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal, Margin=new Thickness(0,3,0,5) };
    private sealed record TicketOption(int Id, string Label);
    /// <summary>
    /// Codes 1 to 6 map to status labels, and any other code maps to "Não informado".
    /// </summary>
    private static string StatusText(int status)=>status switch
    {
        1=>"Novo",2=>"Em atendimento (atribuído)",3=>"Em atendimento (planejado)",
        4=>"Pendente",5=>"Solucionado",6=>"Fechado",
        _=>"Não informado"
    };
}

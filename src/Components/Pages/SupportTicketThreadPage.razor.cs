/*
 * Shows one support ticket's messages and lets the user post a reply. OnParametersSetAsync loads
 * the thread for the route's ticket id, but only when that id differs from the one already loaded,
 * and it resets the page to its loading state first. Rendering has three exclusive states: an
 * error alert, a progress bar while _thread is null, or the message list followed by the reply
 * box. SendAsync posts the trimmed reply and replaces the whole thread with the one the service
 * returns, so the list comes from the server's answer and is never appended to locally.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using IxveRo.Services.Cloud;

namespace IxveRo.Components.Pages;

/// <summary>
/// Bir destek talebinin sohbeti: mesajlar eskiden yeniye, destek ekibinin bu okumaya kadar görülmemiş yanıtları
/// "Yeni" ile işaretlenir; alttan yanıt gönderilir.
/// </summary>
[Route("/support/{TicketId:guid}")]
public class SupportTicketThreadPage : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private SupportTicketCloudService Support { get; set; } = null!;

    /// <summary>
    /// Bound from the route, whose guid constraint means only well-formed ids reach this page.
    /// </summary>
    [Parameter] public Guid TicketId { get; set; }

    /// <summary>
    /// Id of the ticket whose thread is loaded or loading. It is compared with TicketId to skip
    /// reloading when parameters are set again with the same id.
    /// </summary>
    private Guid _loadedId;
    /// <summary>
    /// _thread null with _error null means loading. A non-null _error replaces the whole body with
    /// an alert.
    /// </summary>
    private SupportTicketMessagesResponse? _thread;
    private string? _error;
    private string _reply = "";
    /// <summary>
    /// True while a send is in flight. It disables the Send button, so a second click cannot post
    /// the same reply again.
    /// </summary>
    private bool _sending;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Ticket is null until the thread loads, and it stays null when loading failed, so the
        // title and heading fall back to a fixed caption.
        var ticket = _thread?.Ticket;
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, (ticket?.Subject ?? "Destek Talebi") + " | Yardım Merkezi")));
        builder.CloseComponent();

        builder.OpenComponent<MudContainer>(3);
        builder.AddComponentParameter(4, "MaxWidth", MaxWidth.Medium);
        builder.AddComponentParameter(5, "Class", "py-6 d-flex flex-column gap-3");
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(page =>
        {
            page.OpenElement(7, "div");
            page.AddAttribute(8, "class", "d-flex align-center gap-2");
            page.OpenComponent<MudIconButton>(9);
            page.AddComponentParameter(10, "Icon", Icons.Material.Filled.ArrowBack);
            page.AddComponentParameter(11, "title", "Geri");
            page.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/support")));
            page.CloseComponent();
            page.OpenElement(13, "div");
            page.OpenElement(14, "h1");
            page.AddAttribute(15, "class", "mud-typography mud-typography-h5");
            page.AddContent(16, ticket?.Subject ?? "Destek Talebi");
            page.CloseElement();
            if (ticket is not null)
            {
                page.OpenElement(17, "div");
                page.AddAttribute(18, "class", "mud-typography mud-typography-caption");
                // Type and priority codes are turned into captions through Label, which shows the
                // raw code when no caption is listed.
                page.AddContent(19, $"{Label(SupportTicketLabels.Types, ticket.Type)} · {Label(SupportTicketLabels.Priorities, ticket.Priority)} · {SupportTicketLabels.StatusLabel(ticket.Status)}");
                page.CloseElement();
            }
            page.CloseElement();
            page.CloseElement();

            if (_error is not null)
            {
                page.OpenComponent<MudAlert>(20);
                page.AddComponentParameter(21, "Severity", Severity.Error);
                page.AddComponentParameter(22, "ChildContent", (RenderFragment)(c => c.AddContent(23, _error)));
                page.CloseComponent();
                // Returning here ends the fragment early, so on error neither the messages nor the
                // reply form are rendered.
                return;
            }
            if (_thread is null)
            {
                page.OpenComponent<MudProgressLinear>(24);
                page.AddComponentParameter(25, "Indeterminate", true);
                page.CloseComponent();
                return;
            }

            // Messages are shown in the order the service returns them; no sorting happens here.
            foreach (var message in _thread.Items)
            {
                page.OpenComponent<MudPaper>(26);
                // Keying by message id lets Blazor match existing message cards when SendAsync
                // swaps in a new thread object, instead of rebuilding every card.
                page.SetKey(message.Id);
                // Staff messages get a right margin, while the user's own messages get a left
                // margin and the primary theme colour, which gives a two-sided chat layout.
                page.AddComponentParameter(27, "Class", "nx-support-message pa-3 " + (message.IsStaff ? "mr-12" : "ml-12 mud-theme-primary"));
                page.AddComponentParameter(28, "ChildContent", (RenderFragment)(m =>
                {
                    m.OpenElement(29, "div");
                    m.AddAttribute(30, "class", "d-flex align-center gap-2 mud-typography mud-typography-caption");
                    m.AddContent(31, $"{(message.IsStaff ? message.SenderName ?? "Destek Ekibi" : "Siz")} · {message.CreatedAt.ToLocalTime():dd.MM.yyyy HH:mm}");
                    // The "Yeni" chip depends only on the IsRead flag the service sent. Showing
                    // the page does not change that flag locally.
                    if (message.IsStaff && !message.IsRead)
                    {
                        m.OpenComponent<MudChip<string>>(32);
                        m.AddComponentParameter(33, "Color", Color.Error);
                        m.AddComponentParameter(34, "Size", Size.Small);
                        m.AddComponentParameter(35, "Text", "Yeni");
                        m.CloseComponent();
                    }
                    m.CloseElement();
                    m.OpenElement(36, "div");
                    // pre-wrap keeps the line breaks and spacing typed into a message.
                    m.AddAttribute(37, "style", "white-space: pre-wrap");
                    m.AddContent(38, message.Message);
                    m.CloseElement();
                }));
                page.CloseComponent();
            }

            page.OpenComponent<MudTextField<string>>(39);
            page.AddComponentParameter(40, "Label", "Yanıtınız");
            page.AddComponentParameter(41, "Variant", Variant.Outlined);
            page.AddComponentParameter(42, "Lines", 3);
            page.AddComponentParameter(43, "Immediate", true);
            page.AddComponentParameter(44, "Value", _reply);
            page.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _reply = value));
            page.CloseComponent();
            page.OpenComponent<MudButton>(46);
            page.AddComponentParameter(47, "Variant", Variant.Filled);
            page.AddComponentParameter(48, "Color", Color.Primary);
            page.AddComponentParameter(49, "EndIcon", Icons.Material.Filled.Send);
            page.AddComponentParameter(50, "Disabled", _sending);
            page.AddComponentParameter(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SendAsync));
            page.AddComponentParameter(52, "ChildContent", (RenderFragment)(c => c.AddContent(53, "Gönder")));
            page.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// FirstOrDefault on a list of value tuples yields (null, null) when nothing matches, so Item2
    /// is null and the raw value is shown. For example, a priority code missing from the list
    /// appears unchanged.
    /// </summary>
    private static string Label(IReadOnlyList<(string, string)> labels, string value) =>
        labels.FirstOrDefault(l => l.Item1 == value).Item2 ?? value;

    /// <summary>A re-render of the layout sets the same id again; the thread is read only for a new one.</summary>
    protected override async Task OnParametersSetAsync()
    {
        if (TicketId == _loadedId)
            return;
        _loadedId = TicketId;
        // Clearing _thread and _error before the await makes the render during loading show the
        // progress bar, not the previous ticket or an old error.
        _thread = null;
        _error = null;
        // The load counts as successful only if the result is Ok and its body has Success set.
        // Otherwise the message is taken from the result's Error, then the body's Message, then a
        // fixed text.
        var r = await Support.GetThreadAsync(TicketId);
        if (r.Ok && r.Value is { Success: true } thread)
            _thread = thread;
        else
            _error = r.Error ?? r.Value?.Message ?? "Destek talebi açılamadı.";
    }

    private async Task SendAsync()
    {
        // Whitespace-only input is rejected with a warning and nothing is sent. Any other reply is
        // trimmed before sending.
        if (string.IsNullOrWhiteSpace(_reply))
        {
            Snackbar.Add("Mesaj boş olamaz.", Severity.Warning);
            return;
        }

        // Setting the flag before the await lets the render Blazor performs while the handler
        // awaits show the button as disabled.
        _sending = true;
        try
        {
            var r = await Support.SendAsync(TicketId, _reply.Trim());
            if (!r.Ok || r.Value is not { Success: true } thread)
            {
                // On failure the typed reply is kept so the user can try again. The same
                // error-text fallback as loading applies.
                Snackbar.Add(r.Error ?? r.Value?.Message ?? "Mesaj gönderilemedi.", Severity.Error);
                return;
            }
            // The service answers with the full updated thread, which replaces the shown one. The
            // reply box is cleared only after that.
            _thread = thread;
            _reply = "";
        }
        finally
        {
            // finally re-enables the button even if the send throws.
            _sending = false;
        }
    }
}

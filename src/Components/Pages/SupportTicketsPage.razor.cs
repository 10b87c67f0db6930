/*
 * Lists the user's support tickets and links each one to its thread page. OnInitializedAsync
 * fetches the list once. Until the fetch returns, _tickets is null and a progress bar shows; a
 * failed fetch sets _error instead. Each ticket card shows the subject, status label and local
 * update time, plus a chip when the ticket has unread replies. AddText is a small helper that
 * writes a styled div of plain text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using IxveRo.Services.Cloud;

namespace IxveRo.Components.Pages;

/// <summary>
/// Destek Taleplerim: buluttaki destek talepleri, en son güncellenen üstte; okunmamış yanıtı olanlar sayısıyla
/// işaretlenir. Bir talep sohbetini açar, Yeni Sohbet Başlat yeni talep sayfasına gider.
/// </summary>
[Route("/support")]
public class SupportTicketsPage : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private SupportTicketCloudService Support { get; set; } = null!;

    /// <summary>
    /// Null means not loaded yet, while an empty list means the fetch succeeded and found no
    /// tickets.
    /// </summary>
    private List<SupportTicketListItemDto>? _tickets;
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Destek Taleplerim")));
        builder.CloseComponent();

        builder.OpenComponent<MudContainer>(3);
        builder.AddComponentParameter(4, "MaxWidth", MaxWidth.Medium);
        builder.AddComponentParameter(5, "Class", "py-6 d-flex flex-column gap-3");
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(page =>
        {
            page.OpenElement(7, "div");
            page.AddAttribute(8, "class", "d-flex align-center justify-space-between");
            page.AddMarkupContent(9, "<h1 class=\"mud-typography mud-typography-h5\">Destek Taleplerim</h1>");
            page.OpenComponent<MudButton>(10);
            page.AddComponentParameter(11, "Variant", Variant.Filled);
            page.AddComponentParameter(12, "Color", Color.Primary);
            page.AddComponentParameter(13, "StartIcon", Icons.Material.Filled.Add);
            page.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/support/new")));
            page.AddComponentParameter(15, "ChildContent", (RenderFragment)(c => c.AddContent(16, "Yeni Sohbet Başlat")));
            page.CloseComponent();
            page.CloseElement();

            // States are checked in this order: error first, then loading, then an empty list,
            // then the cards.
            if (_error is not null)
            {
                page.OpenComponent<MudAlert>(17);
                page.AddComponentParameter(100, "Severity", Severity.Error);
                page.AddComponentParameter(101, "ChildContent", (RenderFragment)(c => c.AddContent(102, _error)));
                page.CloseComponent();
            }
            else if (_tickets is null)
            {
                page.OpenComponent<MudProgressLinear>(18);
                page.AddComponentParameter(19, "Indeterminate", true);
                page.CloseComponent();
            }
            else if (_tickets.Count == 0)
                AddText(page, 20, "mud-typography mud-typography-body2", "Henüz destek talebiniz yok.");
            else
            {
                // Cards follow the order the service returned, and the page does not sort them.
                foreach (var ticket in _tickets)
                {
                    page.OpenComponent<MudPaper>(21);
                    page.SetKey(ticket.Id);
                    page.AddComponentParameter(22, "Class", "nx-support-ticket pa-4 d-flex align-center gap-3 cursor-pointer");
                    // The click handler is set as an attribute on the paper, so the whole card is
                    // clickable. The "D" format gives the hyphenated id form that the thread
                    // page's guid route accepts.
                    page.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo($"/support/{ticket.Id:D}")));
                    page.AddComponentParameter(24, "ChildContent", (RenderFragment)(row =>
                    {
                        row.OpenElement(25, "div");
                        row.AddAttribute(26, "class", "flex-grow-1");
                        AddText(row, 27, "mud-typography mud-typography-subtitle1", ticket.Subject);
                        // The update time goes through ToLocalTime before it is formatted as
                        // day.month.year hours:minutes.
                        AddText(row, 28, "mud-typography mud-typography-caption",
                            SupportTicketLabels.StatusLabel(ticket.Status) + " · " + ticket.UpdatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                        row.CloseElement();
                        // A ticket with zero unread replies gets no chip. Otherwise the chip shows
                        // the count, for example 2 followed by the unread caption.
                        if (ticket.UnreadCount > 0)
                        {
                            row.OpenComponent<MudChip<string>>(29);
                            row.AddComponentParameter(30, "Color", Color.Error);
                            row.AddComponentParameter(31, "Size", Size.Small);
                            row.AddComponentParameter(32, "Text", $"{ticket.UnreadCount} okunmamış");
                            row.CloseComponent();
                        }
                    }));
                    page.CloseComponent();
                }
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Sequence numbers for the div, its class attribute and its text are offset by 100 and 200, so
    /// one call uses three distinct numbers. For example, seq 27 uses 27, 127 and 227.
    /// </summary>
    private static void AddText(RenderTreeBuilder b, int seq, string cssClass, string text)
    {
        b.OpenElement(seq, "div");
        b.AddAttribute(seq + 100, "class", cssClass);
        b.AddContent(seq + 200, text);
        b.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        var r = await Support.ListAsync();
        // Success needs both Ok on the result and Success on the body. The error text falls back
        // from the result's Error to the body's Message to a fixed caption.
        if (r.Ok && r.Value is { Success: true } list)
            _tickets = list.Items;
        else
            _error = r.Error ?? r.Value?.Message ?? "Destek talepleri alınamadı.";
    }
}

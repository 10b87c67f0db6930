/*
 * Shows today's sales in five tiles: the total, the cash share, the card share, the open-account
 * total and the number of sales. LoadAsync reads all of today's sales that are neither cancelled
 * nor returns, and sums them in memory into the fields the tiles display. It runs on first load
 * and again after ReportsDialog closes, so shift or report actions taken in the dialog appear
 * straight away.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using IxveRo.Components.Pages.SalesComponents;
using IxveRo.Data;
using IxveRo.Models;

namespace IxveRo.Components.Pages;

/// <summary>
/// Raporlar: bugünün özeti (gün sonu raporunun kuralıyla: iptal ve iade hariç, parçalı satış
/// nakit/kart payıyla); raporlar ve vardiya işlemleri ReportsDialog'da.
/// </summary>
[Route("/reports")]
public class ReportsPage : ComponentBase
{
    [Inject] private PelvaZaDbContext DbContext { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;

    /// <summary>
    /// These values start at zero, so the tiles show zero amounts until the first load completes.
    /// </summary>
    private decimal _total, _cash, _card, _account;
    private int _count;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Raporlar")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-shell pa-4");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-heading mb-3 d-flex justify-space-between align-center flex-wrap gap-2");
        builder.AddMarkupContent(6, "<div><h5 class=\"mud-typography mud-typography-h5 fw-bold\">Raporlar</h5><p class=\"mud-typography mud-typography-body2 mud-secondary-text\">Bugünün özeti, raporlar ve vardiyalar.</p></div>");
        builder.OpenComponent<MudButton>(7);
        builder.AddComponentParameter(8, "Variant", Variant.Filled);
        builder.AddComponentParameter(9, "Color", Color.Primary);
        builder.AddComponentParameter(10, "StartIcon", Icons.Material.Filled.BarChart);
        builder.AddComponentParameter(11, "Style", "text-transform: none;");
        builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenReportsAsync));
        builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Rapor Al")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "style", "display: grid; grid-template-columns: repeat(auto-fill, minmax(200px, 1fr)); gap: 12px;");
        // "C2" takes its currency symbol and separators from the current culture.
        Tile(builder, 16, "Toplam Satış", _total.ToString("C2"));
        Tile(builder, 17, "Nakit", _cash.ToString("C2"));
        Tile(builder, 18, "Kredi Kartı", _card.ToString("C2"));
        Tile(builder, 19, "Veresiye", _account.ToString("C2"));
        Tile(builder, 20, "İşlem Adedi", _count.ToString());
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The region lets every tile reuse sequence numbers 0–3 and the inner fragment's 0–6, whatever
    /// seq the caller passes.
    /// </summary>
    private static void Tile(RenderTreeBuilder builder, int seq, string label, string value)
    {
        builder.OpenRegion(seq);
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "pa-3");
        builder.AddComponentParameter(2, "Outlined", true);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudText>(0);
            b.AddComponentParameter(1, "Typo", Typo.body2);
            b.AddComponentParameter(2, "Color", Color.Secondary);
            b.AddComponentParameter(3, "ChildContent", (RenderFragment)(t => t.AddContent(0, label)));
            b.CloseComponent();
            b.OpenComponent<MudText>(4);
            b.AddComponentParameter(5, "Typo", Typo.h6);
            b.AddComponentParameter(6, "ChildContent", (RenderFragment)(t => t.AddContent(0, value)));
            b.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        // DateTime.Today is local midnight. The half-open range [today, today+1) includes a sale
        // at 00:00 today and excludes one at 00:00 tomorrow.
        var today = DateTime.Today;
        var sales = await DbContext.Sales.AsNoTracking()
            .Where(s => s.Date >= today && s.Date < today.AddDays(1) && !s.IsCancelled && !s.IsReturn)
            .ToListAsync();
        // The total covers every payment method, including meal card, which has no tile of its
        // own. For example, cash 100, card 50 and meal card 30 give a total of 180 while the
        // method tiles show 100, 50 and 0.
        _total = sales.Sum(s => s.TotalAmount);
        // A split sale adds only its stored cash part: total 150 with CashAmount 100 adds 100 here
        // and CreditCardAmount 50 to the card tile. A null part counts as 0.
        _cash = sales.Sum(s => s.PaymentMethod == PaymentMethod.Cash ? s.TotalAmount : s.PaymentMethod == PaymentMethod.Partial ? s.CashAmount ?? 0 : 0);
        _card = sales.Sum(s => s.PaymentMethod == PaymentMethod.CreditCard ? s.TotalAmount : s.PaymentMethod == PaymentMethod.Partial ? s.CreditCardAmount ?? 0 : 0);
        // Only sales paid fully on open account count here; split sales never add to this tile.
        _account = sales.Where(s => s.PaymentMethod == PaymentMethod.CreditAccount).Sum(s => s.TotalAmount);
        _count = sales.Count;
    }

    /// <summary>Diyalog kapanınca (vardiya ya da rapor sonrası) özet yeniden okunur.</summary>
    private async Task OpenReportsAsync()
    {
        var options = new DialogOptions { CloseOnEscapeKey = true, MaxWidth = MaxWidth.Small, FullWidth = true, NoHeader = true };
        // The dialog has no header and an empty title. Its result is ignored, so the summary
        // reloads whether the dialog was confirmed or cancelled.
        var dialog = await DialogService.ShowAsync<ReportsDialog>("", options);
        await dialog.Result;
        await LoadAsync();
    }
}

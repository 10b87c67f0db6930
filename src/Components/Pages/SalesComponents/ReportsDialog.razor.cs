/*
 * Shows a dialog of report and shift buttons. Each button runs one handler that reads today's
 * sales or the shift table through the injected database context, builds an HTML summary as a
 * string, and opens it in ReportResultDialog, passing the title and content as dialog parameters.
 * The Gün Sonu, X, Z and Kasa buttons all go through GenerateEndOfDayReport and differ only in the
 * title they pass. Opening a shift is refused while one is active; closing one asks for
 * confirmation, totals the shift's sales, saves them on the shift and then shows the closing
 * report. Most handlers catch errors and show them as a snackbar message.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using IxveRo.Data;
using IxveRo.Models;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Text;

namespace IxveRo.Components.Pages.SalesComponents;

/// <summary>
/// Builds its markup in C# by overriding BuildRenderTree. The dialog host supplies MudDialog, and
/// the other properties are injected services.
/// </summary>
public class ReportsDialog : ComponentBase
{
    /// <summary>
    /// Cascaded by MudBlazor's dialog host when this component is shown as a dialog. Close, and the
    /// handlers that call Close, depend on it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    /// <summary>
    /// One context instance serves every handler, so the shifts read in OpenShift and CloseShift
    /// stay tracked and SaveChangesAsync writes the changes made to them.
    /// </summary>
    [Inject] private PelvaZaDbContext DbContext { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;

    /// <summary>
    /// Sequence numbers 0 to 35 are fixed literals in source order, which the render tree diff
    /// relies on. The nested RenderFragment lambdas restart at 0 because each fragment has its own
    /// sequence space.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Shared by the seven report buttons so they look alike. The shift, list and close buttons
        // pass their own colour styles instead.
        const string reportButtonStyle = "background-color: var(--mud-palette-background); color: var(--mud-palette-text-primary); border: 1px solid var(--mud-palette-lines-default); font-weight: 500; min-height: 40px; text-transform: none;";

        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "Gutters", false);
        // Gutters is turned off above, so the horizontal padding comes from the px-6 class on the
        // wrapper div built here.
        builder.AddAttribute(2, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenElement(3, "div");
            content.AddAttribute(4, "class", "px-6 pb-2");
            content.AddAttribute(5, "style", "width: 600px; max-width: 100%;");

            content.OpenElement(6, "div");
            content.AddAttribute(7, "class", "mb-4");
            content.OpenComponent<MudText>(8);
            content.AddAttribute(9, "Typo", Typo.h5);
            content.AddAttribute(10, "Style", "font-weight: 600; color: var(--mud-palette-text-primary);");
            content.AddAttribute(11, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Raporlar")));
            content.CloseComponent();
            content.OpenComponent<MudText>(12);
            content.AddAttribute(13, "Typo", Typo.body2);
            content.AddAttribute(14, "Style", "color: var(--mud-palette-text-secondary);");
            content.AddAttribute(15, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Almak istediğiniz raporu seçin.")));
            content.CloseComponent();
            content.CloseElement();

            content.OpenElement(16, "div");
            content.AddAttribute(17, "class", "report-choice-grid mb-2");
            // Lambdas wrap GenerateEndOfDayReport so each button can pass its own title. Handlers
            // that take no arguments are passed as method groups.
            AddButton(content, 18, reportButtonStyle, false,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => GenerateEndOfDayReport("Gün Sonu Raporu")), "Gün Sonu");
            AddButton(content, 19, reportButtonStyle, false,
                EventCallback.Factory.Create<MouseEventArgs>(this, GenerateProductSalesReport), "Ürün Satış Raporu");
            AddButton(content, 20, reportButtonStyle, false,
                EventCallback.Factory.Create<MouseEventArgs>(this, GenerateDepartmentSalesReport), "Departman Satış Raporu");
            AddButton(content, 21, reportButtonStyle, false,
                EventCallback.Factory.Create<MouseEventArgs>(this, GenerateCashRegisterReport), "Kasa Raporu");
            AddButton(content, 22, reportButtonStyle, false,
                EventCallback.Factory.Create<MouseEventArgs>(this, GenerateCancelledSalesReport), "İptal Satışlar");
            AddButton(content, 23, reportButtonStyle, false,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => GenerateEndOfDayReport("X Raporu (Bilgi Fişi)")), "X raporu");
            content.CloseElement();

            // The Z report sits alone in a full-width row below the six-button grid. It still runs
            // the same end-of-day query as Gün Sonu and X.
            content.OpenElement(24, "div");
            content.AddAttribute(25, "class", "mb-2");
            AddButton(content, 26, reportButtonStyle, true,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => GenerateEndOfDayReport("Z Raporu (Gün Kapanış)")), "Z Raporu");
            content.CloseElement();

            content.OpenElement(27, "div");
            content.AddAttribute(28, "class", "report-choice-grid mb-2");
            AddButton(content, 29, "background-color: #2e7d32; color: white; font-weight: 600; min-height: 45px; text-transform: none;", false,
                EventCallback.Factory.Create<MouseEventArgs>(this, OpenShift), "Vardiya Aç");
            AddButton(content, 30, "background-color: #d87c2b; color: white; font-weight: 600; min-height: 45px; text-transform: none;", false,
                EventCallback.Factory.Create<MouseEventArgs>(this, CloseShift), "Vardiya Kapat");
            content.CloseElement();

            content.OpenElement(31, "div");
            content.AddAttribute(32, "class", "mb-4");
            AddButton(content, 33, "background-color: #475a6e; color: white; font-weight: 600; min-height: 45px; text-transform: none;", true,
                EventCallback.Factory.Create<MouseEventArgs>(this, ViewShifts), "Vardiyalar");
            content.CloseElement();

            content.OpenElement(34, "div");
            AddButton(content, 35, "background-color: #c62828; color: white; font-weight: 600; min-height: 50px; text-transform: none;", true,
                EventCallback.Factory.Create<MouseEventArgs>(this, Close), "Kapat");
            content.CloseElement();

            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps each button in a region opened at the caller's sequence number, so the inner numbers 0
    /// to 5 can repeat across buttons without colliding with the outer ones. When fullWidth is
    /// false, sequence 2 is skipped; this is allowed because sequence numbers only need to
    /// increase.
    /// </summary>
    private static void AddButton(RenderTreeBuilder builder, int sequence, string style, bool fullWidth, EventCallback<MouseEventArgs> onClick, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButton>(0);
        builder.AddAttribute(1, "Variant", Variant.Filled);
        if (fullWidth)
        {
            builder.AddAttribute(2, "FullWidth", true);
        }
        builder.AddAttribute(3, "Style", style);
        builder.AddAttribute(4, "OnClick", onClick);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(child => child.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns Ok(true) to whoever opened this dialog. OpenShift and ViewShifts also call it, so
    /// those flows end the dialog with the same success result.
    /// </summary>
    private void Close() => MudDialog.Close(DialogResult.Ok(true));

    /// <summary>
    /// Totals today's sales that are neither cancelled nor returns, split by payment method, and
    /// shows them. The title is the only thing that varies between the Gün Sonu, X, Z and Kasa
    /// variants, and nothing is written to the database.
    /// </summary>
    private async Task GenerateEndOfDayReport(string title)
    {
        try
        {
            // The window runs from local midnight up to, but not including, the next midnight.
            var today = DateTime.Today;
            var tomorrow = today.AddDays(1);

            // Cancellation is filtered in the database query. Returns are loaded and then removed
            // in memory by the next statement.
            var todaySales = await DbContext.Sales
                .Where(s => s.Date >= today && s.Date < tomorrow && !s.IsCancelled)
                .ToListAsync();

            todaySales = todaySales.Where(s => !s.IsReturn).ToList();

            decimal totalSales = todaySales.Sum(s => s.TotalAmount);
            
            // Partial sales add only their cash share here and their card share to creditSales,
            // with a null share counted as 0. Example: a Cash sale of 100 plus a Partial sale of
            // 150, split 60 cash and 90 card, give cashSales 160; creditSales gets the 90 plus any
            // card sales.
            decimal cashSales = todaySales.Where(s => s.PaymentMethod == PaymentMethod.Cash).Sum(s => s.TotalAmount) + 
                                todaySales.Where(s => s.PaymentMethod == PaymentMethod.Partial).Sum(s => s.CashAmount ?? 0);

            decimal creditSales = todaySales.Where(s => s.PaymentMethod == PaymentMethod.CreditCard).Sum(s => s.TotalAmount) + 
                                  todaySales.Where(s => s.PaymentMethod == PaymentMethod.Partial).Sum(s => s.CreditCardAmount ?? 0);
            // Only CreditAccount sales count as open account. Any payment method other than these
            // four adds to totalSales but to none of the three breakdown lines.
            decimal creditAccountSales = todaySales.Where(s => s.PaymentMethod == PaymentMethod.CreditAccount).Sum(s => s.TotalAmount);

            // POS Kırılımı
            var banks = await DbContext.Banks.ToListAsync();
            // Groups card money by BankId. A CreditCard sale adds its TotalAmount, and any other
            // sale with CreditCardAmount above 0 adds that amount. Example: a 200 card sale and a
            // Partial sale with 90 on card, both at the same bank, give that bank 290. Groups
            // whose sum is 0 are dropped.
            var creditSalesByBank = todaySales
                .Where(s => (s.CreditCardAmount > 0 || s.PaymentMethod == PaymentMethod.CreditCard))
                .GroupBy(s => s.BankId)
                .Select(g => new { 
                    BankId = g.Key, 
                    Amount = g.Sum(s => s.PaymentMethod == PaymentMethod.CreditCard ? s.TotalAmount : (s.CreditCardAmount ?? 0)) 
                })
                .Where(b => b.Amount > 0)
                .ToList();

            StringBuilder posHtml = new StringBuilder();
            foreach (var pos in creditSalesByBank)
            {
                // A BankId that matches no loaded bank, including a null one, is shown under the
                // fallback name.
                string name = banks.FirstOrDefault(x => x.Id == pos.BankId)?.Name ?? "Diğer POS";
                posHtml.AppendLine($@"
        <tr>
            <td style='padding: 2px 0 2px 20px; font-size: 0.85rem; color: #64748b;'>- {name}</td>
            <td style='text-align: right; padding: 2px 0; font-size: 0.85rem; color: #64748b;'>{pos.Amount:C2}</td>
        </tr>");
            }

            // C2 formats amounts with the current culture's currency. The date line shows the
            // current time, not the start of the report day.
            var content = $@"
<div style='text-align: center; margin-bottom: 20px;'>
    <div style='font-size: 1.1rem; font-weight: bold;'>{title.ToUpper()}</div>
    <div style='font-size: 0.9rem; color: #64748b;'>Tarih: {DateTime.Now:dd.MM.yyyy HH:mm}</div>
</div>
<table style='width: 100%; border-collapse: collapse; font-size: 1rem;'>
    <tbody>
        <tr style='border-bottom: 1px solid #cbd5e1;'>
            <td style='padding: 8px 0; font-weight: bold;'>TOPLAM SATIŞ TUTARI</td>
            <td style='text-align: right; padding: 8px 0; font-weight: bold;'>{totalSales:C2}</td>
        </tr>
        <tr>
            <td style='padding: 8px 0;'>NAKİT TAHSİLAT</td>
            <td style='text-align: right; padding: 8px 0;'>{cashSales:C2}</td>
        </tr>
        <tr>
            <td style='padding: 8px 0;'>KREDİ KARTI</td>
            <td style='text-align: right; padding: 8px 0;'>{creditSales:C2}</td>
        </tr>
{posHtml.ToString()}
        <tr style='border-bottom: 1px solid #cbd5e1;'>
            <td style='padding: 8px 0;'>VERESİYE (AÇIK)</td>
            <td style='text-align: right; padding: 8px 0;'>{creditAccountSales:C2}</td>
        </tr>
        <tr>
            <td style='padding: 8px 0; font-weight: 500;'>TOPLAM İŞLEM ADEDİ</td>
            <td style='text-align: right; padding: 8px 0; font-weight: 500;'>{todaySales.Count}</td>
        </tr>
    </tbody>
</table>
<div style='text-align: center; margin-top: 25px; font-size: 0.85rem; color: #64748b; font-weight: bold;'>
    *** MALİ DEĞERİ YOKTUR ***
</div>";

            // Each key sets the ReportResultDialog parameter of the same name, so renaming either
            // side breaks the link. PreviewOptions comes from that class.
            var dialogParams = new DialogParameters
            {
                { "ReportTitle", title },
                { "ReportContent", content }
            };
            await DialogService.ShowAsync<ReportResultDialog>("", dialogParams, ReportResultDialog.PreviewOptions);
        }
        catch (Exception ex)
        {
            // Any failure in querying or building the report ends here, and the report dialog is
            // then not opened.
            Snackbar.Add("Rapor oluşturulurken hata oluştu: " + ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Lists today's sold quantities and amounts per product name, largest quantity first, followed
    /// by a grand total.
    /// </summary>
    private async Task GenerateProductSalesReport()
    {
        try
        {
            var today = DateTime.Today;
            var tomorrow = today.AddDays(1);

            // Every SaleItem whose parent sale falls on today and is neither cancelled nor returned
            // is loaded. Sale is included because the date filter and the items go
            // through it.
            var saleItems = await DbContext.SaleItems
                .Include(si => si.Sale)
                .Where(si => si.Sale.Date >= today && si.Sale.Date < tomorrow && !si.Sale.IsCancelled && !si.Sale.IsReturn)
                .ToListAsync();

            // Grouping is by the name stored on the sale item. Items with the same name fall into
            // one row even if they came from different products.
            var grouped = saleItems
                .GroupBy(si => si.ProductName)
                .Select(g => new
                {
                    ProductName = g.Key,
                    TotalQuantity = g.Sum(si => si.Quantity),
                    TotalAmount = g.Sum(si => si.TotalPrice)
                })
                .OrderByDescending(x => x.TotalQuantity)
                .ToList();

            var sb = new StringBuilder();
            sb.AppendLine($@"
<div style='text-align: center; margin-bottom: 20px;'>
    <div style='font-size: 1.1rem; font-weight: bold;'>ÜRÜN SATIŞ RAPORU</div>
    <div style='font-size: 0.9rem; color: #64748b;'>Tarih: {DateTime.Now:dd.MM.yyyy HH:mm}</div>
</div>
<table style='width: 100%; border-collapse: collapse; font-size: 0.95rem;'>
    <thead>
        <tr style='border-bottom: 2px solid #94a3b8;'>
            <th style='text-align: left; padding: 8px 0; color: #475569;'>ÜRÜN ADI</th>
            <th style='text-align: right; padding: 8px 0; color: #475569;'>MİKTAR</th>
            <th style='text-align: right; padding: 8px 0; color: #475569;'>TUTAR</th>
        </tr>
    </thead>
    <tbody>");

            // The grand total is the sum of the row amounts, so it equals the sum of TotalPrice
            // over all loaded items. With no items, the table body is empty and the total is 0.
            decimal grandTotal = 0;
            foreach (var item in grouped)
            {
                sb.AppendLine($@"
        <tr style='border-bottom: 1px solid #e2e8f0;'>
            <td style='padding: 8px 0;'>{item.ProductName}</td>
            <td style='text-align: right; padding: 8px 0;'>{item.TotalQuantity:N2}</td>
            <td style='text-align: right; padding: 8px 0;'>{item.TotalAmount:C2}</td>
        </tr>");
                grandTotal += item.TotalAmount;
            }

            sb.AppendLine($@"
    </tbody>
    <tfoot>
        <tr style='border-top: 2px solid #94a3b8; font-weight: bold; font-size: 1.05rem;'>
            <td colspan='2' style='padding: 12px 0;'>GENEL TOPLAM</td>
            <td style='text-align: right; padding: 12px 0;'>{grandTotal:C2}</td>
        </tr>
    </tfoot>
</table>
<div style='text-align: center; margin-top: 25px; font-size: 0.85rem; color: #64748b; font-weight: bold;'>
    *** MALİ DEĞERİ YOKTUR ***
</div>");

            var dialogParams = new DialogParameters
            {
                { "ReportTitle", "Ürün Satış Raporu" },
                { "ReportContent", sb.ToString() }
            };
            await DialogService.ShowAsync<ReportResultDialog>("", dialogParams, ReportResultDialog.PreviewOptions);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Ürün Satış Raporu oluşturulurken hata: " + ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Uses the same day window and filters as the product report, but groups by the product's
    /// group name and sorts by amount, largest first.
    /// </summary>
    private async Task GenerateDepartmentSalesReport()
    {
        try
        {
            var today = DateTime.Today;
            var tomorrow = today.AddDays(1);

            // Product and its Group are included so the group name is loaded with the items. Items
            // whose product or group is null land in the fallback group.
            var saleItems = await DbContext.SaleItems
                .Include(si => si.Sale)
                .Include(si => si.Product)
                .ThenInclude(p => p.Group)
                .Where(si => si.Sale.Date >= today && si.Sale.Date < tomorrow && !si.Sale.IsCancelled && !si.Sale.IsReturn)
                .ToListAsync();

            var grouped = saleItems
                .GroupBy(si => si.Product?.Group?.Name ?? "Diğer (Grupsuz)")
                .Select(g => new
                {
                    GroupName = g.Key,
                    TotalQuantity = g.Sum(si => si.Quantity),
                    TotalAmount = g.Sum(si => si.TotalPrice)
                })
                .OrderByDescending(x => x.TotalAmount)
                .ToList();

            var sb = new StringBuilder();
            sb.AppendLine($@"
<div style='text-align: center; margin-bottom: 20px;'>
    <div style='font-size: 1.1rem; font-weight: bold;'>DEPARTMAN SATIŞ RAPORU</div>
    <div style='font-size: 0.9rem; color: #64748b;'>Tarih: {DateTime.Now:dd.MM.yyyy HH:mm}</div>
</div>
<table style='width: 100%; border-collapse: collapse; font-size: 0.95rem;'>
    <thead>
        <tr style='border-bottom: 2px solid #94a3b8;'>
            <th style='text-align: left; padding: 8px 0; color: #475569;'>DEPARTMAN</th>
            <th style='text-align: right; padding: 8px 0; color: #475569;'>MİKTAR</th>
            <th style='text-align: right; padding: 8px 0; color: #475569;'>TUTAR</th>
        </tr>
    </thead>
    <tbody>");

            // As in the product report, the footer total is accumulated from the rows, so it
            // matches the sum of the TUTAR column.
            decimal grandTotal = 0;
            foreach (var item in grouped)
            {
                sb.AppendLine($@"
        <tr style='border-bottom: 1px solid #e2e8f0;'>
            <td style='padding: 8px 0;'>{item.GroupName}</td>
            <td style='text-align: right; padding: 8px 0;'>{item.TotalQuantity:N2}</td>
            <td style='text-align: right; padding: 8px 0;'>{item.TotalAmount:C2}</td>
        </tr>");
                grandTotal += item.TotalAmount;
            }

            sb.AppendLine($@"
    </tbody>
    <tfoot>
        <tr style='border-top: 2px solid #94a3b8; font-weight: bold; font-size: 1.05rem;'>
            <td colspan='2' style='padding: 12px 0;'>GENEL TOPLAM</td>
            <td style='text-align: right; padding: 12px 0;'>{grandTotal:C2}</td>
        </tr>
    </tfoot>
</table>
<div style='text-align: center; margin-top: 25px; font-size: 0.85rem; color: #64748b; font-weight: bold;'>
    *** MALİ DEĞERİ YOKTUR ***
</div>");

            var dialogParams = new DialogParameters
            {
                { "ReportTitle", "Departman Satış Raporu" },
                { "ReportContent", sb.ToString() }
            };
            await DialogService.ShowAsync<ReportResultDialog>("", dialogParams, ReportResultDialog.PreviewOptions);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Departman Raporu hatası: " + ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Shows the end-of-day report under the title Kasa Raporu; there is no separate query for it.
    /// </summary>
    private async Task GenerateCashRegisterReport()
    {
        // En iyi davranış: Gün sonu raporu basarken içinde kasadaki tüm tahsilatları gösterir.
        await GenerateEndOfDayReport("Kasa Raporu");
    }

    private async Task GenerateCancelledSalesReport()
    {
        // Today's cancelled and returned sales; with none, the fixed text below is shown.
        var today = DateTime.Today;
        // AsNoTracking fits because these rows are only read. The upper date bound is computed
        // inside the query expression rather than held in a separate variable.
        var rows = await DbContext.Sales.AsNoTracking()
            .Where(s => s.Date >= today && s.Date < today.AddDays(1) && (s.IsCancelled || s.IsReturn))
            .OrderBy(s => s.Date).ToListAsync();
        // Each row shows the Id padded to six digits, the time, and İptal or İade; a sale that is
        // both cancelled and returned shows as İptal. Example: Id 42 appears as 000042. The TOPLAM
        // line counts rows and sums TotalAmount over both kinds.
        var list = string.Concat(rows.Select(s => $"<div class='d-flex justify-space-between mb-1'><span>{s.Id:D6} {s.Date:HH:mm} {(s.IsCancelled ? "İptal" : "İade")}</span><span>{s.TotalAmount:C2}</span></div>"))
            + $"<div class='d-flex justify-space-between mt-2' style='font-weight: bold;'><span>TOPLAM ({rows.Count})</span><span>{rows.Sum(s => s.TotalAmount):C2}</span></div>";
        var sb = new StringBuilder();
        // The built list is used only when at least one row exists. Otherwise the fixed message
        // takes its place.
        sb.AppendLine($@"
<div style='text-align: center; margin-bottom: 20px;'>
    <div style='font-size: 1.1rem; font-weight: bold;'>İPTAL SATIŞLAR</div>
    <div style='font-size: 0.9rem; color: #64748b;'>Tarih: {DateTime.Now:dd.MM.yyyy HH:mm}</div>
</div>
{(rows.Count > 0 ? list : @"<div style='text-align: center; padding: 20px; font-size: 1rem;'>
    Bugün iptal edilen bir satış bulunmamaktadır.
</div>")}
<div style='text-align: center; margin-top: 25px; font-size: 0.85rem; color: #64748b; font-weight: bold;'>
    *** MALİ DEĞERİ YOKTUR ***
</div>");
        var dialogParams = new DialogParameters
        {
            { "ReportTitle", "İptal Satışlar" },
            { "ReportContent", sb.ToString() }
        };
        await DialogService.ShowAsync<ReportResultDialog>("", dialogParams, ReportResultDialog.PreviewOptions);
    }

    /// <summary>
    /// Creates a new active shift only when none is active. On success it shows the shift code in a
    /// message box and closes this dialog.
    /// </summary>
    private async Task OpenShift()
    {
        try
        {
            // Any active shift blocks opening. The warning returns before anything is added to the
            // context.
            var activeShift = await DbContext.Shifts.FirstOrDefaultAsync(s => s.IsActive);
            if (activeShift != null)
            {
                Snackbar.Add("Zaten açık bir vardiya var!", Severity.Warning);
                return;
            }

            var newShift = new Shift
            {
                StartTime = DateTime.Now,
                IsActive = true
            };

            DbContext.Shifts.Add(newShift);
            // The code built next reads newShift.Id, so it is built only after the save.
            await DbContext.SaveChangesAsync();

            // The date part uses the current time and the Id is padded to four digits; for
            // example, Id 7 gives a code ending in -0007.
            string shiftCode = $"VRD-{DateTime.Now:yyyyMMdd}-{newShift.Id:D4}";

            await DialogService.ShowMessageBoxAsync(
                "Vardiya Aç", 
                $"Vardiya açıldı.\n{shiftCode}\n{DateTime.Now:dd.MM.yyyy HH:mm}", 
                "Tamam");

            // Runs once the user dismisses the message box, ending this dialog with Ok(true).
            Close();
        }
        catch (Exception ex)
        {
            Snackbar.Add("Vardiya açılırken hata oluştu: " + ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Closes the active shift after the user confirms: it totals the shift's sales, stores the
    /// totals on the shift, saves, and then shows the closing report.
    /// </summary>
    private async Task CloseShift()
    {
        try
        {
            var activeShift = await DbContext.Shifts.FirstOrDefaultAsync(s => s.IsActive);
            if (activeShift == null)
            {
                Snackbar.Add("Kapatılacak açık bir vardiya yok!", Severity.Warning);
                return;
            }

            // Takes the date part from StartTime, while OpenShift used the current time when it
            // built the code.
            string shiftCode = $"VRD-{activeShift.StartTime:yyyyMMdd}-{activeShift.Id:D4}";
            // BackdropClick is off, so only Escape or the confirm dialog's own actions end the
            // confirmation.
            var options = new DialogOptions { CloseOnEscapeKey = true, MaxWidth = MaxWidth.Small, BackdropClick = false };
            var parameters = new DialogParameters { { "ShiftCode", shiftCode } };
            
            var confirmDialog = await DialogService.ShowAsync<ShiftCloseConfirmDialog>("", parameters, options);
            var result = await confirmDialog.Result;
            // A canceled confirmation returns here and leaves the shift active and unchanged.
            if (result.Canceled) return;

            // Sales are picked by ShiftId, with no date window; cancelled and returned sales are
            // left out, as on ShiftsPage.
            var shiftSales = await DbContext.Sales.Where(s => s.ShiftId == activeShift.Id && !s.IsCancelled && !s.IsReturn).ToListAsync();
            // Every sale's CashAmount is summed, with null counted as 0, and Cash sales also add
            // their TotalAmount. creditSales is built the same way from CreditCardAmount and
            // CreditCard sales. Example: a Cash sale of 100 with no CashAmount plus a Partial sale
            // with CashAmount 60 give cashSales 160.
            decimal cashSales = shiftSales.Sum(s => s.CashAmount ?? 0) + shiftSales.Where(s => s.PaymentMethod == PaymentMethod.Cash).Sum(s => s.TotalAmount);
            decimal creditSales = shiftSales.Sum(s => s.CreditCardAmount ?? 0) + shiftSales.Where(s => s.PaymentMethod == PaymentMethod.CreditCard).Sum(s => s.TotalAmount);
            decimal creditAccountSales = shiftSales.Where(s => s.PaymentMethod == PaymentMethod.CreditAccount).Sum(s => s.TotalAmount);
            // The total is the sum of the three parts, not of TotalAmount, so sales with any other
            // payment method add nothing to it.
            decimal totalSales = cashSales + creditSales + creditAccountSales;

            // These fields are set on the tracked shift and written by the next SaveChangesAsync.
            // creditAccountSales appears in the report but is not stored on the shift.
            activeShift.EndTime = DateTime.Now;
            activeShift.IsActive = false;
            activeShift.TotalSales = totalSales;
            activeShift.CashSales = cashSales;
            activeShift.CreditSales = creditSales;
            
            await DbContext.SaveChangesAsync();

            // The report is built only after the save has succeeded and shows the EndTime that was
            // just set.
            var content = $@"
<div style='text-align: center; margin-bottom: 20px;'>
    <div style='font-size: 1.1rem; font-weight: bold;'>VARDIYA KAPANIŞ (Z) RAPORU</div>
    <div style='font-size: 0.9rem; color: #64748b;'>Açılış: {activeShift.StartTime:dd.MM.yyyy HH:mm}</div>
    <div style='font-size: 0.9rem; color: #64748b;'>Kapanış: {activeShift.EndTime:dd.MM.yyyy HH:mm}</div>
</div>
<table style='width: 100%; border-collapse: collapse; font-size: 1rem;'>
    <tbody>
        <tr style='border-bottom: 1px solid #cbd5e1;'>
            <td style='padding: 8px 0; font-weight: bold;'>TOPLAM SATIŞ</td>
            <td style='text-align: right; padding: 8px 0; font-weight: bold;'>{totalSales:C2}</td>
        </tr>
        <tr>
            <td style='padding: 8px 0;'>NAKİT TAHSİLAT</td>
            <td style='text-align: right; padding: 8px 0;'>{cashSales:C2}</td>
        </tr>
        <tr>
            <td style='padding: 8px 0;'>KREDİ KARTI</td>
            <td style='text-align: right; padding: 8px 0;'>{creditSales:C2}</td>
        </tr>
        <tr style='border-bottom: 1px solid #cbd5e1;'>
            <td style='padding: 8px 0;'>VERESİYE (AÇIK)</td>
            <td style='text-align: right; padding: 8px 0;'>{creditAccountSales:C2}</td>
        </tr>
        <tr>
            <td style='padding: 8px 0; font-weight: 500;'>TOPLAM İŞLEM ADEDİ</td>
            <td style='text-align: right; padding: 8px 0; font-weight: 500;'>{shiftSales.Count}</td>
        </tr>
    </tbody>
</table>
<div style='text-align: center; margin-top: 25px; font-size: 0.85rem; color: #64748b; font-weight: bold;'>
    *** MALİ DEĞERİ YOKTUR ***
</div>";
            var dialogParams = new DialogParameters
            {
                { "ReportTitle", "Vardiya Kapanış Raporu" },
                { "ReportContent", content }
            };
            await DialogService.ShowAsync<ReportResultDialog>("", dialogParams, ReportResultDialog.PreviewOptions);

            // ShowAsync is awaited but not its Result, so this message appears while the report
            // dialog is still open.
            Snackbar.Add("Vardiya başarıyla kapatıldı.", Severity.Success);
        }
        catch (Exception ex)
        {
            // A failed save also lands here, in which case the report dialog is not shown.
            Snackbar.Add("Vardiya kapatılırken hata: " + ex.Message, Severity.Error);
        }
    }


    /// <summary>
    /// Closes this dialog first and then navigates to the shifts page.
    /// </summary>
    private void ViewShifts()
    {
        Close();
        Nav.NavigateTo("/shifts");
    }
}

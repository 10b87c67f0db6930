/*
 * Loads one sale, with its items and customer, when the dialog initializes, then hands printing
 * and PDF export to browser-side JavaScript functions keyed by that sale's id. The cascaded dialog
 * instance closes the dialog on cancel.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using MudBlazor;
using IxveRo.Data;
using IxveRo.Models;

namespace IxveRo.Components.Pages.SalesComponents;

public partial class ReceiptCopyDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter]
    public int SaleId { get; set; }

    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private PelvaZaDbContext DbContext { get; set; } = null!;

    [Parameter]
    public string StampLabel { get; set; } = "FİŞ KOPYASI";

    private Sale _sale = null!;
    private bool _isLoading = true;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // AsNoTracking keeps the context from tracking the loaded sale, since this code only
            // reads it.
            _sale = await DbContext.Sales
                .Include(s => s.SaleItems)
                .Include(s => s.Customer)
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id == SaleId);
        }
        catch (Exception)
        {
            Snackbar.Add("Fiş yüklenirken hata oluştu.", Severity.Error);
        }
        finally
        {
            // Runs in finally so the loading flag clears whether the query succeeds or throws.
            _isLoading = false;
        }
    }

    private async Task Print()
    {
        Snackbar.Add("Yazdırılıyor...", Severity.Info);
        // Passes the literal "receipt" and the loaded sale's id as the two arguments to the
        // JavaScript function.
        await JSRuntime.InvokeVoidAsync("melvotroThermalPrint", "receipt", _sale.Id);
    }

    private async Task ExportToPdf()
    {
        Snackbar.Add("PDF olarak oluşturuluyor...", Severity.Info);
        await JSRuntime.InvokeVoidAsync("melvotroThermalPdf", "receipt", _sale.Id);
    }

    private void Cancel() => MudDialog.Cancel();
}

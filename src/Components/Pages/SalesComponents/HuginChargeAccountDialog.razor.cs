/*
 * Builds a dialog that lets the user pick a customer, looks up that customer's latest
 * credit-account sale to use as the statement, and sends a charge-account slip to the cash
 * register. Picking a customer runs PickCustomerAsync, which sets the customer and amount and then
 * calls LoadStatementAsync to fill the statement fields. The render tree reads those same fields
 * to show the statement alert and to enable the print button. PrintAsync checks the code, name and
 * amount, builds the request from the shared fields, and closes the dialog with the device result
 * only when the device reports success. MealSlip changes the texts and the default footer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using IxveRo.Data;
using IxveRo.Models;
using IxveRo.Services.Payment;
using IxveRo.Services.Payment.Hugin;

namespace IxveRo.Components.Pages.SalesComponents;

public class HuginChargeAccountDialog : ComponentBase
{
    /// <summary>
    /// SVG path markup passed as the picker button's StartIcon; MudBlazor renders it inside its own
    /// svg element.
    /// </summary>
    private const string PersonSearchIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><circle cx=\"10\" cy=\"8\" r=\"4\"/><path d=\"M10.35,14.01C7.62,13.91,2,15.27,2,18v2h9.54C9.07,17.24,10.31,14.11,10.35,14.01z\"/><path d=\"M19.43,18.02C19.79,17.43,20,16.74,20,16c0-2.21-1.79-4-4-4s-4,1.79-4,4c0,2.21,1.79,4,4,4c0.74,0,1.43-0.22,2.02-0.57 L20.59,22L22,20.59L19.43,18.02z M16,18c-1.1,0-2-0.9-2-2c0-1.1,0.9-2,2-2s2,0.9,2,2C18,17.1,17.1,18,16,18z\"/></g></g>";

    /// <summary>
    /// Supplied by the dialog host; when the component is rendered outside a dialog it is null, and
    /// Close and Cancel then do nothing.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    [Parameter] public bool MealSlip { get; set; }

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private IHuginPcLinkService HuginService { get; set; } = default!;
    [Inject] private ICashRegisterService CashRegisterService { get; set; } = default!;
    [Inject] private PelvaZaDbContext DbContext { get; set; } = default!;

    /// <summary>
    /// Null until a customer is picked; while null the statement alert is hidden and printing is
    /// disabled.
    /// </summary>
    private Customer? _customer;
    private decimal _amount;
    private string _footer = "YEMEK ÇEKİ TAHSİLATI";
    private string _statementCode = "";
    private DateTime _statementDate;
    /// <summary>
    /// Gates printing: the button is disabled and PrintAsync returns early while this is false.
    /// </summary>
    private bool _hasStatement;
    /// <summary>
    /// True only while PrintAsync talks to the register; it disables the print button and shows the
    /// spinner.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// The tree is written by hand, so each sequence number is a fixed literal that must stay
    /// unique and unchanged between renders for Blazor's diffing to match elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "Gutters", false);
        builder.AddAttribute(2, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenElement(3, "div");
            content.AddAttribute(4, "class", "nx-picker px-4 py-3 d-flex flex-column");
            content.AddAttribute(5, "style", "max-height: 85vh;");

            content.OpenElement(6, "div");
            content.AddAttribute(7, "class", "mb-3 flex-shrink-0");
            content.OpenComponent<MudText>(8);
            content.AddComponentParameter(9, "Typo", Typo.h6);
            content.AddComponentParameter(10, "Class", "fw-bold");
            content.AddAttribute(11, "ChildContent", (RenderFragment)(text =>
                text.AddContent(12, MealSlip ? "Yemek Kartı Bilgi Fişi" : "Cari Tahsilat Bilgi Fişi")));
            content.CloseComponent();
            content.OpenComponent<MudText>(14);
            content.AddComponentParameter(15, "Typo", Typo.body2);
            content.AddComponentParameter(16, "Color", Color.Secondary);
            content.AddAttribute(17, "ChildContent", (RenderFragment)(text =>
                text.AddContent(18, MealSlip
                    ? "Hugin CHARGE_ACCOUNT belgesi. Sahte müşteri veya ekstre üretilmez."
                    : "Gerçek cari ve veresiye ekstre belgesi gerekir. Kartlı tahsilat gönderilmez.")));
            content.CloseComponent();
            content.CloseElement();

            content.OpenElement(20, "div");
            content.AddAttribute(21, "class", "d-flex align-center justify-space-between flex-wrap gap-2 mb-3 flex-shrink-0");
            content.OpenElement(22, "div");
            content.OpenComponent<MudText>(23);
            content.AddComponentParameter(24, "Typo", Typo.subtitle2);
            content.AddComponentParameter(25, "Class", "fw-bold");
            content.AddAttribute(26, "ChildContent", (RenderFragment)(text =>
                text.AddContent(27, _customer?.Name ?? "Müşteri seçilmedi")));
            content.CloseComponent();
            content.OpenComponent<MudText>(29);
            content.AddComponentParameter(30, "Typo", Typo.button);
            content.AddComponentParameter(31, "Color", Color.Secondary);
            content.AddAttribute(32, "ChildContent", (RenderFragment)(text =>
                text.AddContent(33, string.IsNullOrWhiteSpace(_customer?.TaxNumber) ? "Vergi / TC No yok" : "VKN / TCKN: " + _customer.TaxNumber)));
            content.CloseComponent();
            content.CloseElement();
            content.OpenComponent<MudButton>(35);
            content.AddComponentParameter(36, "Variant", Variant.Outlined);
            content.AddComponentParameter(37, "Color", Color.Primary);
            content.AddComponentParameter(38, "Size", Size.Small);
            content.AddComponentParameter(39, "StartIcon", PersonSearchIcon);
            content.AddComponentParameter(40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PickCustomerAsync));
            content.AddComponentParameter(41, "Style", "text-transform: none;");
            content.AddAttribute(42, "ChildContent", (RenderFragment)(text => text.AddContent(43, "Müşteri Seç")));
            content.CloseComponent();
            content.CloseElement();

            // The alert appears only after a pick: Info severity with the statement code and date
            // when a statement was found, Warning otherwise.
            if (_customer != null)
            {
                content.OpenComponent<MudAlert>(44);
                content.AddComponentParameter(45, "Severity", _hasStatement ? Severity.Info : Severity.Warning);
                content.AddComponentParameter(46, "Dense", true);
                content.AddComponentParameter(47, "Class", "mb-3 flex-shrink-0");
                content.AddAttribute(48, "ChildContent", (RenderFragment)(alert =>
                {
                    if (_hasStatement)
                    {
                        alert.OpenElement(49, "span");
                        alert.AddContent(50, "Ekstre: ");
                        alert.AddContent(51, _statementCode);
                        alert.AddContent(52, " — ");
                        alert.AddContent(53, _statementDate.ToString("dd.MM.yyyy"));
                        alert.CloseElement();
                        return;
                    }
                    alert.AddMarkupContent(54, "<span>Bu müşterinin gerçek veresiye ekstre belgesi yok. Sahte ekstre üretilmedi.</span>");
                }));
                content.CloseComponent();
            }

            content.OpenComponent<MudNumericField<decimal>>(55);
            content.AddComponentParameter(56, "Label", "Tutar");
            content.AddComponentParameter(57, "Format", "N2");
            content.AddComponentParameter(58, "Step", 0.01m);
            content.AddComponentParameter(59, "Variant", Variant.Outlined);
            content.AddComponentParameter(60, "Margin", Margin.Dense);
            content.AddComponentParameter(61, "Class", "mb-3");
            content.AddComponentParameter(62, "Adornment", Adornment.Start);
            content.AddComponentParameter(63, "AdornmentText", "₺");
            content.AddComponentParameter(64, "Value", _amount);
            // Writes the edited value back into _amount; because the callback targets this
            // component, the dialog re-renders and PrintAsync later reads the new value.
            content.AddComponentParameter(65, "ValueChanged", EventCallback.Factory.Create<decimal>(this, (decimal value) => { _amount = value; }));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(67);
            content.AddComponentParameter(68, "Label", MealSlip ? "Kuruluş / Dipnot" : "Dipnot");
            content.AddComponentParameter(69, "Variant", Variant.Outlined);
            content.AddComponentParameter(70, "Margin", Margin.Dense);
            content.AddComponentParameter(71, "Class", "mb-3");
            content.AddComponentParameter(72, "HelperText", "Cihaza footerNotes olarak gönderilir.");
            content.AddComponentParameter(73, "Value", _footer);
            content.AddComponentParameter(74, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { _footer = value; }));
            content.CloseComponent();

            content.OpenElement(76, "div");
            content.AddAttribute(77, "class", "d-flex justify-end flex-wrap gap-2 flex-shrink-0");
            content.OpenComponent<MudButton>(78);
            content.AddComponentParameter(79, "Variant", Variant.Text);
            content.AddComponentParameter(80, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            content.AddComponentParameter(81, "Style", "text-transform: none;");
            content.AddAttribute(82, "ChildContent", (RenderFragment)(text => text.AddContent(83, "Vazgeç")));
            content.CloseComponent();
            content.OpenComponent<MudButton>(85);
            content.AddComponentParameter(86, "Variant", Variant.Filled);
            content.AddComponentParameter(87, "Color", Color.Primary);
            // The button is enabled only when nothing is printing, a customer is set and a
            // statement was found, matching the first guard in PrintAsync.
            content.AddComponentParameter(88, "Disabled", _busy || _customer == null || !_hasStatement);
            content.AddComponentParameter(89, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintAsync));
            content.AddComponentParameter(90, "Style", "text-transform: none;");
            content.AddAttribute(91, "ChildContent", (RenderFragment)(button =>
            {
                if (_busy)
                {
                    button.OpenComponent<MudProgressCircular>(92);
                    button.AddComponentParameter(93, "Size", Size.Small);
                    button.AddComponentParameter(94, "Indeterminate", true);
                    button.AddComponentParameter(95, "Class", "mr-2");
                    button.CloseComponent();
                }
                button.AddContent(96, "Yazdır");
            }));
            content.CloseComponent();
            content.CloseElement();

            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs after parameters are set, so MealSlip is known here; the field initializer keeps the
    /// meal-slip footer, and the footer is replaced only for an account collection.
    /// </summary>
    protected override void OnInitialized()
    {
        if (!MealSlip) _footer = "CARİ TAHSİLAT";
    }

    /// <summary>
    /// Opens the customer picker and waits for it to close; a cancel, a null result or data that is
    /// not a Customer leaves the current selection unchanged.
    /// </summary>
    private async Task PickCustomerAsync()
    {
        var result = await (await DialogService.ShowAsync<CustomerSelectionDialog>("",
            new DialogOptions { CloseOnEscapeKey = true, MaxWidth = MaxWidth.Small, NoHeader = true })).Result;
        if (result == null || result.Canceled || result.Data is not Customer customer) return;

        _customer = customer;
        // Prefills only a positive balance: a balance of 250 gives 250, while -50 or 0 gives 0,
        // which LoadStatementAsync may then replace with the sale total.
        _amount = customer.CurrentBalance > 0 ? customer.CurrentBalance : 0;
        await LoadStatementAsync();
    }

    /// <summary>
    /// Clears the statement fields first, so a customer without a credit sale never keeps the
    /// previous customer's statement.
    /// </summary>
    private async Task LoadStatementAsync()
    {
        _hasStatement = false;
        _statementCode = "";
        _statementDate = DateTime.MinValue;
        if (_customer == null) return;

        // Takes the customer's credit-account sale with the highest Id as the newest one;
        // AsNoTracking keeps the entity out of the context's change tracker.
        var sale = await DbContext.Sales.AsNoTracking()
            .Where(s => s.CustomerId == _customer.Id && s.PaymentMethod == PaymentMethod.CreditAccount)
            .OrderByDescending(s => s.Id)
            .FirstOrDefaultAsync();
        if (sale == null || sale.Id <= 0) return;

        // The sale Id becomes the statement code in invariant culture, e.g. Id 345 gives "345"
        // with no group separators.
        _statementCode = sale.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A sale with a default date falls back to the current time, so the date is always later
        // than MinValue after this line.
        _statementDate = sale.Date == default ? DateTime.Now : sale.Date;
        // Because the code is non-empty and the date is set, this comes out true whenever a sale
        // with a positive Id was found.
        _hasStatement = !string.IsNullOrWhiteSpace(_statementCode) && _statementDate > DateTime.MinValue;
        // The sale total is used only when the amount is not already positive, so a positive
        // balance from the picker wins over it.
        if (_amount <= 0 && sale.TotalAmount > 0) _amount = sale.TotalAmount;
    }

    /// <summary>
    /// Checks run in order (customer code, name, amount), and each failure shows a warning and
    /// returns before anything is sent to the device.
    /// </summary>
    private async Task PrintAsync()
    {
        if (_customer == null || !_hasStatement) return;
        // The customer code prefers CariKodu, then TaxNumber, then Phone; e.g. a blank CariKodu
        // and a TaxNumber of " 123 " gives "123".
        var customerCode = FirstReal(_customer.CariKodu, _customer.TaxNumber, _customer.Phone);
        if (string.IsNullOrWhiteSpace(customerCode))
        {
            Snackbar.Add("Müşterinin cari kodu veya vergi kimliği yok. Sahte kod üretilmedi.", Severity.Warning);
            return;
        }
        if (string.IsNullOrWhiteSpace(_customer.Name))
        {
            Snackbar.Add("Tahsilatta gerçek müşteri adı yok.", Severity.Warning);
            return;
        }
        if (_amount <= 0)
        {
            Snackbar.Add("Tahsilat tutarı geçersiz.", Severity.Warning);
            return;
        }

        // PrintAsync runs through an EventCallback, so the dialog re-renders at the first await
        // and shows the spinner; the finally block clears the flag on success, failure or
        // exception.
        _busy = true;
        try
        {
            var cashRegister = await CashRegisterService.GetConfigAsync(CashRegisterBrand.Hugin);
            // CollectionId comes from the customer Id and the statement code. Example: customer 12
            // with statement 345 gives "MELVOTRO-CA-12-345", so a retry for the same pair sends the
            // same id.
            var request = new HuginChargeAccountRequest
            {
                CollectionId = $"MELVOTRO-CA-{_customer.Id}-{_statementCode}",
                CustomerCode = customerCode,
                CustomerName = _customer.Name.Trim(),
                StatementCode = _statementCode,
                StatementDate = _statementDate,
                Amount = decimal.Round(_amount, 2, MidpointRounding.AwayFromZero),
                FooterNote = string.IsNullOrWhiteSpace(_footer) ? "YEMEK ÇEKİ TAHSİLATI" : _footer.Trim()
            };
            // The request rounds the amount to two places away from zero (10.005 becomes 10.01),
            // and a blank footer falls back to the initializer's text whatever MealSlip is.
            var result = await HuginService.PrintChargeAccountAsync(cashRegister, request);
            // The device's ErrorMessage is shown whenever it is set, even on success; only the
            // severity follows Success.
            Snackbar.Add(result.ErrorMessage ?? (result.Success ? "Bilgi fişi gönderildi." : "Bilgi fişi başarısız."), result.Success ? Severity.Success : Severity.Error);
            // On failure the dialog stays open with its fields intact, so the same request, with
            // the same CollectionId, can be sent again.
            if (result.Success) MudDialog?.Close(DialogResult.Ok(result));
        }
        catch (Exception ex)
        {
            Snackbar.Add("Bilgi fişi hatası: " + ex.Message, Severity.Error);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Returns the first argument that is not null or whitespace, trimmed; returns null when every
    /// argument is blank.
    /// </summary>
    private static string? FirstReal(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        return null;
    }

    private void Cancel() => MudDialog?.Cancel();
}

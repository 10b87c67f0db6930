/*
 * A dialog that records a payment against a registered customer's open account. The operator picks
 * a customer, enters an amount and chooses cash, card or split. On start it reads the
 * cash-register master settings. When a Hugin register is active, it also loads the customer's
 * latest credit-account sale as the statement and requires it before collecting. On the Hugin path
 * the collection is first printed on the register as a charge-account slip, with paper-out resume
 * and card-decline retry or cancel loops, and is saved locally only after the register reports
 * success. Without a Hugin register it is saved directly. Saving runs in a database transaction
 * that lowers the customer's balance, writes a collection row and a movement row, then asks the
 * cloud coordinator to sync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.JSInterop;
using Microsoft.Maui.Storage;
using IxveRo.Data;
using IxveRo.Models;
using IxveRo.Services.Cloud;
using IxveRo.Services.Payment;
using IxveRo.Services.Payment.Hugin;
using MudBlazor;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace IxveRo.Components.Pages.SalesComponents
{
    /// <summary>
    /// The render tree is built by hand in C#. Every state change (customer, amount, statement,
    /// busy) is read directly from the fields on the next render, and the three payment buttons
    /// share one enable rule, CanCollect.
    /// </summary>
    public class CustomerCollectionDialog : ComponentBase
    {
        /// <summary>
        /// Cascaded by the hosting MudBlazor dialog. A successful collection closes it with
        /// Ok(true), and the cancel button calls Cancel on it.
        /// </summary>
        [CascadingParameter] IMudDialogInstance MudDialog { get; set; } = default!;
        [Inject] CloudSyncCoordinator CloudCoordinator { get; set; } = default!;
        [Inject] IJSRuntime JS { get; set; } = default!;
        [Inject] ISnackbar Snackbar { get; set; } = default!;
        [Inject] IDialogService DialogService { get; set; } = default!;
        [Inject] IHuginPcLinkService HuginService { get; set; } = default!;
        [Inject] ICashRegisterService CashRegisterService { get; set; } = default!;
        /// <summary>
        /// One context instance serves every call from this dialog. SaveCollectionAsync detaches
        /// its new entries when saving fails, so a later save does not carry them along.
        /// </summary>
        [Inject] PelvaZaDbContext DbContext { get; set; } = default!;
        [Parameter] public Customer? PreselectedCustomer { get; set; }

        /// <summary>
        /// Null until a customer is preselected or picked. While null, the amount field is disabled
        /// and CanCollect is false.
        /// </summary>
        Customer? _customer;
        /// <summary>
        /// Reset to null whenever the customer changes, so an amount typed for one customer is not
        /// reused for another.
        /// </summary>
        decimal? _amount;
        /// <summary>
        /// Tabletin ondalık klavyesi nokta da verir: virgül yoksa nokta virgül gibi okunur ("7.25" = 7,25). Tek örnek
        /// kalır; her çizimde yeni bir dönüştürücü alan, yazılan metni her tuşta biçimli değerle değiştirirdi.
        /// </summary>
        static readonly MudBlazor.Utilities.Converter.Chain.ReversibleChain<decimal?, string?> AmountConverter = Conversions.From(
            (decimal? v) => v?.ToString("N2"),
            (string? s) => decimal.TryParse(s != null && !s.Contains(',') ? s.Replace('.', ',') : s, out var d) ? d : (decimal?)null);
        /// <summary>
        /// Filled by the reference capture in BuildDialogContent. It stays null until the field has
        /// rendered, which is why FocusAmountAsync checks it.
        /// </summary>
        MudNumericField<decimal?>? _amountField;
        /// <summary>
        /// Set when a customer is chosen and consumed once by OnAfterRenderAsync, so the amount
        /// field is focused after the next render rather than on every render.
        /// </summary>
        bool _focusAmountPending;
        /// <summary>
        /// The statement code, date and flag are written only by LoadStatementAsync. The flag is
        /// true only when the code is non-blank and the date is later than DateTime.MinValue.
        /// </summary>
        string _statementCode = "";
        DateTime _statementDate = DateTime.MinValue;
        bool _hasStatement;
        /// <summary>
        /// True while the register or database work is running. It makes CanCollect false, which
        /// disables all three payment buttons and blocks repeat clicks from starting a second
        /// collection.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Taken from the master settings in OnInitializedAsync. It stays false if reading those
        /// settings throws.
        /// </summary>
        bool _isPosActive;
        CashRegisterBrand _activeBrand;

        /// <summary>
        /// Inline SVG markup passed as the StartIcon of the customer-picker button.
        /// </summary>
        const string PickCustomerIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><circle cx=\"10\" cy=\"8\" r=\"4\"/><path d=\"M10.35,14.01C7.62,13.91,2,15.27,2,18v2h9.54C9.07,17.24,10.31,14.11,10.35,14.01z\"/><path d=\"M19.43,18.02C19.79,17.43,20,16.74,20,16c0-2.21-1.79-4-4-4s-4,1.79-4,4c0,2.21,1.79,4,4,4c0.74,0,1.43-0.22,2.02-0.57 L20.59,22L22,20.59L19.43,18.02z M16,18c-1.1,0-2-0.9-2-2c0-1.1,0.9-2,2-2s2,0.9,2,2C18,17.1,17.1,18,16,18z\"/></g></g>";

        /// <summary>
        /// Rendered as a raw style block right after the dialog. The rules are scoped by the
        /// hugin-collection-modal class that BuildRenderTree puts on the MudDialog. The disabled
        /// rule dims the payment buttons when CanCollect is false.
        /// </summary>
        const string DialogStyle = @"<style>
    .hugin-collection-modal {
        border-radius: 20px !important;
        background: var(--mud-palette-surface) !important;
        max-width: 440px !important;
        width: min(94vw, 440px);
        overflow: hidden;
    }
    .hugin-collection-modal .mud-dialog-content { padding: 0 !important; }
    .hugin-col-body { padding: 20px 18px 14px; text-align: center; }
    .hugin-col-title { font-weight: 800 !important; }
    .hugin-col-desc { color: var(--mud-palette-text-secondary); margin: 4px 0 14px; }
    .hugin-col-customer {
        display: flex;
        align-items: center;
        justify-content: space-between;
        gap: 10px;
        text-align: left;
        padding: 10px 12px;
        border: 1px solid var(--mud-palette-lines-default);
        border-radius: 12px;
        margin-bottom: 12px;
    }
    .hugin-col-pay { display: flex; gap: 8px; }
    .hugin-col-btn {
        flex: 1 1 0;
        min-height: 48px;
        border: none;
        border-radius: 12px;
        font-weight: 800;
        cursor: pointer;
        color: #fff;
    }
    .hugin-col-btn:disabled { opacity: 0.45; cursor: default; }
    .hugin-col-btn.cash { background: #16a34a; }
    .hugin-col-btn.card { background: #0ea5e9; }
    .hugin-col-btn.split { background: #7c3aed; }
</style>";

        /// <summary>
        /// The printed-slip path is used only when the register is enabled and its brand is Hugin.
        /// Any other enabled brand takes the local-save path.
        /// </summary>
        bool _isHuginActive => _isPosActive && _activeBrand == CashRegisterBrand.Hugin;

        /// <summary>
        /// Picks one of three texts: register disabled, Hugin active, or another brand that only
        /// records the collection locally and in the cloud.
        /// </summary>
        string ModalDescription
        {
            get
            {
                if (!_isPosActive) return "Kayıtlı müşteriden tahsilat alın.";
                if (_activeBrand == CashRegisterBrand.Hugin)
                    return "Kayıtlı müşteriden tahsilat alın. Hugin CHARGE_ACCOUNT bilgi fişi kesilir.";
                return $"Kayıtlı müşteriden tahsilat alın. ({_activeBrand} cari bilgi fişi desteklemez, tahsilat yerel ve bulut olarak kaydedilir.)";
            }
        }

        /// <summary>
        /// Example: with Hugin active, a customer chosen and an amount of 50 but no statement
        /// loaded, the result is false. With the register off, the same customer and amount give
        /// true. A null or zero amount always gives false.
        /// </summary>
        bool CanCollect => !_busy && _customer != null
                           && _amount is > 0 && (!_isHuginActive || _hasStatement);

        /// <summary>
        /// The dialog body is passed as the DialogContent render fragment. The style markup is
        /// added as a sibling after the component.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddComponentParameter(1, "Gutters", false);
            builder.AddComponentParameter(2, "Class", "hugin-collection-modal");
            builder.AddComponentParameter(3, "DialogContent", (RenderFragment)BuildDialogContent);
            builder.CloseComponent();
            builder.AddMarkupContent(4, DialogStyle);
        }

        /// <summary>
        /// Sequence numbers are fixed constants, including those inside the conditional alerts, so
        /// Blazor's diff can match elements between renders.
        /// </summary>
        void BuildDialogContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "hugin-col-body");

            builder.OpenComponent<MudText>(2);
            builder.AddComponentParameter(3, "Typo", Typo.h6);
            builder.AddComponentParameter(4, "Class", "hugin-col-title");
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Cari Tahsilat")));
            builder.CloseComponent();

            builder.OpenComponent<MudText>(6);
            builder.AddComponentParameter(7, "Typo", Typo.body2);
            builder.AddComponentParameter(8, "Class", "hugin-col-desc");
            builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(b => b.AddContent(0, ModalDescription)));
            builder.CloseComponent();

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "hugin-col-customer");
            builder.OpenElement(12, "div");

            builder.OpenComponent<MudText>(13);
            builder.AddComponentParameter(14, "Typo", Typo.subtitle2);
            builder.AddComponentParameter(15, "Class", "fw-bold");
            // Shows the customer's name, or a placeholder text while none is chosen.
            builder.AddComponentParameter(16, "ChildContent",
                (RenderFragment)(b => b.AddContent(0, _customer?.Name ?? "Müşteri seçilmedi")));
            builder.CloseComponent();

            builder.OpenComponent<MudText>(17);
            builder.AddComponentParameter(18, "Typo", Typo.caption);
            builder.AddComponentParameter(19, "Color", Color.Secondary);
            // The balance is formatted with the "C2" currency format of the current culture.
            builder.AddComponentParameter(20, "ChildContent",
                (RenderFragment)(b => b.AddContent(0, _customer == null
                    ? "Listeden bir müşteri seçin."
                    : "Cari borç: " + _customer.CurrentBalance.ToString("C2"))));
            builder.CloseComponent();

            builder.CloseElement();

            builder.OpenComponent<MudButton>(21);
            builder.AddComponentParameter(22, "Variant", Variant.Outlined);
            builder.AddComponentParameter(23, "Color", Color.Primary);
            builder.AddComponentParameter(24, "Size", Size.Small);
            builder.AddComponentParameter(25, "StartIcon", PickCustomerIcon);
            builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PickCustomerAsync));
            builder.AddComponentParameter(27, "Style", "text-transform: none; font-weight: 700;");
            builder.AddComponentParameter(28, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Müşteri Seç")));
            builder.CloseComponent();

            builder.CloseElement();

            // With Hugin active, a chosen customer without a statement gets a warning. When a
            // statement is loaded, an info line shows its code and date instead.
            if (_isHuginActive && _customer != null && !_hasStatement)
            {
                builder.OpenComponent<MudAlert>(29);
                builder.AddComponentParameter(30, "Severity", Severity.Warning);
                builder.AddComponentParameter(31, "Dense", true);
                builder.AddComponentParameter(32, "Class", "mb-3");
                builder.AddComponentParameter(33, "ChildContent",
                    (RenderFragment)(b => b.AddContent(0, "Bu müşterinin gerçek veresiye satış ekstresi yok. Sahte ekstre üretilmedi.")));
                builder.CloseComponent();
            }
            else if (_isHuginActive && _hasStatement)
            {
                builder.OpenComponent<MudAlert>(34);
                builder.AddComponentParameter(35, "Severity", Severity.Info);
                builder.AddComponentParameter(36, "Dense", true);
                builder.AddComponentParameter(37, "Class", "mb-3");
                builder.AddComponentParameter(38, "ChildContent", (RenderFragment)(b =>
                {
                    b.AddContent(0, "Ekstre: ");
                    b.AddContent(1, _statementCode);
                    b.AddContent(2, " — ");
                    b.AddContent(3, _statementDate.ToString("dd.MM.yyyy"));
                }));
                builder.CloseComponent();
            }

            // Disabled until a customer exists. Immediate makes the field push its value while the
            // user types, so the buttons' disabled state follows each keystroke. The shared
            // AmountConverter handles both comma and dot input.
            builder.OpenComponent<MudNumericField<decimal?>>(39);
            builder.AddComponentParameter(40, "Label", "Tahsil edilecek tutar");
            builder.AddComponentParameter(41, "Format", "N2");
            builder.AddComponentParameter(42, "HideSpinButtons", true);
            builder.AddComponentParameter(43, "Variant", Variant.Outlined);
            builder.AddComponentParameter(44, "Margin", Margin.Dense);
            builder.AddComponentParameter(45, "Class", "mb-3 hugin-col-amount");
            builder.AddComponentParameter(46, "Adornment", Adornment.Start);
            builder.AddComponentParameter(47, "AdornmentText", "₺");
            builder.AddComponentParameter(48, "Disabled", _customer == null);
            builder.AddComponentParameter(49, "Immediate", true);
            builder.AddComponentParameter(50, "InputMode", InputMode.@decimal);
            builder.AddComponentParameter(51, "Converter", AmountConverter);
            builder.AddComponentParameter(52, "Value", _amount);
            // The callback is created with this component as receiver, so Blazor re-renders the
            // dialog after each change and CanCollect is evaluated again.
            builder.AddComponentParameter(53, "ValueChanged",
                EventCallback.Factory.Create<decimal?>(this, (decimal? value) => { _amount = value; }));
            // Captures the field instance that FocusAmountAsync uses to focus and select the
            // input.
            builder.AddComponentReferenceCapture(54, field => _amountField = (MudNumericField<decimal?>)field);
            builder.CloseComponent();

            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "hugin-col-pay");

            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "type", "button");
            builder.AddAttribute(59, "class", "hugin-col-btn cash");
            // All three buttons use the same CanCollect test. They differ only in the payment code
            // each one passes to CollectAsync.
            builder.AddAttribute(60, "disabled", !CanCollect);
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CollectCash));
            builder.AddContent(62, "Nakit");
            builder.CloseElement();

            builder.OpenElement(63, "button");
            builder.AddAttribute(64, "type", "button");
            builder.AddAttribute(65, "class", "hugin-col-btn card");
            builder.AddAttribute(66, "disabled", !CanCollect);
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CollectCard));
            builder.AddContent(68, "Kredi Kartı");
            builder.CloseElement();

            builder.OpenElement(69, "button");
            builder.AddAttribute(70, "type", "button");
            builder.AddAttribute(71, "class", "hugin-col-btn split");
            builder.AddAttribute(72, "disabled", !CanCollect);
            builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CollectSplit));
            builder.AddContent(74, "Parçalı");
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenComponent<MudButton>(75);
            builder.AddComponentParameter(76, "Variant", Variant.Filled);
            builder.AddComponentParameter(77, "Color", Color.Error);
            builder.AddComponentParameter(78, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddComponentParameter(79, "Class", "mt-2");
            builder.AddComponentParameter(80, "Style", "text-transform: none;");
            builder.AddComponentParameter(81, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Vazgeç")));
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// Loads the register settings before anything else, because the preselected-customer
        /// branch needs _isHuginActive to decide whether to load a statement.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                // Any exception while reading the master settings leaves the register treated as
                // disabled, and the dialog falls back to local-only saving.
                var master = await CashRegisterService.GetMasterSettingsAsync();
                _isPosActive = master.IsEnabled;
                _activeBrand = master.ActiveBrand;
            }
            catch { _isPosActive = false; }

            // A customer passed in by the caller is handled like a picked one: amount cleared,
            // focus queued, and the statement loaded when Hugin is active.
            if (PreselectedCustomer != null)
            {
                _customer = PreselectedCustomer;
                _amount = null;
                _focusAmountPending = true;
                if (_isHuginActive) await LoadStatementAsync();
            }
        }

        /// <summary>
        /// The flag is cleared before awaiting, so a render during the focus delay does not start a
        /// second focus attempt. firstRender is not used: any render after a selection can trigger
        /// the focus.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!_focusAmountPending || _customer == null)
                return;

            _focusAmountPending = false;
            await FocusAmountAsync();
        }

        /// <summary>
        /// Opens the customer selection dialog. Only a result whose Data is a Customer changes
        /// state; cancelling or any other result leaves the current customer untouched.
        /// </summary>
        async Task PickCustomerAsync()
        {
            var options = new DialogOptions { CloseOnEscapeKey = true, MaxWidth = MaxWidth.Small, NoHeader = true };
            var dialog = await DialogService.ShowAsync<IxveRo.Components.Pages.SalesComponents.CustomerSelectionDialog>("", options);
            var result = await dialog.Result;
            if (result == null || result.Canceled || result.Data is not Customer c) return;

            _customer = c;
            _amount = null;
            _focusAmountPending = true;
            if (_isHuginActive) await LoadStatementAsync();
            // Re-renders so the new customer appears. The queued focus then runs in
            // OnAfterRenderAsync after that render.
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Waits 120 ms so the field is rendered and enabled, then focuses and selects it through
        /// MudBlazor. Selection failures are ignored on their own. Every other failure, including
        /// the script call, is swallowed, so focusing can never break the dialog.
        /// </summary>
        async Task FocusAmountAsync()
        {
            try
            {
                await Task.Delay(120);
                if (_amountField != null)
                {
                    await _amountField.FocusAsync();
                    try { await _amountField.SelectAsync(); } catch { }
                }

                // The script looks up the amount input inside the modal, falling back to the
                // modal's first input. It sets a decimal keyboard mode and a
                // digits-with-one-separator pattern, then focuses without scrolling.
                await JS.InvokeVoidAsync("eval", @"(function () {
  var input = document.querySelector('.hugin-collection-modal .hugin-col-amount input');
  if (!input) input = document.querySelector('.hugin-collection-modal input');
  if (!input) return;
  input.setAttribute('inputmode', 'decimal');
  input.setAttribute('pattern', '[0-9]*[.,]?[0-9]*');
  input.focus({ preventScroll: true });
})();");
            }
            catch { }
        }

        /// <summary>
        /// Clears the previous customer's statement first, so switching customers never leaves an
        /// old statement in place. The statement is the customer's credit-account sale with the
        /// highest Id, read without tracking.
        /// </summary>
        async Task LoadStatementAsync()
        {
            _hasStatement = false;
            _statementCode = "";
            _statementDate = DateTime.MinValue;

            if (_customer == null) return;

            var sale = await DbContext.Sales.AsNoTracking()
                .Where(s => s.CustomerId == _customer.Id && s.PaymentMethod == PaymentMethod.CreditAccount)
                .OrderByDescending(s => s.Id)
                .FirstOrDefaultAsync();

            // No credit-account sale, or one with a non-positive Id, leaves _hasStatement false.
            // On Hugin that keeps CanCollect false.
            if (sale == null || sale.Id <= 0) return;

            _statementCode = sale.Id.ToString(CultureInfo.InvariantCulture);
            // A default sale date is mapped to DateTime.MinValue, which also makes _hasStatement
            // false even when a code exists.
            _statementDate = sale.Date == default ? DateTime.MinValue : sale.Date;
            _hasStatement = !string.IsNullOrWhiteSpace(_statementCode) && _statementDate > DateTime.MinValue;
        }

        /// <summary>
        /// Each button passes one fixed payment code. CollectAsync treats any code other than cash
        /// or card as split.
        /// </summary>
        Task CollectCash() => CollectAsync("NAKIT");
        Task CollectCard() => CollectAsync("KREDI_KARTI");
        Task CollectSplit() => CollectAsync("PARCALI");

        async Task CollectAsync(string odeme)
        {
            // Re-checks the same conditions as the buttons, because a click can arrive while a
            // previous collection is still marking the dialog busy.
            if (!CanCollect || _customer == null || _amount is not > 0) return;
            decimal amount = _amount.Value;

            decimal cash = 0m, card = 0m;
            if (odeme == "NAKIT") cash = amount;
            else if (odeme == "KREDI_KARTI") card = amount;
            else
            {
                // Split payments ask the partial payment dialog to divide the total between cash
                // and card. Closing it without a result abandons the collection.
                var options = new DialogOptions
                {
                    CloseOnEscapeKey = true,
                    MaxWidth = MaxWidth.Large,
                    FullWidth = true,
                    BackdropClick = false,
                    NoHeader = true
                };
                var parameters = new DialogParameters
                {
                    { "TotalAmount", amount }
                };
                var dialog = await DialogService.ShowAsync<PartialPaymentDialog>("Parçalı Ödeme", parameters, options);
                var result = await dialog.Result;
                // Only a two-element decimal array is accepted, read as cash first and card
                // second.
                if (result == null || result.Canceled || result.Data is not decimal[] amounts || amounts.Length != 2)
                    return;
                cash = amounts[0];
                card = amounts[1];

                // The parts must be non-negative, must not both be zero, and must add up to the
                // total within 0.01. Example: a total of 100 with 60 cash and 39.995 card passes
                // (off by 0.005). 60 cash and 30 card fails (off by 10).
                if (cash < 0 || card < 0 || Math.Abs(cash + card - amount) > 0.01m || (cash <= 0 && card <= 0))
                {
                    Snackbar.Add("Parçalı tahsilat tutarları toplamla eşleşmiyor.", Severity.Warning);
                    return;
                }
            }

            // The label comes from the final amounts, not the button. A split that returns 100
            // cash and 0 card is stored as "Nakit".
            string paymentType = card > 0 && cash > 0 ? "Parçalı" :
                                 card > 0 ? "Kredi Kartı" : "Nakit";
            // Customer id plus a UTC timestamp to milliseconds. It is sent to the register as the
            // collection id and used in SaveCollectionAsync to skip a second save of the same
            // collection.
            string collectionKey = $"MELVOTRO-COL-{_customer.Id}-{DateTime.UtcNow:yyyyMMddHHmmssfff}";

            if (_isHuginActive)
            {
                // Uses the first non-blank value among CariKodu, TaxNumber and Phone, trimmed.
                // With all three blank the collection stops and nothing is printed or saved.
                var customerCode = FirstReal(_customer.CariKodu, _customer.TaxNumber, _customer.Phone);
                if (string.IsNullOrWhiteSpace(customerCode))
                {
                    Snackbar.Add("Müşterinin cari kodu veya vergi kimliği yok. Sahte kod üretilmedi.", Severity.Warning);
                    return;
                }

                // Marked busy before the config lookup. If the lookup throws, the flag is reset
                // before the exception propagates, so the buttons are not stuck disabled.
                _busy = true;
                CashRegisterConfig? config;
                try { config = await CashRegisterService.GetConfigAsync(CashRegisterBrand.Hugin); }
                catch { _busy = false; throw; }
                // The register needs an IP address, and it must be paired or at least have a
                // serial number. Otherwise nothing is printed or saved.
                if (config == null || string.IsNullOrWhiteSpace(config.IpAddress) ||
                    (!config.IsPaired && string.IsNullOrWhiteSpace(config.SerialNo)))
                {
                    Snackbar.Add("Hugin yazarkasa bağlı veya eşleşmiş değil. Tahsilat kaydedilmedi.", Severity.Warning);
                    _busy = false;
                    return;
                }

                // Amounts are rounded to two decimals, half away from zero, before printing. For
                // example, 12.345 becomes 12.35.
                var request = new HuginChargeAccountRequest
                {
                    CollectionId = collectionKey,
                    CustomerCode = customerCode,
                    CustomerName = _customer.Name.Trim(),
                    StatementCode = _statementCode,
                    StatementDate = _statementDate,
                    Amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero),
                    CashAmount = decimal.Round(cash, 2, MidpointRounding.AwayFromZero),
                    CardAmount = decimal.Round(card, 2, MidpointRounding.AwayFromZero),
                    FooterNote = "CARİ TAHSİLAT"
                };

                try
                {
                    // Runs the print, including the paper and card-decline dialogs. The card flag
                    // decides whether decline handling applies.
                    var r = await RunChargeAsync(config, request, hasCard: card > 0);
                    if (!r.Success)
                    {
                        // CARD_CANCELLED comes from HandleCardDeclineAsync after the open slip was
                        // voided. It is shown as information rather than an error, and nothing is
                        // saved.
                        if (string.Equals(r.ErrorCode, "CARD_CANCELLED", StringComparison.OrdinalIgnoreCase))
                            Snackbar.Add(r.ErrorMessage ?? "Açık tahsilat fişi iptal edildi.", Severity.Info);
                        else
                            Snackbar.Add(r.ErrorMessage ?? "Cari tahsilat tamamlanamadı.", Severity.Error);
                        return;
                    }

                    // Saved only after the register reports success. Passing the document id lets
                    // SaveCollectionAsync skip a collection already stored under that register
                    // document.
                    await SaveCollectionAsync(_customer.Id, collectionKey, amount, paymentType, cash, card,
                        r.DocumentId, r.ReceiptNo);
                    // A message returned by the register takes precedence over the default success
                    // text.
                    Snackbar.Add(r.ErrorMessage ?? "Cari tahsilat kaydedildi.", Severity.Success);
                    MudDialog.Close(DialogResult.Ok(true));
                }
                catch (Exception ex)
                {
                    Snackbar.Add("Tahsilat hatası: " + ex.Message, Severity.Error);
                }
                finally { _busy = false; }
                // Stops here so the Hugin path never falls through to the local-only save below.
                return;
            }

            // Local-only path for a disabled register or a non-Hugin brand. There is no register
            // document or receipt number.
            _busy = true;
            try
            {
                await SaveCollectionAsync(_customer.Id, collectionKey, amount, paymentType, cash, card, null, null);
                Snackbar.Add("Cari tahsilat başarıyla kaydedildi.", Severity.Success);
                MudDialog.Close(DialogResult.Ok(true));
            }
            catch (Exception ex)
            {
                Snackbar.Add("Tahsilat kaydedilirken hata oluştu: " + ex.Message, Severity.Error);
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Writes the collection, updates the customer's balance and writes the matching movement
        /// in a single transaction. The caller treats an exception from here as a failed
        /// collection.
        /// </summary>
        async Task SaveCollectionAsync(
            int customerId,
            string collectionKey,
            decimal amount,
            string paymentType,
            decimal cash,
            decimal card,
            string? documentId,
            string? receiptNo)
        {
            // Disposing this transaction without a commit rolls it back, which covers both the
            // duplicate check and the writes below.
            using var tx = await DbContext.Database.BeginTransactionAsync();

            // A match on the collection key, or on a non-blank register document id, means this
            // collection is already stored. The method then commits the empty transaction and
            // returns without touching the balance, so repeating a call has no effect.
            var already = await DbContext.CustomerCollections.AsNoTracking()
                .AnyAsync(c => c.CollectionId == collectionKey
                           || (!string.IsNullOrWhiteSpace(documentId) && c.HuginDocumentId == documentId));
            if (already)
            {
                await tx.CommitAsync();
                return;
            }

            // Loaded with tracking, so the balance change below is saved with the new rows.
            var c = await DbContext.Customers
                .Where(x => x.Id == customerId)
                .FirstOrDefaultAsync();
            if (c == null)
                throw new InvalidOperationException("Müşteri kaydı bulunamadı.");
            // The context lives as long as the window; a sale saved elsewhere may have moved the stored balance.
            await DbContext.Entry(c).ReloadAsync();

            // Staff id and name come from device preferences. Blank values are stored as null.
            var personnelCloudId = Preferences.Default.Get<string>("CurrentPersonnelCloudId", string.Empty);
            var collectedBy = Preferences.Default.Get<string>("CurrentUserFullName", string.Empty);

            var collectionEntry = DbContext.CustomerCollections.Add(new CustomerCollection
            {
                CollectionId = collectionKey,
                CustomerId = c.Id,
                Date = DateTime.Now,
                TotalAmount = amount,
                PaymentType = paymentType,
                CashAmount = decimal.Round(cash, 2, MidpointRounding.AwayFromZero),
                CreditCardAmount = decimal.Round(card, 2, MidpointRounding.AwayFromZero),
                HuginDocumentId = string.IsNullOrWhiteSpace(documentId) ? null : documentId.Trim(),
                HuginReceiptNo = string.IsNullOrWhiteSpace(receiptNo) ? null : receiptNo.Trim(),
                PersonnelCloudId = string.IsNullOrWhiteSpace(personnelCloudId) ? null : personnelCloudId.Trim(),
                CollectedBy = string.IsNullOrWhiteSpace(collectedBy) ? null : collectedBy.Trim(),
                CreatedAt = DateTime.UtcNow,
                CloudSyncStatus = "Pending"
            });

            // The balance drops by the unrounded total, while the stored cash and card parts are
            // rounded. Example: a balance of 500 and a collection of 120 leave 380, which is also
            // written as the movement's Balance.
            c.CurrentBalance -= amount;
            c.UpdatedAt = DateTime.Now;

            // The movement records the collection as a credit with zero debit. Its DocumentNo is
            // the collection key, which ties the movement to the collection row.
            var movementEntry = DbContext.CustomerMovements.Add(new CustomerMovement
            {
                CustomerId = c.Id,
                Date = DateTime.Now,
                MovementType = "Tahsilat",
                DocumentNo = collectionKey,
                Description = "Cari Tahsilat (" + paymentType + ")",
                Debit = 0,
                Credit = amount,
                Balance = c.CurrentBalance,
                Source = "Local",
                CreatedAt = DateTime.UtcNow,
                CloudSyncStatus = "Pending"
            });

            // On failure the two new entries and the customer are detached, so the shared context
            // drops the pending rows and the in-memory balance change. The next load of that
            // customer reads fresh values. The exception is then rethrown to the caller.
            try
            {
                await DbContext.SaveChangesAsync();
                await tx.CommitAsync();
            }
            catch
            {
                collectionEntry.State = EntityState.Detached;
                movementEntry.State = EntityState.Detached;
                DbContext.Entry(c).State = EntityState.Detached;
                throw;
            }
            // Sync is requested only after a successful commit. Any error from the request is
            // ignored, because the rows are already stored with a Pending sync status.
            try { CloudCoordinator?.RequestSyncNow(); } catch { }
        }

        /// <summary>
        /// Shows a progress dialog bound to a shared progress state, then prints and resolves any
        /// paper-out pauses. A card decline closes this dialog and hands over to
        /// HandleCardDeclineAsync. Otherwise the state is marked complete and the method waits for
        /// the user to close the dialog before returning the result.
        /// </summary>
        async Task<HuginCompleteResult> RunChargeAsync(
            CashRegisterConfig config,
            HuginChargeAccountRequest request,
            bool hasCard)
        {
            var progress = new HuginProgressState();
            progress.SetBusy(hasCard ? "Kart Tahsilatı" : "Cari Tahsilat",
                hasCard ? "Yazarkasada kart işlemi bekleniyor..." : "Cari tahsilat bilgi fişi gönderiliyor...");

            var progressOptions = new DialogOptions
            {
                CloseOnEscapeKey = false,
                BackdropClick = false,
                CloseButton = false,
                MaxWidth = MaxWidth.Large,
                FullWidth = true,
                NoHeader = true
            };
            var progressDialog = await DialogService.ShowAsync<HuginProgressDialog>(
                "",
                new DialogParameters { { "State", progress } },
                progressOptions);

            var result = await HuginService.PrintChargeAccountAsync(config, request);
            result = await ResumeIfPaperAsync(config, result, progress);
            if (hasCard && IsCardDecline(result))
            {
                progressDialog.Close(DialogResult.Ok(false));
                return await HandleCardDeclineAsync(config, request, result);
            }

            if (result.Success)
                progress.Complete(true, result.ErrorMessage ?? "Cari tahsilat yazdırıldı.", result.ReceiptNo);
            else
                progress.Complete(false, result.ErrorMessage ?? "Cari tahsilat başarısız.", null);

            await progressDialog.Result;
            return result;
        }

        /// <summary>
        /// Loops while the result is still a card decline. Each round asks the user to cancel the
        /// open slip or retry the card on the same document. Any other choice ends the loop and
        /// returns the declined result.
        /// </summary>
        async Task<HuginCompleteResult> HandleCardDeclineAsync(
            CashRegisterConfig config,
            HuginChargeAccountRequest request,
            HuginCompleteResult result)
        {
            var options = new DialogOptions
            {
                CloseOnEscapeKey = false,
                BackdropClick = false,
                CloseButton = false,
                MaxWidth = MaxWidth.Large,
                FullWidth = true,
                NoHeader = true
            };

            while (IsCardDecline(result))
            {
                var dialog = await DialogService.ShowAsync<HuginCardDeclineDialog>("", options);
                var dialogResult = await dialog.Result;
                // A dismissed dialog or a missing result counts as an empty action, which breaks
                // out of the loop.
                var action = dialogResult?.Data as string ?? "";
                if (action == "cancel")
                {
                    var cancel = await HuginService.CancelDocumentAsync(config);
                    // A successful void is turned into a failed result with CARD_CANCELLED, so the
                    // caller shows an info message and saves nothing.
                    if (cancel.Success)
                    {
                        result.Success = false;
                        result.ErrorCode = "CARD_CANCELLED";
                        result.ErrorMessage = "Açık cari tahsilat fişi iptal edildi. Kayıt yapılmadı.";
                        return result;
                    }

                    // An uncertain void, or one reporting the card as captured, is returned as is.
                    // Any other failed void leaves the decline result unchanged, and the loop asks
                    // again.
                    if (cancel.Uncertain ||
                        string.Equals(cancel.ErrorCode, "CARD_CAPTURED", StringComparison.OrdinalIgnoreCase))
                        return cancel;
                }
                else if (action == "retry")
                {
                    var progress = new HuginProgressState();
                    progress.SetBusy("Kart Tahsilatı", "Aynı belge üzerinden yeniden kart ödemesi bekleniyor...");
                    var dlg = await DialogService.ShowAsync<HuginProgressDialog>(
                        "", new DialogParameters { { "State", progress } }, options);

                    // Prefers the document id from the last result, then the id held in the
                    // PC-link transaction store, and otherwise an empty string.
                    var docId = result.DocumentId
                                ?? HuginPcLinkTransactionStore.Current.DocumentId
                                ?? "";
                    result = await HuginService.RetryChargeAccountCardPaymentAsync(config, docId, request);
                    result = await ResumeIfPaperAsync(config, result, progress);

                    if (result.Success)
                    {
                        progress.Complete(true, result.ErrorMessage ?? "Cari tahsilat yazdırıldı.", result.ReceiptNo);
                        await dlg.Result;
                        return result;
                    }

                    // A fresh decline closes this progress dialog and repeats the loop. Any other
                    // failure is shown in the dialog and returned.
                    if (IsCardDecline(result))
                        dlg.Close(DialogResult.Ok(false));
                    else
                    {
                        progress.Complete(false, result.ErrorMessage ?? "Cari tahsilat başarısız.", null);
                        await dlg.Result;
                        return result;
                    }
                }
                else break;
            }

            return result;
        }

        /// <summary>
        /// Keeps resuming the same register document while the result asks to resume or reports
        /// PAPER_OUT. Each round asks the user to load paper. Cancelling that dialog marks the
        /// result failed and stops the loop. The caller's progress state is updated in place.
        /// </summary>
        async Task<HuginCompleteResult> ResumeIfPaperAsync(
            CashRegisterConfig config,
            HuginCompleteResult result,
            HuginProgressState progress)
        {
            while (result.NeedsResume ||
                   string.Equals(result.ErrorCode, "PAPER_OUT", StringComparison.OrdinalIgnoreCase))
            {
                progress.SetBusy("Kâğıt Bitti", "Yazarkasaya yeni kâğıt takın. Aynı tahsilat belgesi devam edecek.");
                var dialog = await DialogService.ShowAsync<HuginPaperOutDialog>("", new DialogOptions
                {
                    CloseOnEscapeKey = false,
                    BackdropClick = false,
                    MaxWidth = MaxWidth.Large,
                    FullWidth = true,
                    NoHeader = true
                });
                var choice = await dialog.Result;
                if (choice == null || choice.Canceled)
                {
                    result.Success = false;
                    result.ErrorMessage = "Kâğıt takılmadan tahsilat durduruldu. Kayıt yapılmadı.";
                    break;
                }

                progress.SetBusy("Devam Ediliyor", "Belge kaldığı yerden yazdırılıyor...");
                result = await HuginService.ResumeDocumentAsync(config, result.DocumentId ?? "");
            }

            return result;
        }

        /// <summary>
        /// Success, uncertain, timed-out and unreachable results are never treated as declines, so
        /// only a clear card refusal gets the retry or cancel choice.
        /// </summary>
        static bool IsCardDecline(HuginCompleteResult? result)
        {
            if (result == null || result.Success || result.Uncertain || result.TimedOut || result.Unreachable)
                return false;
            return result.CanRetryCardOnSameDocument || result.CardDeclined ||
                   string.Equals(result.ErrorCode, "CARD_DECLINED", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, trimmed. For example, ("", "
        /// ", " 555 ") gives "555", and all-blank input gives null.
        /// </summary>
        static string? FirstReal(params string?[] values)
        {
            foreach (var value in values)
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            return null;
        }

        /// <summary>
        /// Closes the dialog as cancelled without saving anything.
        /// </summary>
        void Cancel() => MudDialog.Cancel();
    }
}

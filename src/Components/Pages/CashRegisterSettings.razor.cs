/*
 * Edits cash-register POS settings: a master on/off switch that is saved at once, and one tab per
 * brand holding that brand's connection fields. Configs for every brand are loaded into a
 * dictionary on start, and the open tab (_tab) selects which one Brand and Config point to. Test,
 * pair and test-receipt buttons run through RunAsync, which writes the outcome into the open
 * config's status message and sets a shared success flag for its colour. Saving makes the open
 * tab's brand the active one and stores only that tab's config, together with any test and pairing
 * results.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using IxveRo.Models;
using IxveRo.Services.Payment;
using IxveRo.Services.Payment.Hugin;
using IxveRo.Services.Payment.Pavo;
using IxveRo.Services.Payment.ProPay;

namespace IxveRo.Components.Pages;

/// <summary>
/// Yazarkasa POS: Yazarkasa Kullanımı Etkin anahtarı, marka başına bir sekme (IP, port ve markanın alanları),
/// Bağlantı Testi / Eşleştir ve Ayarları Kaydet. Kaydedilen sekmenin markası etkin marka olur. Test ve eşleştirme
/// sonuçları (seri no, eşleşme) kayıtla birlikte saklanır. Ödeal için bağlantı testi yoktur; yalnız ayarları saklanır.
/// </summary>
[Route("/cash-register")]
public class CashRegisterSettings : ComponentBase
{
    [Inject] private ICashRegisterService CashRegister { get; set; } = default!;
    [Inject] private IHuginPcLinkService Hugin { get; set; } = default!;
    [Inject] private IPavoRestService Pavo { get; set; } = default!;
    [Inject] private IProPayService ProPay { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    /// <summary>
    /// The array order is the tab order; _tab indexes into it, and Brand and Config are derived
    /// from that index.
    /// </summary>
    private static readonly (CashRegisterBrand Brand, string Text)[] Brands =
        [(CashRegisterBrand.Hugin, "Hugin"), (CashRegisterBrand.Pavo, "PAVO"), (CashRegisterBrand.ProPay, "ProPay"), (CashRegisterBrand.Odeal, "Ödeal")];

    /// <summary>
    /// One config per brand, filled in OnInitializedAsync; form edits and test results change these
    /// objects in place until saved.
    /// </summary>
    private readonly Dictionary<CashRegisterBrand, CashRegisterConfig> _configs = new();
    /// <summary>
    /// Gates rendering, so Config and the dictionary lookups never run before every brand is
    /// loaded.
    /// </summary>
    private bool _loaded;
    private bool _enabled;
    private int _tab;
    /// <summary>
    /// The API key of the brand in the first BrandPanel branch; it is kept outside the config and
    /// passed separately to SaveConfigAsync.
    /// </summary>
    private string _secret = "";
    /// <summary>
    /// Read by every button rendered by this page; true while an operation runs.
    /// </summary>
    private bool _busy;
    /// <summary>Son test / eşleştirme sonucunun rengi; null iken kayıtlı durum metni bilgi olarak gösterilir.</summary>
    private bool? _lastOk;

    /// <summary>
    /// Both are recomputed on each access, so switching tabs makes RunAsync and SaveAsync act on
    /// the new tab's brand and config.
    /// </summary>
    private CashRegisterBrand Brand => Brands[_tab].Brand;
    private CashRegisterConfig Config => _configs[Brand];

    protected override async Task OnInitializedAsync()
    {
        var master = await CashRegister.GetMasterSettingsAsync();
        _enabled = master.IsEnabled;
        // Opens the tab of the brand saved as active; a later save with another tab open changes
        // which brand that is.
        _tab = Array.FindIndex(Brands, b => b.Brand == master.ActiveBrand);
        foreach (var (brand, _) in Brands)
            _configs[brand] = await CashRegister.GetConfigAsync(brand);
        // Only the brand with the API-key field has a secret; a missing one shows as an empty box.
        _secret = await CashRegister.GetSensitiveSecretAsync(CashRegisterBrand.Odeal) ?? "";
        _loaded = true;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Yazarkasa POS")));
        builder.CloseComponent();
        // Until loading finishes only the page title renders.
        if (!_loaded) return;

        builder.OpenComponent<MudContainer>(3);
        builder.AddComponentParameter(4, "MaxWidth", MaxWidth.Medium);
        builder.AddComponentParameter(5, "Class", "py-6");
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(page =>
        {
            page.OpenComponent<MudPaper>(7);
            page.AddComponentParameter(8, "Class", "pa-6 d-flex flex-column gap-3");
            page.AddComponentParameter(9, "ChildContent", (RenderFragment)(card =>
            {
                card.AddMarkupContent(10, "<h1 class=\"mud-typography mud-typography-h5\">Yazarkasa POS</h1>");
                card.AddMarkupContent(11, "<p class=\"mud-typography mud-typography-body2\">Aynı anda yalnızca bir aktif marka kullanılır; cihaz aynı ağda olmalıdır.</p>");

                card.OpenComponent<MudSwitch<bool>>(12);
                card.AddComponentParameter(13, "Label", "Yazarkasa Kullanımı Etkin");
                card.AddComponentParameter(14, "Color", Color.Primary);
                card.AddComponentParameter(15, "Value", _enabled);
                // The switch persists at once through SetEnabledAsync, apart from the save button;
                // SaveAsync writes the same flag again with the active brand.
                card.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<bool>(this, async on =>
                {
                    _enabled = on;
                    await CashRegister.SetEnabledAsync(on);
                }));
                card.CloseComponent();

                card.OpenComponent<MudTabs>(17);
                card.AddComponentParameter(18, "ActivePanelIndex", _tab);
                // The success flag is shared across tabs, so it is cleared and the new tab shows
                // its stored message in the neutral info colour.
                card.AddComponentParameter(19, "ActivePanelIndexChanged", EventCallback.Factory.Create<int>(this, i => { _tab = i; _lastOk = null; }));
                card.AddComponentParameter(21, "ChildContent", (RenderFragment)(tabs =>
                {
                    foreach (var (brand, text) in Brands)
                    {
                        tabs.OpenComponent<MudTabPanel>(22);
                        tabs.AddComponentParameter(23, "Text", text);
                        tabs.AddComponentParameter(24, "ChildContent", (RenderFragment)(panel =>
                        {
                            panel.OpenElement(25, "div");
                            panel.AddAttribute(26, "class", "pt-4 d-flex flex-column gap-3");
                            // Each tab renders its own brand's panel; the brand is captured per
                            // loop iteration.
                            panel.AddContent(27, BrandPanel(brand));
                            panel.CloseElement();
                        }));
                        tabs.CloseComponent();
                    }
                }));
                card.CloseComponent();

                // Sits outside the tabs and acts on whichever tab is open.
                card.AddContent(28, Button("Ayarları Kaydet", SaveAsync, Variant.Filled));
            }));
            page.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds one brand's fields and actions from _configs[brand]; sequence numbers are local to
    /// this fragment, so branches can reuse its range.
    /// </summary>
    private RenderFragment BrandPanel(CashRegisterBrand brand) => b =>
    {
        var config = _configs[brand];
        // This brand has only API fields and an info alert; it returns before any IP, port or test
        // button is added.
        if (brand == CashRegisterBrand.Odeal)
        {
            b.AddContent(0, Field("API Adresi", config.RestServiceUrl, v => config.RestServiceUrl = v));
            b.AddContent(1, Field("Terminal ID", config.TerminalId, v => config.TerminalId = v));
            b.AddContent(2, Field("Üye İşyeri ID", config.MerchantId, v => config.MerchantId = v));
            // Writes to _secret rather than the config and is masked as a password.
            b.AddContent(3, Field("API Anahtarı", _secret, v => _secret = v ?? "", InputType.Password));
            b.AddContent(4, Alert(Severity.Info, "Ödeal için bağlantı testi ve satış bağlantısı bu sürümde yok; yalnız ayarlar saklanır."));
            return;
        }

        b.AddContent(5, Field("IP Adresi", config.IpAddress, v => config.IpAddress = v));
        if (brand == CashRegisterBrand.Pavo)
        {
            // PAVO'nun portu şemayla sabittir: HTTPS 4567, HTTP 4568.
            b.OpenComponent<MudSelect<string>>(6);
            b.AddComponentParameter(7, "Label", "Bağlantı");
            b.AddComponentParameter(8, "Variant", Variant.Outlined);
            b.AddComponentParameter(9, "Margin", Margin.Dense);
            // The select shows one of two scheme names, and choosing one lets ApplyScheme set the
            // matching port on the config.
            b.AddComponentParameter(10, "Value", PavoConfigExtras.CurrentScheme(config));
            // Passes true only for the HTTPS constant; any other value is applied as HTTP.
            b.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, v => PavoConfigExtras.ApplyScheme(config, v == PavoConfigExtras.SchemeHttps)));
            b.AddComponentParameter(12, "ChildContent", (RenderFragment)(items =>
            {
                foreach (var scheme in new[] { PavoConfigExtras.SchemeHttps, PavoConfigExtras.SchemeHttp })
                {
                    items.OpenComponent<MudSelectItem<string>>(13);
                    items.AddComponentParameter(14, "Value", scheme);
                    items.CloseComponent();
                }
            }));
            b.CloseComponent();
        }
        else
        {
            b.OpenComponent<MudNumericField<int>>(15);
            b.AddComponentParameter(16, "Label", "Port");
            b.AddComponentParameter(17, "Variant", Variant.Outlined);
            b.AddComponentParameter(18, "Margin", Margin.Dense);
            b.AddComponentParameter(19, "Value", config.Port);
            // The other brands with an IP keep a freely editable port.
            b.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<int>(this, v => config.Port = v));
            b.CloseComponent();
        }
        if (brand == CashRegisterBrand.Hugin)
        {
            b.AddContent(21, Field("SoftwareId / VKN", config.SoftwareId, v => config.SoftwareId = v));
            b.AddContent(22, Field("HardwareId", config.HardwareId, v => config.HardwareId = v));
        }
        if (brand != CashRegisterBrand.ProPay)
            b.AddContent(23, Field("Seri No", config.SerialNo, _ => { }, readOnly: true));

        b.OpenElement(24, "div");
        b.AddAttribute(25, "class", "d-flex flex-wrap gap-2");
        if (brand == CashRegisterBrand.Hugin)
        {
            b.AddContent(26, Button("Bağlantı Testi", () => RunAsync(async () => HuginOutcome(await Hugin.TestConnectionAsync(config)))));
            b.AddContent(27, Button("Eşleştir", () => RunAsync(async () =>
            {
                var result = await Hugin.PairDeviceAsync(config);
                // Successful pairing marks the config as paired with the local time; this reaches
                // storage only when the settings are saved.
                if (result.Success) (config.IsPaired, config.LastPairedAt) = (true, DateTime.Now);
                return HuginOutcome(result);
            })));
            b.AddContent(28, Button("Bilgi Fişi Yazdır", () => RunAsync(async () => HuginOutcome(await Hugin.PrintCustomSlipAsync(config)))));
        }
        else if (brand == CashRegisterBrand.Pavo)
        {
            b.AddContent(29, Button("Bağlantı Testi", () => RunAsync(async () => PavoOutcome(await Pavo.TestConnectionAsync(config)))));
            b.AddContent(30, Button("Eşleştir", () => RunAsync(async () => PavoOutcome(await Pavo.PairDeviceAsync(config)))));
            b.AddContent(31, Button("Ödeme Araçları", () => RunAsync(async () =>
            {
                var result = await Pavo.GetPaymentMediatorsAsync(config);
                // The service message is followed by " · id name" for each mediator; for example,
                // "OK" with mediator (3, A) reads "OK · 3 A".
                return (result.Success, result.Message + string.Concat(result.Mediators.Select(m => $" · {m.Id} {m.Name}")));
            })));
            foreach (var kind in new[] { PavoManualTestHelper.KindCash, PavoManualTestHelper.KindCard, PavoManualTestHelper.KindPartial, PavoManualTestHelper.KindMeal })
                b.AddContent(32, Button("Test Fişi: " + PavoManualTestHelper.LabelOf(kind), () => PavoTestReceiptAsync(config, kind)));
        }
        else
        {
            b.AddContent(33, Button("Bağlantı Testi", () => RunAsync(async () =>
            {
                var result = await ProPay.TestConnectionAsync(config);
                // This service reports through IsSuccess, with separate device and error messages,
                // so it is mapped to the same (ok, message) pair here.
                return (result.IsSuccess, result.IsSuccess ? result.DeviceMessage : result.ErrorMessage);
            })));
        }
        b.CloseElement();

        if (!string.IsNullOrWhiteSpace(config.LastStatusMessage))
            b.AddContent(34, Alert(_lastOk == null ? Severity.Info : _lastOk.Value ? Severity.Success : Severity.Error, config.LastStatusMessage));
    };

    /// <summary>
    /// The device's error text wins when present, even on success; otherwise a generic success or
    /// failure text is used.
    /// </summary>
    private static (bool, string) HuginOutcome(HuginCompleteResult result) => (result.Success, result.ErrorMessage ?? (result.Success ? "Başarılı." : "Başarısız."));

    /// <summary>
    /// Counts as success only when the call succeeded and reported no error.
    /// </summary>
    private static (bool, string) PavoOutcome(PavoOperationResult result) => (result.Success && !result.HasError, result.Message);

    /// <summary>PAVO'dan 10,00 TL'lik gerçek bir test fişi, onaydan sonra.</summary>
    private async Task PavoTestReceiptAsync(CashRegisterConfig config, string kind)
    {
        // Anything but an explicit yes, including a dismissed box, prints nothing.
        if (await DialogService.ShowMessageBoxAsync("Test Fişi", PavoManualTestHelper.ConfirmText(PavoManualTestHelper.LabelOf(kind)), yesText: "Fişi Kes", cancelText: "Vazgeç") != true)
            return;
        await RunAsync(async () =>
        {
            // The receipt is built from the kind alone; null is passed for the second argument.
            var result = await Pavo.ProcessFiscalSaleAsync(config, PavoManualTestHelper.Build(kind, null));
            return (result.Success, result.Success ? "Test fişi kesildi. Fiş No: " + result.ReceiptNo : result.Message);
        });
    }

    /// <summary>Sonuç sekmenin durum satırına yazılır; kayıtla birlikte saklanır.</summary>
    private async Task RunAsync(Func<Task<(bool Ok, string Message)>> operation)
    {
        // The click handler's dispatch re-renders when the operation first yields, so the buttons
        // show as disabled while the call runs.
        _busy = true;
        try
        {
            var (ok, message) = await operation();
            // Written to the open tab's config, which is the one whose button was pressed; it is
            // persisted with that config on the next save.
            Config.LastStatusMessage = message;
            _lastOk = ok;
        }
        finally
        {
            // Reset even when the operation throws; the status message and flag then keep their
            // previous values.
            _busy = false;
        }
    }

    private async Task SaveAsync()
    {
        try
        {
            // The master settings go first, making the open tab's brand active; then only that
            // tab's config is written, so unsaved edits on other tabs stay only in memory.
            await CashRegister.SaveMasterSettingsAsync(_enabled, Brand);
            // The secret is sent only for the API-key brand; every other brand gets null.
            await CashRegister.SaveConfigAsync(Config, Brand == CashRegisterBrand.Odeal ? _secret : null);
            Snackbar.Add(Brands[_tab].Text + " ayarları kaydedildi; etkin marka " + Brands[_tab].Text + ".", Severity.Success);
        }
        catch (Exception ex)
        {
            // A failure in either call lands here; if the master save succeeded first, the active
            // brand may already have changed.
            Snackbar.Add("Yazarkasa ayarları kaydedilemedi: " + ex.Message, Severity.Error);
        }
    }

    private RenderFragment Field(string label, string? value, Action<string?> set, InputType type = InputType.Text, bool readOnly = false) => b =>
    {
        b.OpenComponent<MudTextField<string>>(0);
        b.AddComponentParameter(1, "Label", label);
        b.AddComponentParameter(2, "Variant", Variant.Outlined);
        b.AddComponentParameter(3, "Margin", Margin.Dense);
        b.AddComponentParameter(4, "InputType", type);
        b.AddComponentParameter(5, "ReadOnly", readOnly);
        b.AddComponentParameter(6, "Value", value);
        // Input is trimmed and blank text is stored as null, so "  " clears the config field.
        b.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string?>(this, v => set(string.IsNullOrWhiteSpace(v) ? null : v.Trim())));
        b.CloseComponent();
    };

    private RenderFragment Button(string text, Func<Task> onClick, Variant variant = Variant.Outlined) => b =>
    {
        b.OpenComponent<MudButton>(0);
        b.AddComponentParameter(1, "Variant", variant);
        b.AddComponentParameter(2, "Color", Color.Primary);
        b.AddComponentParameter(3, "Disabled", _busy);
        b.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        b.AddComponentParameter(5, "ChildContent", (RenderFragment)(t => t.AddContent(6, text)));
        b.CloseComponent();
    };

    private static RenderFragment Alert(Severity severity, string text) => b =>
    {
        b.OpenComponent<MudAlert>(0);
        b.AddComponentParameter(1, "Severity", severity);
        b.AddComponentParameter(2, "Dense", true);
        b.AddComponentParameter(3, "ChildContent", (RenderFragment)(t => t.AddContent(4, text)));
        b.CloseComponent();
    };
}

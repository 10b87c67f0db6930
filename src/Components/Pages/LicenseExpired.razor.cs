/*
 * Renders the screen shown at /license-expired, which lists the stored license details, a
 * mandatory annual license card, and optional AI and WhatsApp package cards priced from a cloud
 * catalog. It also shows a running cart total and buttons for payment, rechecking and exiting.
 * OnInitializedAsync first fills the license fields from ILicenseService, then LoadCatalogAsync
 * fetches pricing with the device serial, so the serial has to be loaded first. Clicking a package
 * card toggles its id in a selection set, and the summary and total are recomputed from those sets
 * on every render. Both a successful payment through PayTrPaymentDialog and the recheck button ask
 * the license service for an authoritative decision and navigate according to its route.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using IxveRo.Components.Pages.PaymentComponents;
using IxveRo.Services.Activation;
using IxveRo.Services.Device;
using IxveRo.Components.Shared;

namespace IxveRo.Components.Pages;

/// <summary>
/// Lisans Süresi Doldu Ekranı
/// Lisans süresi dolduğunda lisans bilgilerini gösterir; ödeme, yeniden kontrol
/// veya uygulamadan çıkış seçeneklerini sunar.
/// </summary>
[Route("/license-expired")]
[Layout(typeof(Layout.MainLayout))]
public class LicenseExpired : ComponentBase
{
    /// <summary>
    /// The exit service, dialog service and snackbar are passed together to AppExitPrompt in
    /// ExitApp. The snackbar also reports recheck and payment results.
    /// </summary>
    [Inject] private ITabletExitService TabletExit { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private NavigationManager NavManager { get; set; } = null!;
    [Inject] private ILicenseService LicenseService { get; set; } = null!;

    // Lisans bilgileri (LicenseService üzerinden dolar)
    private string _customerName = "Belirtilmemiş";
    /// <summary>
    /// The device serial is also the query parameter of the pricing request, so it must be set
    /// before LoadCatalogAsync runs.
    /// </summary>
    private string _deviceSerial = "";
    private string _licenseKey = "";
    /// <summary>
    /// A null value leaves out the expiry row entirely in BuildRenderTree.
    /// </summary>
    private DateTime? _validUntil;

    /// <summary>
    /// True while a recheck is running. It disables the recheck button and replaces the button's
    /// content with a spinner.
    /// </summary>
    private bool _isChecking = false;

    /// <summary>
    /// Filled from the catalog on success. Each list is cleared before it is refilled, so loading
    /// again does not duplicate entries, and an empty list renders no optional cards.
    /// </summary>
    private readonly List<CatalogPackage> _aiPackages = new();
    private readonly List<CatalogPackage> _waPackages = new();
    /// <summary>
    /// Selected package ids for each group. Because these are sets, a toggle is a single
    /// add-or-remove and duplicates are ignored. An id that matches no loaded package adds nothing
    /// to the total or summary, because both walk the package lists and test membership here.
    /// </summary>
    private readonly HashSet<int> _selectedAi = new();
    private readonly HashSet<int> _selectedWa = new();
    /// <summary>
    /// Controls whether the payment dialog is in the render tree at all. The dialog component is
    /// created when this is true and dropped when it is false.
    /// </summary>
    private bool _showPaymentDialog;
    /// <summary>
    /// Stays null until the catalog loads with a positive amount. While null, it keeps the pay
    /// button disabled and counts as zero in ComputeTotal.
    /// </summary>
    private decimal? _annualPrice;
    /// <summary>
    /// Display text for the annual card. While it is null the card shows a loading label, and that
    /// label remains if the catalog request fails.
    /// </summary>
    private string? _annualPriceText;
    /// <summary>
    /// When set, this message replaces the shield info note under the package grid.
    /// </summary>
    private string? _catalogError;

    /// <summary>
    /// These constants hold SVG path markup, passed as the Icon parameter of the MudIcon components
    /// below.
    /// </summary>
    private const string LockIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M14.5 14.2l2.9 1.7-.8 1.3L13 15v-5h1.5v4.2zM22 14c0 4.41-3.59 8-8 8-2.02 0-3.86-.76-5.27-2H4c-1.15 0-2-.85-2-2V9c0-1.12.89-1.96 2-2v-.5C4 4.01 6.01 2 8.5 2c2.34 0 4.24 1.79 4.46 4.08.34-.05.69-.08 1.04-.08 4.41 0 8 3.59 8 8zM6 7h5v-.74C10.88 4.99 9.8 4 8.5 4 7.12 4 6 5.12 6 6.5V7zm14 7c0-3.31-2.69-6-6-6s-6 2.69-6 6 2.69 6 6 6 6-2.69 6-6z\"/>";
    private const string ShieldIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4zm0 10.99h7c-.53 4.12-3.28 7.79-7 8.94V12H5V6.3l7-3.11v8.8z\"/>";
    private const string PaymentIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 4H4c-1.11 0-1.99.89-1.99 2L2 18c0 1.11.89 2 2 2h16c1.11 0 2-.89 2-2V6c0-1.11-.89-2-2-2zm0 14H4v-6h16v6zm0-10H4V6h16v2z\"/>";
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";
    private const string ExitIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10.09 15.59L11.5 17l5-5-5-5-1.41 1.41L12.67 11H3v2h9.67l-2.58 2.59zM19 3H5c-1.11 0-2 .9-2 2v4h2V5h14v14H5v-4H3v4c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2z\"/>";

    /// <summary>
    /// Joins the fixed annual label with the names of selected packages in list order, AI before
    /// WhatsApp. For example, one AI and one WhatsApp package selected give "Yıllık lisans + A +
    /// W". The annual entry is always first, so the string is never empty.
    /// </summary>
    private string _selectedSummary => string.Join(" + ", new[] { "Yıllık lisans" }
        .Concat(_aiPackages.Where(p => _selectedAi.Contains(p.Id)).Select(p => p.Name))
        .Concat(_waPackages.Where(p => _selectedWa.Contains(p.Id)).Select(p => p.Name)));

    /// <summary>
    /// The formatted total is recomputed on each read. It is read both in the cart bar and inside
    /// the pay button's content, so both show the same figure within a render.
    /// </summary>
    private string _totalText => FormatTl(ComputeTotal());

    /// <summary>
    /// Builds the markup by hand with RenderTreeBuilder. Sequence numbers are fixed literals so
    /// Blazor's diff can match frames between renders. Inside the two foreach loops the same
    /// numbers repeat for each package.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "license-expired-screen");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "expired-card");

        // Başlık
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "expired-header");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "icon-bubble");
        builder.OpenComponent<MudIcon>(8);
        builder.AddComponentParameter(9, "Icon", LockIcon);
        builder.AddComponentParameter(10, "Size", Size.Small);
        builder.AddComponentParameter(11, "Class", "expired-lock-icon");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n");
        builder.AddMarkupContent(13, "<div class=\"expired-heading\"><h1 class=\"expired-title\">Lisans Süreniz Doldu</h1>\n<p class=\"expired-subtitle\">Lisans süreniz doldu. Lütfen ödeme yapınız.</p></div>");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n");

        // Kaydırılabilir içerik
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "expired-scroll");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "details-box");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "detail-cell");
        builder.AddMarkupContent(21, "<span class=\"detail-label\">İşletme / Müşteri</span>\n");
        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "detail-val");
        builder.AddContent(24, _customerName);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "detail-cell");
        builder.AddMarkupContent(28, "<span class=\"detail-label\">Cihaz Seri No</span>\n");
        builder.OpenElement(29, "span");
        builder.AddAttribute(30, "class", "detail-val font-mono");
        builder.AddContent(31, _deviceSerial);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "detail-cell");
        builder.AddMarkupContent(35, "<span class=\"detail-label\">Lisans Anahtarı</span>\n");
        builder.OpenElement(36, "span");
        builder.AddAttribute(37, "class", "detail-val font-mono");
        builder.AddContent(38, _licenseKey);
        builder.CloseElement();
        builder.CloseElement();
        // The expiry row is emitted only when a date exists. Without it, the details grid holds
        // three cells instead of four.
        if (_validUntil.HasValue)
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "detail-cell");
            builder.AddMarkupContent(41, "<span class=\"detail-label\">Bitiş Tarihi</span>\n");
            builder.OpenElement(42, "span");
            builder.AddAttribute(43, "class", "detail-val text-danger");
            builder.AddContent(44, _validUntil.Value.ToString("dd.MM.yyyy HH:mm"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n");

        // Paketler
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "pkg-grid");
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "pkg-card selected locked");
        builder.AddMarkupContent(50, "<div class=\"pkg-card-top\"><span class=\"pkg-kind\">Yıllık lisans</span>\n<span class=\"pkg-check\">Zorunlu</span></div>\n");
        builder.AddMarkupContent(51, "<div class=\"pkg-name\">Yıllık Yazılım Lisansı</div>\n");
        builder.AddMarkupContent(52, "<div class=\"pkg-desc\">Mevcut lisans sürenizi 1 yıl uzatır.</div>\n");
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "pkg-price");
        // Shows a loading label while the annual price text is still null.
        builder.AddContent(55, _annualPriceText ?? "Yükleniyor...");
        builder.CloseElement();
        builder.CloseElement();

        // Renders one button per AI package, adding the 'selected' class when its id is in
        // _selectedAi. The click lambda captures pkg, which a C# foreach makes fresh on each
        // iteration, so each card toggles its own id.
        foreach (var pkg in _aiPackages)
        {
            var selected = _selectedAi.Contains(pkg.Id);
            builder.OpenElement(56, "button");
            builder.AddAttribute(57, "type", "button");
            builder.AddAttribute(58, "class", "pkg-card " + (selected ? "selected" : ""));
            builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAi(pkg.Id)));
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "pkg-card-top");
            builder.AddMarkupContent(62, "<span class=\"pkg-kind\">Melvotro AI</span>\n");
            builder.OpenElement(63, "span");
            builder.AddAttribute(64, "class", "pkg-check");
            builder.AddContent(65, selected ? "Seçildi" : "Ekle");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(66, "\n");
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "pkg-name");
            builder.AddContent(69, pkg.Name);
            builder.CloseElement();
            builder.AddMarkupContent(70, "\n");
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "pkg-desc");
            // A null Description falls back to token count and validity days. For example, Tokens
            // 50000 and ValidityDays 30 give "50.000 token • 30 gün" under a tr-TR current
            // culture; the N0 grouping follows the current culture.
            builder.AddContent(73, pkg.Description ?? $"{pkg.Tokens:N0} token • {pkg.ValidityDays} gün");
            builder.CloseElement();
            builder.AddMarkupContent(74, "\n");
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "pkg-price");
            builder.AddContent(77, pkg.FormattedPrice);
            builder.CloseElement();
            builder.CloseElement();
        }

        // WhatsApp cards follow the same pattern as the AI cards, but they toggle _selectedWa.
        // When Description is null they describe the period and order quota instead.
        foreach (var pkg in _waPackages)
        {
            var selected = _selectedWa.Contains(pkg.Id);
            builder.OpenElement(78, "button");
            builder.AddAttribute(79, "type", "button");
            builder.AddAttribute(80, "class", "pkg-card " + (selected ? "selected" : ""));
            builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleWa(pkg.Id)));
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "pkg-card-top");
            builder.AddMarkupContent(84, "<span class=\"pkg-kind\">WhatsApp</span>\n");
            builder.OpenElement(85, "span");
            builder.AddAttribute(86, "class", "pkg-check");
            builder.AddContent(87, selected ? "Seçildi" : "Ekle");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(88, "\n");
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "pkg-name");
            builder.AddContent(91, pkg.Name);
            builder.CloseElement();
            builder.AddMarkupContent(92, "\n");
            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "pkg-desc");
            builder.AddContent(95, pkg.Description ?? $"{pkg.Period} • {pkg.OrderQuota:N0} sipariş");
            builder.CloseElement();
            builder.AddMarkupContent(96, "\n");
            builder.OpenElement(97, "div");
            builder.AddAttribute(98, "class", "pkg-price");
            builder.AddContent(99, pkg.FormattedPrice);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // A catalog error takes the place of the standard info note, so the reason for missing
        // prices or cards is shown in the same spot.
        if (!string.IsNullOrWhiteSpace(_catalogError))
        {
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "info-note");
            builder.AddContent(102, _catalogError);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "class", "info-note");
            builder.OpenComponent<MudIcon>(105);
            builder.AddComponentParameter(106, "Icon", ShieldIcon);
            builder.AddComponentParameter(107, "Size", Size.Small);
            builder.AddComponentParameter(108, "Class", "info-note-icon");
            builder.CloseComponent();
            builder.AddMarkupContent(109, "\n");
            builder.AddMarkupContent(110, "<span>Yıllık lisans zorunludur. Melvotro AI ve WhatsApp paketleri isteğe bağlıdır. Fiyatlar MelvotroKurumsal’dan alınır.</span>");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(111, "\n");

        // Sepet özeti
        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "cart-bar");
        builder.OpenElement(114, "div");
        builder.AddMarkupContent(115, "<div class=\"cart-label\">Seçilen paketler</div>\n");
        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "cart-items");
        builder.AddContent(118, _selectedSummary);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(119, "\n");
        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "cart-total");
        builder.AddContent(122, _totalText);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(123, "\n");

        // Eylemler
        builder.OpenElement(124, "div");
        builder.AddAttribute(125, "class", "actions-group");

        builder.OpenComponent<MudButton>(126);
        builder.AddComponentParameter(127, "Variant", Variant.Filled);
        builder.AddComponentParameter(128, "Size", Size.Medium);
        builder.AddComponentParameter(129, "FullWidth", true);
        builder.AddComponentParameter(130, "Class", "btn-pay");
        // Payment stays blocked until an annual price is known, because the dialog is always
        // opened with IncludeAnnualLicense set.
        builder.AddComponentParameter(131, "Disabled", !_annualPrice.HasValue);
        builder.AddComponentParameter(132, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPaymentDialog));
        // ChildContent is a RenderFragment written through its own builder. The label repeats the
        // cart total read during the same render.
        builder.AddAttribute(133, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudIcon>(134);
            content.AddComponentParameter(135, "Icon", PaymentIcon);
            content.AddComponentParameter(136, "Size", Size.Small);
            content.AddComponentParameter(137, "Class", "mr-2");
            content.CloseComponent();
            content.AddMarkupContent(138, "\n");
            content.OpenElement(139, "span");
            content.AddMarkupContent(140, "ÖDEMEYE GEÇ • ");
            content.AddContent(141, _totalText);
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(142, "\n");

        builder.OpenComponent<MudButton>(143);
        builder.AddComponentParameter(144, "Variant", Variant.Outlined);
        builder.AddComponentParameter(145, "Color", Color.Primary);
        builder.AddComponentParameter(146, "Size", Size.Medium);
        builder.AddComponentParameter(147, "FullWidth", true);
        builder.AddComponentParameter(148, "Class", "btn-recheck");
        // Disabled while a check runs, so a second click cannot start another recheck in parallel.
        builder.AddComponentParameter(149, "Disabled", _isChecking);
        builder.AddComponentParameter(150, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RecheckLicenseAsync));
        builder.AddAttribute(151, "ChildContent", (RenderFragment)(content =>
        {
            // The early return makes the spinner and the refresh icon mutually exclusive.
            if (_isChecking)
            {
                content.OpenComponent<MudProgressCircular>(152);
                content.AddComponentParameter(153, "Indeterminate", true);
                content.AddComponentParameter(154, "Size", Size.Small);
                content.AddComponentParameter(155, "Class", "mr-2");
                content.CloseComponent();
                content.AddMarkupContent(156, "\n");
                content.AddMarkupContent(157, "<span>Lisans Doğrulanıyor...</span>");
                return;
            }
            content.OpenComponent<MudIcon>(158);
            content.AddComponentParameter(159, "Icon", RefreshIcon);
            content.AddComponentParameter(160, "Size", Size.Small);
            content.AddComponentParameter(161, "Class", "mr-2");
            content.CloseComponent();
            content.AddMarkupContent(162, "\n");
            content.AddMarkupContent(163, "<span>LİSANS DURUMUNU YENİDEN KONTROL ET</span>");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(164, "\n");

        builder.OpenComponent<MudButton>(165);
        builder.AddComponentParameter(166, "Variant", Variant.Outlined);
        builder.AddComponentParameter(167, "Size", Size.Medium);
        builder.AddComponentParameter(168, "FullWidth", true);
        builder.AddComponentParameter(169, "Class", "btn-exit");
        builder.AddComponentParameter(170, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExitApp));
        builder.AddAttribute(171, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudIcon>(172);
            content.AddComponentParameter(173, "Icon", ExitIcon);
            content.AddComponentParameter(174, "Size", Size.Small);
            content.AddComponentParameter(175, "Class", "mr-2");
            content.CloseComponent();
            content.AddMarkupContent(176, "\n");
            content.AddMarkupContent(177, "<span>UYGULAMADAN ÇIK</span>");
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The dialog is rendered after the screen container, as a sibling of it. When the flag is
        // cleared, the next render drops the component.
        if (_showPaymentDialog)
        {
            builder.OpenComponent<PayTrPaymentDialog>(178);
            builder.AddComponentParameter(179, "IncludeAnnualLicense", true);
            // ToArray copies the selection into new arrays at render time, and each re-render
            // passes fresh arrays.
            builder.AddComponentParameter(180, "AiPackageIds", _selectedAi.ToArray());
            builder.AddComponentParameter(181, "WhatsAppPackageIds", _selectedWa.ToArray());
            builder.AddComponentParameter(182, "Title", "Seçilen paketlerin ödemesi");
            // An EventCallback created with this component re-renders it after the handler runs,
            // which removes the dialog once the flag is false.
            builder.AddComponentParameter(183, "OnClose", EventCallback.Factory.Create(this, () => { _showPaymentDialog = false; }));
            builder.AddComponentParameter(184, "OnPaymentSuccess", EventCallback.Factory.Create(this, OnPaymentSuccessAsync));
            builder.CloseComponent();
        }

        // The page styles are emitted as raw markup at the end of every render.
        builder.AddMarkupContent(185, PageStyles);
    }

    /// <summary>
    /// The synchronous getters fill their fields before the first await. If the serial lookup
    /// completes asynchronously, the page can render with empty package lists and loading labels
    /// before the catalog arrives.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // A null customer name or license key is replaced with a placeholder, overwriting the
        // field initialisers.
        _customerName = LicenseService.GetCustomerName() ?? "İşletme Sahibi";
        _deviceSerial = await LicenseService.GetDeviceSerialAsync();
        _licenseKey = LicenseService.GetLicenseKey() ?? "-";
        _validUntil = LicenseService.GetLicenseExpirationDate();
        // This call must follow the serial lookup, because the pricing URL includes _deviceSerial.
        await LoadCatalogAsync();
    }

    /// <summary>
    /// Shape of the pricing JSON. GetFromJsonAsync uses web defaults, so property names match
    /// case-insensitively. Amount and FormattedPrice serve as the annual price whenever
    /// AnnualLicense gives none.
    /// </summary>
    private sealed class PricingCatalog
    {
        public decimal Amount { get; set; }
        public string? FormattedPrice { get; set; }
        public CatalogPackage? AnnualLicense { get; set; }
        public List<CatalogPackage>? MelvotroAi { get; set; }
        public List<CatalogPackage>? WhatsApp { get; set; }
    }

    /// <summary>
    /// One package entry from the catalog. Tokens and ValidityDays feed the AI description
    /// fallback, and Period and OrderQuota feed the WhatsApp one. Id links a card to its selection
    /// set, and Price feeds the total.
    /// </summary>
    private sealed class CatalogPackage
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public decimal Price { get; set; }
        public string? FormattedPrice { get; set; }
        public string? Description { get; set; }
        public int Tokens { get; set; }
        public int ValidityDays { get; set; }
        public string? Period { get; set; }
        public int OrderQuota { get; set; }
    }

    /// <summary>
    /// Fetches pricing from the cloud URL supplied by the license service. Any exception, including
    /// one from the timeout, becomes _catalogError and leaves _annualPrice unset.
    /// </summary>
    private async Task LoadCatalogAsync()
    {
        try
        {
            var baseUrl = LicenseService.GetCloudUrl();
            // This client lives only for the call and is disposed when the method returns. The
            // 8-second timeout limits how long the loading state can last.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var catalog = await http.GetFromJsonAsync<PricingCatalog>(
                $"{baseUrl}/api/v1/payment/pricing?deviceSerial={Uri.EscapeDataString(_deviceSerial)}");
            // A null body or a non-positive Amount counts as a failed catalog. Nothing else is
            // applied, so the pay button stays disabled and the package lists keep their previous
            // contents.
            if (catalog == null || catalog.Amount <= 0)
            {
                _catalogError = "Bulut fiyat kataloğu alınamadı.";
                return;
            }
            // The lifted comparison is false when AnnualLicense is null, so Amount is used in that
            // case. For example, AnnualLicense.Price 0 with Amount 1200 gives 1200, while
            // AnnualLicense.Price 1500 gives 1500.
            _annualPrice = catalog.AnnualLicense?.Price > 0 ? catalog.AnnualLicense.Price : catalog.Amount;
            // The text prefers the annual entry's own FormattedPrice whenever it is non-null,
            // independently of the Price check on the previous line.
            _annualPriceText = catalog.AnnualLicense?.FormattedPrice ?? catalog.FormattedPrice;
            _aiPackages.Clear();
            // A missing list in the JSON is treated as an empty one.
            _aiPackages.AddRange(catalog.MelvotroAi ?? new List<CatalogPackage>());
            _waPackages.Clear();
            _waPackages.AddRange(catalog.WhatsApp ?? new List<CatalogPackage>());
        }
        catch (Exception ex)
        {
            // The exception message is appended to the note shown on the page.
            _catalogError = "Paket fiyatları buluttan alınamadı: " + ex.Message;
        }
    }

    /// <summary>
    /// Adds the annual price to the prices of the selected packages, counting a missing annual
    /// price as 0. For example, annual 1000 with one AI package at 250 and one WhatsApp package at
    /// 150 selected gives 1400.
    /// </summary>
    private decimal ComputeTotal()
        => (_annualPrice ?? 0m)
           + _aiPackages.Where(p => _selectedAi.Contains(p.Id)).Sum(p => p.Price)
           + _waPackages.Where(p => _selectedWa.Contains(p.Id)).Sum(p => p.Price);

    /// <summary>
    /// HashSet.Add returns false when the id is already present, and that case removes it, so one
    /// call toggles the selection.
    /// </summary>
    private void ToggleAi(int id)
    {
        if (!_selectedAi.Add(id)) _selectedAi.Remove(id);
    }

    private void ToggleWa(int id)
    {
        if (!_selectedWa.Add(id)) _selectedWa.Remove(id);
    }

    /// <summary>
    /// Formats with two decimals and Turkish group and decimal separators. For example, 1400m
    /// becomes "1.400,00 TL".
    /// </summary>
    private static string FormatTl(decimal amount)
        => amount.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " TL";

    /// <summary>
    /// Only sets the flag. The re-render that follows the event callback then adds the dialog.
    /// </summary>
    private void OpenPaymentDialog() => _showPaymentDialog = true;

    /// <summary>
    /// Closes the dialog first, then asks the license service for an authoritative decision. It
    /// routes by that decision with a payment-specific success message.
    /// </summary>
    private async Task OnPaymentSuccessAsync()
    {
        _showPaymentDialog = false;
        var decision = await LicenseService.RecheckAuthoritativeAsync();
        NavigateFromLicenseDecision(decision, "Ödeme onaylandı. Lisansınız güncellendi. Giriş ekranı açılıyor...");
    }

    /// <summary>
    /// Handler for the recheck button. It routes like NavigateFromLicenseDecision with its own
    /// success text, and also manages the spinner state and shows an error snackbar when the
    /// service throws.
    /// </summary>
    private async Task RecheckLicenseAsync()
    {
        // Calling StateHasChanged before the await shows the spinner and disables the button while
        // the request runs.
        _isChecking = true;
        StateHasChanged();

        try
        {
            var decision = await LicenseService.RecheckAuthoritativeAsync();

            // forceLoad makes the browser load the target path anew instead of routing inside the
            // running app.
            if (decision.Route == Services.Activation.LicenseStartupRoute.CashierLogin)
            {
                Snackbar.Add("Lisansınız onaylandı! Giriş ekranı açılıyor...", Severity.Success);
                NavManager.NavigateTo("/", forceLoad: true);
            }
            else if (decision.Route == Services.Activation.LicenseStartupRoute.Activation)
            {
                NavManager.NavigateTo("/activate", forceLoad: true);
            }
            else
            {
                // Any other route keeps the user on this page and shows the service's message as a
                // warning.
                Snackbar.Add(decision.Message, Severity.Warning);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add("Kontrol başarısız: " + ex.Message, Severity.Error);
        }
        finally
        {
            // Runs after success, failure or a navigation request, so the button is re-enabled
            // whenever the page stays.
            _isChecking = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Maps a decision to an outcome. Cashier login goes to the root with the given success
    /// snackbar, activation goes to /activate, and any other route stays here with the decision's
    /// message as a warning.
    /// </summary>
    private void NavigateFromLicenseDecision(Services.Activation.LicenseStartupDecision decision, string successMessage)
    {
        if (decision.Route == Services.Activation.LicenseStartupRoute.CashierLogin)
        {
            Snackbar.Add(successMessage, Severity.Success);
            NavManager.NavigateTo("/", forceLoad: true);
            return;
        }

        if (decision.Route == Services.Activation.LicenseStartupRoute.Activation)
        {
            NavManager.NavigateTo("/activate", forceLoad: true);
            return;
        }

        Snackbar.Add(decision.Message, Severity.Warning);
    }

    /// <summary>
    /// Delegates confirmation and exit to AppExitPrompt. hasPendingCart is passed as false whatever
    /// packages are selected.
    /// </summary>
    private async Task ExitApp()
    {
        await AppExitPrompt.ConfirmAndExitAsync(
            DialogService,
            TabletExit,
            Snackbar,
            hasPendingCart: false);
    }

    /// <summary>
    /// The screen is a fixed full-viewport layer padded for safe-area insets. Only the middle
    /// section scrolls, while the header, cart bar and actions stay put. The pay button spans both
    /// action columns, and below 720px width the details and action grids collapse to a single
    /// column.
    /// </summary>
    private const string PageStyles = """
<style>
    .license-expired-screen {
        position: fixed;
        inset: 0;
        z-index: 20;
        width: 100%;
        height: 100%;
        max-height: 100%;
        box-sizing: border-box;
        overflow: hidden;
        display: flex;
        align-items: stretch;
        justify-content: stretch;
        padding: max(10px, env(safe-area-inset-top, 0px))
                 max(12px, env(safe-area-inset-right, 0px))
                 max(10px, env(safe-area-inset-bottom, 0px))
                 max(12px, env(safe-area-inset-left, 0px));
        background-color: #0F1215;
        background-image: radial-gradient(circle at 50% 20%, rgba(239, 83, 80, 0.12) 0%, transparent 60%);
        font-family: 'Segoe UI', Roboto, Helvetica, Arial, sans-serif;
    }

    .expired-card {
        width: 100%;
        height: 100%;
        min-height: 0;
        max-height: 100%;
        display: flex;
        flex-direction: column;
        justify-content: flex-start;
        gap: 10px;
        box-sizing: border-box;
        padding: 12px 16px;
        background: #16191D;
        border: 1px solid #282E37;
        border-radius: 16px;
        box-shadow: 0 16px 40px rgba(0, 0, 0, 0.55);
        overflow: hidden;
    }

    .expired-header {
        flex: 0 0 auto;
        display: flex;
        align-items: center;
        justify-content: center;
        gap: 12px;
        text-align: left;
    }

    .icon-bubble {
        width: 40px;
        height: 40px;
        flex: 0 0 40px;
        background: rgba(239, 83, 80, 0.15);
        border: 1px solid rgba(239, 83, 80, 0.35);
        border-radius: 50%;
        display: inline-flex;
        align-items: center;
        justify-content: center;
    }

    .expired-lock-icon {
        color: #EF5350;
        font-size: 1.35rem;
    }

    .expired-heading {
        min-width: 0;
    }

    .expired-title {
        font-size: clamp(1.15rem, 2.2vw, 1.45rem);
        font-weight: 800;
        color: #FFFFFF;
        margin: 0;
        line-height: 1.2;
    }

    .expired-subtitle {
        font-size: 0.88rem;
        color: #B0BEC5;
        margin: 2px 0 0 0;
        line-height: 1.3;
    }

    .expired-scroll {
        flex: 1 1 auto;
        min-height: 0;
        overflow-x: hidden;
        overflow-y: auto;
        display: flex;
        flex-direction: column;
        gap: 8px;
        -webkit-overflow-scrolling: touch;
    }

    .details-box {
        display: grid;
        grid-template-columns: 1fr 1fr;
        gap: 8px 16px;
        background: #1C2026;
        border: 1px solid #2E3642;
        border-radius: 10px;
        padding: 10px 14px;
        width: 100%;
        box-sizing: border-box;
        text-align: left;
    }

    .detail-cell {
        min-width: 0;
        display: flex;
        flex-direction: column;
        gap: 2px;
    }

    .detail-label {
        color: #78909C;
        font-size: 0.72rem;
        line-height: 1.2;
    }

    .detail-val {
        color: #ECEFF1;
        font-weight: 600;
        font-size: 0.86rem;
        line-height: 1.25;
        word-break: break-word;
    }

    .font-mono {
        font-family: ui-monospace, Consolas, monospace;
    }

    .text-danger {
        color: #EF5350;
    }

    .pkg-grid {
        display: grid;
        grid-template-columns: repeat(auto-fit, minmax(210px, 1fr));
        gap: 8px;
        width: 100%;
    }

    .pkg-card {
        text-align: left;
        background: #1C2026;
        border: 1px solid #2E3642;
        border-radius: 10px;
        padding: 10px 12px;
        color: #ECEFF1;
        cursor: pointer;
        min-height: 108px;
        display: flex;
        flex-direction: column;
        gap: 4px;
    }

    .pkg-card.selected {
        border-color: #10B981;
        box-shadow: inset 0 0 0 1px #10B981;
    }

    .pkg-card.locked {
        cursor: default;
        background: #18231F;
    }

    .pkg-card-top {
        display: flex;
        justify-content: space-between;
        gap: 8px;
        font-size: 0.7rem;
        color: #90A4AE;
        text-transform: uppercase;
        letter-spacing: 0.04em;
    }

    .pkg-check { color: #10B981; font-weight: 700; }
    .pkg-name { font-weight: 700; font-size: 0.92rem; }
    .pkg-desc { color: #90A4AE; font-size: 0.74rem; flex: 1; }
    .pkg-price { color: #38BDF8; font-weight: 800; font-size: 1rem; }

    .cart-bar {
        flex: 0 0 auto;
        display: flex;
        justify-content: space-between;
        align-items: center;
        gap: 12px;
        background: #111418;
        border: 1px solid #2E3642;
        border-radius: 10px;
        padding: 8px 12px;
    }

    .cart-label { color: #78909C; font-size: 0.7rem; }
    .cart-items { color: #ECEFF1; font-size: 0.82rem; font-weight: 600; }
    .cart-total { color: #10B981; font-size: 1.15rem; font-weight: 800; white-space: nowrap; }

    .info-note {
        flex: 0 0 auto;
        display: flex;
        align-items: center;
        gap: 8px;
        background: rgba(33, 150, 243, 0.1);
        border: 1px solid rgba(33, 150, 243, 0.25);
        border-radius: 8px;
        padding: 6px 10px;
        font-size: 0.75rem;
        line-height: 1.3;
        color: #90CAF9;
        text-align: left;
        box-sizing: border-box;
    }

    .info-note-icon {
        flex: 0 0 auto;
        color: #90CAF9;
    }

    .actions-group {
        flex: 0 0 auto;
        display: grid;
        grid-template-columns: 1fr 1fr;
        gap: 8px;
        width: 100%;
        padding-bottom: 2px;
    }

    .actions-group .btn-pay {
        grid-column: 1 / -1;
    }

    .btn-pay,
    .btn-recheck,
    .btn-exit {
        min-height: 46px;
        height: 46px;
        border-radius: 10px !important;
        text-transform: none !important;
    }

    .btn-pay {
        font-weight: 800;
        background: linear-gradient(135deg, #10B981 0%, #059669 100%) !important;
        color: #FFFFFF !important;
        box-shadow: 0 4px 14px rgba(16, 185, 129, 0.35) !important;
    }

    .btn-recheck {
        font-weight: 700;
        border-color: #38BDF8 !important;
        color: #38BDF8 !important;
    }

    .btn-exit {
        color: #90A4AE !important;
        border-color: #374151 !important;
    }

    @media (max-width: 720px) {
        .details-box {
            grid-template-columns: 1fr;
        }

        .actions-group {
            grid-template-columns: 1fr;
        }
    }

    @media (max-height: 520px) {
        .expired-card {
            padding: 8px 12px;
            gap: 8px;
        }

        .btn-pay,
        .btn-recheck,
        .btn-exit {
            min-height: 42px;
            height: 42px;
        }
    }
</style>
""";
}

/*
 * Runs a stock entry and exit screen. The user builds a cart of products from the search box, from
 * camera scanning or from a product id in the query string, edits the quantities, picks inbound or
 * outbound, and commits the cart as stock movements, while a paged table lists recorded movements.
 * The cart lives in StockDraftService; the page keeps copies in its own fields, refreshes them
 * with Pull after each change, and writes back only through the service's methods.
 * ShopCommandService carries out camera, voice-confirmation and commit actions, and the change
 * events of four services all lead to Pull and a re-render. Recorded movements are read straight
 * from the database context, one page at a time.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using IxveRo.Data;
using IxveRo.Models;
using IxveRo.Services;
using IxveRo.Services.Gemini;
using IxveRo.Services.Shop;

namespace IxveRo.Components.Pages;

/// <summary>
/// Implements IDisposable because OnInitializedAsync subscribes one handler to four events on
/// injected services; Dispose detaches the same four, so the services stop calling into a page that
/// is gone.
/// </summary>
[Route("/stock-movement")]
public class StockMovementPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Live is used only for its state-change event, which makes the page re-render when that
    /// service's state moves.
    /// </summary>
    [Inject] private GeminiLiveService Live { get; set; } = default!;
    [Inject] private IBarcodeCamera Camera { get; set; } = default!;
    [Inject] private ShopCommandService Shop { get; set; } = default!;
    [Inject] private StockDraftService Stock { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    /// <summary>
    /// The context is used for three read-only queries: the query-string product lookup, the
    /// autocomplete search and the movement history. All of them use AsNoTracking.
    /// </summary>
    [Inject] private PelvaZaDbContext DbContext { get; set; } = default!;

    /// <summary>Sayfa açılırken sepete eklenecek ürünün kimliği (sorgu parametresi).</summary>
    [SupplyParameterFromQuery]
    public int? ProductId { get; set; }

    /// <summary>
    /// Local copy of the draft's direction, inbound by default. Every Pull overwrites it from
    /// Stock.Inbound, so the service value wins whenever the two differ.
    /// </summary>
    private bool _inbound = true;
    /// <summary>
    /// True while SaveAsync awaits the commit. It disables the clear and save buttons, swaps the
    /// save label for a spinner and makes a repeated click on save return at once.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Local copy of the draft note. PushNote writes it back trimmed, or as null when it is blank.
    /// </summary>
    private string? _note;
    /// <summary>
    /// Snapshot of the draft lines made with ToList in Pull, so the render loop walks a list that
    /// the service cannot change while the loop runs.
    /// </summary>
    private List<StockCartLine> _lines = new();
    /// <summary>
    /// Current page of movements with their Product loaded. It keeps its old contents when
    /// LoadRecentAsync fails.
    /// </summary>
    private List<StockMovement> _recent = new();

    // Pagination
    private int _currentPage = 1;
    /// <summary>
    /// Only 10, 20 or 50 are offered by the page-size buttons; any change goes through
    /// ChangePageSize.
    /// </summary>
    private int _pageSize = 10;
    /// <summary>
    /// Total row count from the last count query that succeeded; both the pager and the "Toplam"
    /// badge read it.
    /// </summary>
    private int _totalCount = 0;
    /// <summary>
    /// Example: 23 movements at 10 per page gives ceil(2.3) = 3 pages. With 0 movements the
    /// division gives 0, and Math.Max keeps the result at 1, so the pager never shows "0" pages.
    /// </summary>
    private int TotalPages => Math.Max(1, (int)Math.Ceiling((double)_totalCount / _pageSize));

    /// <summary>
    /// Turkish culture used to display quantities and dates, and as the fallback culture when
    /// parsing typed quantities.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    // --- İKONLAR ---
    private const string IconDirection = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zM6.5 9L10 5.5 13.5 9H11v4H9V9H6.5zm11 6L14 18.5 10.5 15H13v-4h2v4h2.5z\"/>";
    private const string IconMic = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 14c1.66 0 2.99-1.34 2.99-3L15 5c0-1.66-1.34-3-3-3S9 3.34 9 5v6c0 1.66 1.34 3 3 3zm5.3-3c0 3-2.54 5.1-5.3 5.1S6.7 14 6.7 11H5c0 3.41 2.72 6.23 6 6.72V21h2v-3.28c3.28-.48 6-3.3 6-6.72h-1.7z\"/>";
    private const string IconSearch = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";
    private const string IconCameraOff = "<path d=\"M0 0h24v24H0zm0 0h24v24H0z\" fill=\"none\"/><path d=\"M21 6.5l-4 4V7c0-.55-.45-1-1-1H9.82L21 17.18V6.5zM3.27 2L2 3.27 4.73 6H4c-.55 0-1 .45-1 1v10c0 .55.45 1 1 1h12c.21 0 .39-.08.54-.18L19.73 21 21 19.73 3.27 2z\"/>";
    private const string IconCamera = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><circle cx=\"12\" cy=\"12\" r=\"3.2\"/><path d=\"M9 2L7.17 4H4c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2h-3.17L15 2H9zm3 15c-2.76 0-5-2.24-5-5s2.24-5 5-5 5 2.24 5 5-2.24 5-5 5z\"/>";
    private const string IconEmptyCart = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M20,2H4C3,2,2,2.9,2,4v3.01C2,7.73,2.43,8.35,3,8.7V20c0,1.1,1.1,2,2,2h14c0.9,0,2-0.9,2-2V8.7c0.57-0.35,1-0.97,1-1.69V4 C22,2.9,21,2,20,2z M19,20H5V9h14V20z M20,7H4V4h16V7z\"/><rect height=\"2\" width=\"6\" x=\"9\" y=\"12\"/></g></g>";
    private const string IconDelete = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM8 9h8v10H8V9zm7.5-5l-1-1h-5l-1 1H5v2h14V4z\"/>";
    private const string IconClear = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15 16h4v2h-4zm0-8h7v2h-7zm0 4h6v2h-6zM3 18c0 1.1.9 2 2 2h6c1.1 0 2-.9 2-2V8H3v10zM14 5h-3l-1-1H6L5 5H2v2h12z\"/>";
    private const string IconSave = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>";
    private const string IconHistory = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M13 3c-4.97 0-9 4.03-9 9H1l3.89 3.89.07.14L9 12H6c0-3.87 3.13-7 7-7s7 3.13 7 7-3.13 7-7 7c-1.93 0-3.68-.79-4.94-2.06l-1.42 1.42C8.27 19.99 10.51 21 13 21c4.97 0 9-4.03 9-9s-4.03-9-9-9zm-1 5v5l4.28 2.54.72-1.21-3.5-2.08V8H12z\"/>";
    private const string IconPrevious = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.41 7.41L14 6l-6 6 6 6 1.41-1.41L10.83 12z\"/>";
    private const string IconNext = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 6L8.59 7.41 13.17 12l-4.58 4.59L10 18l6-6z\"/>";

    /// <summary>
    /// Çıkış seçiliyken miktar stoktan fazlaysa sepet hatalıdır.
    /// </summary>
    private bool HasInvalidOutbound => !_inbound && _lines.Any(l => l.Quantity > l.StockQuantity);

    /// <summary>
    /// Saving needs every condition at once: no save in progress, at least one line, no line at
    /// zero or below, and no outbound line above its stock. Example: an outbound cart holding 5 of
    /// a product with 3 in stock fails because of HasInvalidOutbound.
    /// </summary>
    private bool CanSave => !_saving && _lines.Count > 0 && _lines.All(l => l.Quantity > 0) && !HasInvalidOutbound;

    /// <summary>
    /// The sequence numbers are fixed per source position, and the Blazor diff matches frames by
    /// them. A foreach reuses the same numbers for every row, which is allowed. When markup is
    /// added, the new frames need their own increasing numbers rather than copies of existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // PageTitle sets the browser tab title from this child content.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Stok Hareketi | PelvaZa")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "stk-shell stk-shell-compact");

        // --- BAŞLIK VE İŞLEM TÜRÜ ---
        builder.OpenElement(5, "header");
        builder.AddAttribute(6, "class", "stk-header");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "d-flex align-center gap-2");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "stk-icon-badge");
        builder.OpenComponent<MudIcon>(11);
        builder.AddComponentParameter(12, "Icon", IconDirection);
        builder.AddComponentParameter(13, "Size", Size.Small);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(14, " ");
        builder.AddMarkupContent(15, "<div><h1 class=\"stk-title\">Stok Hareketi</h1>\n<p class=\"stk-sub\">Toplu giriş / çıkış sepeti</p></div>");
        builder.CloseElement();
        builder.AddMarkupContent(16, " ");
        builder.OpenElement(17, "div");
        // The wrapper's is-in or is-out class and each button's is-active class follow _inbound.
        // Clicks do not set the field directly; they go through SetDirectionAsync, which may ask
        // for confirmation first.
        builder.AddAttribute(18, "class", "stk-dir-switch " + (_inbound ? "is-in" : "is-out"));
        builder.AddAttribute(19, "role", "group");
        builder.AddAttribute(20, "aria-label", "Stok işlem türü");
        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "type", "button");
        builder.AddAttribute(23, "class", "stk-dir-opt " + (_inbound ? "is-active" : ""));
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDirectionAsync(true)));
        builder.AddMarkupContent(25, " Stok Giriş ");
        builder.CloseElement();
        builder.AddMarkupContent(26, " ");
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "type", "button");
        builder.AddAttribute(29, "class", "stk-dir-opt " + (!_inbound ? "is-active" : ""));
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDirectionAsync(false)));
        builder.AddMarkupContent(31, " Stok Çıkış ");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // --- SESLİ KOMUT ONAYI ---
        if (Shop.PendingKind == "save-stock")
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "stk-voice-banner");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "d-flex align-center gap-2");
            builder.OpenComponent<MudIcon>(36);
            builder.AddComponentParameter(37, "Icon", IconMic);
            builder.AddComponentParameter(38, "Color", Color.Info);
            builder.AddComponentParameter(39, "Size", Size.Small);
            builder.CloseComponent();
            builder.AddMarkupContent(40, " ");
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "stk-voice-text");
            // The banner text comes straight from the service, so it describes whatever action is
            // pending there.
            builder.AddContent(43, Shop.PendingMessage);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(44, " ");
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "d-flex gap-2");
            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "type", "button");
            builder.AddAttribute(49, "class", "stk-voice-btn confirm");
            // "Evet" confirms through ConfirmVoiceAsync, which also reloads history on success;
            // "Vazgeç" only cancels the pending action and reports the result.
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmVoiceAsync));
            builder.AddContent(51, "Evet, Onayla");
            builder.CloseElement();
            builder.AddMarkupContent(52, " ");
            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "type", "button");
            builder.AddAttribute(55, "class", "stk-voice-btn decline");
            builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeclineAsync));
            builder.AddMarkupContent(57, "Vazgeç");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(58, "main");
        builder.AddAttribute(59, "class", "stk-body stk-body-v2");

        // --- ARAMA, KAMERA VE SEPET ---
        builder.OpenElement(60, "section");
        builder.AddAttribute(61, "class", "stk-card stk-ops-card");
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "stk-search-wrap");
        // Value is always null after a pick, so the box acts as an entry point rather than a bound
        // selection. MaxItems 12 matches Take(12) in SearchProducts. MinCharacters 1 and Immediate
        // start a query from the first typed character, and OpenOnFocus false keeps the list
        // closed until something is typed.
        builder.OpenComponent<MudAutocomplete<Product>>(64);
        builder.AddComponentParameter(65, "Value", _searchProduct);
        builder.AddComponentParameter(66, "ValueChanged", EventCallback.Factory.Create<Product>(this, OnSearchProductSelected));
        builder.AddComponentParameter(67, "SearchFunc", (Func<string, CancellationToken, Task<IEnumerable<Product>>>)SearchProducts);
        builder.AddComponentParameter(68, "ToStringFunc", (Func<Product?, string>)ProductLabel);
        builder.AddComponentParameter(69, "Label", "Ürün Ara / Barkod Okut");
        builder.AddComponentParameter(70, "Placeholder", "Ürün adı, barkod veya ürün kodu...");
        builder.AddComponentParameter(71, "Variant", Variant.Outlined);
        builder.AddComponentParameter(72, "Margin", Margin.Dense);
        builder.AddComponentParameter(73, "Immediate", true);
        builder.AddComponentParameter(74, "ResetValueOnEmptyText", true);
        builder.AddComponentParameter(75, "CoerceText", false);
        builder.AddComponentParameter(76, "Clearable", true);
        builder.AddComponentParameter(77, "OpenOnFocus", false);
        builder.AddComponentParameter(78, "MinCharacters", 1);
        builder.AddComponentParameter(79, "MaxItems", (int?)12);
        builder.AddComponentParameter(80, "Adornment", Adornment.Start);
        builder.AddComponentParameter(81, "AdornmentIcon", IconSearch);
        builder.AddComponentParameter(82, "Class", "stk-search-field");
        builder.AddComponentParameter(83, "PopoverClass", "stk-search-popover");
        // The key changes after every pick or clear. Blazor then throws this autocomplete away and
        // builds a new one, which empties its typed text and internal state.
        builder.SetKey(_searchKey);
        // The captured reference lets FocusSearchAsync move focus back to the box. Because the key
        // forces a new instance, the capture is re-run and always points at the current box.
        builder.AddComponentReferenceCapture(84, value => _searchBox = (MudAutocomplete<Product>)value);
        builder.CloseComponent();
        builder.AddMarkupContent(85, " ");
        builder.OpenElement(86, "button");
        builder.AddAttribute(87, "type", "button");
        // The label, icon and class follow Camera.IsOpen. Camera.StateChanged is subscribed, so
        // the button also updates when the camera opens or closes from somewhere else.
        builder.AddAttribute(88, "class", "stk-btn-cam " + (Camera.IsOpen ? "is-cam-active" : ""));
        builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCamera));
        builder.AddAttribute(90, "title", "Kamera ile Barkod Tara");
        builder.OpenComponent<MudIcon>(91);
        builder.AddComponentParameter(92, "Icon", Camera.IsOpen ? IconCameraOff : IconCamera);
        builder.AddComponentParameter(93, "Size", Size.Small);
        builder.CloseComponent();
        builder.AddMarkupContent(94, " ");
        builder.OpenElement(95, "span");
        builder.AddContent(96, Camera.IsOpen ? "Kapat" : "Kamera");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(97, "div");
        builder.AddAttribute(98, "class", "stk-cart-panel");
        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "stk-cart-head");
        builder.AddMarkupContent(101, "<span class=\"stk-card-title-inline\">Stok Hareketi Sepeti</span> ");
        builder.OpenElement(102, "span");
        builder.AddAttribute(103, "class", "stk-sum-badge");
        // Counts distinct cart lines, one per product, not the total quantity.
        builder.AddContent(104, _lines.Count);
        builder.AddMarkupContent(105, " ürün çeşidi");
        builder.CloseElement();
        builder.CloseElement();

        // An empty cart shows a hint in place of the table; the hint says stock stays unchanged
        // until the cart is saved.
        if (_lines.Count == 0)
        {
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "stk-cart-empty");
            builder.OpenComponent<MudIcon>(108);
            builder.AddComponentParameter(109, "Icon", IconEmptyCart);
            builder.CloseComponent();
            builder.AddMarkupContent(110, " ");
            builder.AddMarkupContent(111, "<p>Barkod okutun veya ürün arayıp sepete ekleyin. Kayıt edilene kadar stok değişmez.</p>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "stk-cart-scroll");
            builder.OpenElement(114, "table");
            builder.AddAttribute(115, "class", "stk-cart-table");
            builder.AddMarkupContent(116, "<thead><tr><th>Görsel</th>\n<th>Ürün</th>\n<th class=\"num\">Mevcut</th>\n<th>Birim</th>\n<th class=\"qty\">İşlem Miktarı</th>\n<th class=\"num\">Sonrası</th>\n<th></th></tr></thead>\n");
            builder.OpenElement(117, "tbody");
            foreach (var line in _lines)
            {
                // The "after" stock comes from the line itself for the current direction. isBad
                // applies the same rule as HasInvalidOutbound, so a red row and a disabled save
                // button always appear together.
                var after = line.StockAfter(_inbound);
                var isBad = !_inbound && line.Quantity > line.StockQuantity;

                builder.OpenElement(118, "tr");
                builder.AddAttribute(119, "class", isBad ? "is-bad" : "");

                builder.OpenElement(120, "td");
                builder.OpenElement(121, "img");
                builder.AddAttribute(122, "class", "stk-cart-img");
                // ProductImageStore builds the displayed URL from the stored image path.
                builder.AddAttribute(123, "src", ProductImageStore.DisplayUrl(line.ImagePath));
                builder.AddAttribute(124, "alt");
                // When the image fails to load, the handler first sets itself to null so a failing
                // fallback image cannot fire it again, then swaps in the placeholder image.
                builder.AddAttribute(125, "onerror", "this.onerror=null; this.src='images/no-image-icon-4.png';");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(126, "td");
                builder.OpenElement(127, "div");
                builder.AddAttribute(128, "class", "stk-cart-name");
                builder.AddAttribute(129, "title", line.Name);
                builder.AddContent(130, line.Name);
                builder.CloseElement();
                // The barcode line under the name is left out when the product has no barcode.
                if (!string.IsNullOrWhiteSpace(line.Barcode))
                {
                    builder.OpenElement(131, "div");
                    builder.AddAttribute(132, "class", "stk-cart-meta");
                    builder.AddContent(133, line.Barcode);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(134, "td");
                builder.AddAttribute(135, "class", "num");
                builder.AddContent(136, FormatQty(line.StockQuantity));
                builder.CloseElement();

                builder.OpenElement(137, "td");
                builder.AddContent(138, line.Unit);
                builder.CloseElement();

                builder.OpenElement(139, "td");
                builder.AddAttribute(140, "class", "qty");
                builder.OpenElement(141, "div");
                builder.AddAttribute(142, "class", "stk-qty-editor");
                builder.OpenElement(143, "button");
                builder.AddAttribute(144, "type", "button");
                builder.AddAttribute(145, "class", "stk-qty-btn");
                // The minus button sends the negative of the same step the plus button adds. The
                // step size is decided by StockDraftService.AdjustStep from a Product built out of
                // this line.
                builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AdjustLine(line.ProductId, -StockDraftService.AdjustStep(ToProductStub(line)))));
                builder.AddMarkupContent(147, "−");
                builder.CloseElement();
                builder.AddMarkupContent(148, " ");
                builder.OpenElement(149, "input");
                builder.AddAttribute(150, "class", "stk-qty-input");
                builder.AddAttribute(151, "type", "text");
                builder.AddAttribute(152, "inputmode", "decimal");
                // Shows the stored quantity, formatted in Turkish, so 2.5 appears as "2,5". A
                // typed value is handled only on the change event, which fires when the field is
                // committed, not on each keystroke.
                builder.AddAttribute(153, "value", FormatQty(line.Quantity));
                builder.AddAttribute(154, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnLineQtyChanged(line.ProductId, e.Value?.ToString())));
                builder.CloseElement();
                builder.AddMarkupContent(155, " ");
                builder.OpenElement(156, "button");
                builder.AddAttribute(157, "type", "button");
                builder.AddAttribute(158, "class", "stk-qty-btn");
                builder.AddAttribute(159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AdjustLine(line.ProductId, StockDraftService.AdjustStep(ToProductStub(line)))));
                builder.AddContent(160, "+");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(161, "td");
                // A bad row's result cell gets "bad"; otherwise it gets "in" or "out" to follow
                // the direction.
                builder.AddAttribute(162, "class", "num " + (isBad ? "bad" : _inbound ? "in" : "out"));
                builder.AddContent(163, FormatQty(after));
                builder.CloseElement();

                builder.OpenElement(164, "td");
                builder.OpenElement(165, "button");
                builder.AddAttribute(166, "type", "button");
                builder.AddAttribute(167, "class", "stk-line-del");
                builder.AddAttribute(168, "title", "Sil");
                // The lambda captures the loop's line, so each delete button removes its own
                // product id.
                builder.AddAttribute(169, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveLine(line.ProductId)));
                builder.OpenComponent<MudIcon>(170);
                builder.AddComponentParameter(171, "Icon", IconDelete);
                builder.AddComponentParameter(172, "Size", Size.Small);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(173, "div");
        builder.AddAttribute(174, "class", "stk-cart-footer");
        builder.OpenComponent<MudTextField<string>>(175);
        builder.AddComponentParameter(176, "Value", _note);
        builder.AddComponentParameter(177, "ValueChanged", EventCallback.Factory.Create<string>(this, OnNoteChanged));
        builder.AddComponentParameter(178, "Label", "Açıklama (isteğe bağlı)");
        builder.AddComponentParameter(179, "Variant", Variant.Outlined);
        builder.AddComponentParameter(180, "Margin", Margin.Dense);
        builder.AddComponentParameter(181, "MaxLength", 300);
        builder.AddComponentParameter(182, "Class", "stk-note-field");
        builder.AddComponentParameter(183, "Immediate", true);
        builder.CloseComponent();
        builder.AddMarkupContent(184, " ");
        builder.OpenElement(185, "div");
        builder.AddAttribute(186, "class", "stk-cart-actions");
        builder.OpenElement(187, "button");
        builder.AddAttribute(188, "type", "button");
        builder.AddAttribute(189, "class", "stk-btn-clear");
        // Clearing is blocked during a save and pointless on an empty cart. ClearCartAsync checks
        // the empty case again.
        builder.AddAttribute(190, "disabled", _saving || _lines.Count == 0);
        builder.AddAttribute(191, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearCartAsync));
        builder.OpenComponent<MudIcon>(192);
        builder.AddComponentParameter(193, "Icon", IconClear);
        builder.AddComponentParameter(194, "Size", Size.Small);
        builder.CloseComponent();
        builder.AddMarkupContent(195, " ");
        builder.AddMarkupContent(196, "<span>Temizle</span>");
        builder.CloseElement();
        builder.AddMarkupContent(197, " ");
        builder.OpenElement(198, "button");
        builder.AddAttribute(199, "type", "button");
        builder.AddAttribute(200, "class", "stk-btn-submit " + (_inbound ? "is-in" : "is-out"));
        // The button is disabled through CanSave, and SaveAsync checks CanSave again, because a
        // click could arrive before the disabled state is rendered.
        builder.AddAttribute(201, "disabled", !CanSave);
        builder.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // While _saving is true a spinner and "Kaydediliyor..." replace the icon and the
        // direction-specific label.
        if (_saving)
        {
            builder.OpenComponent<MudProgressCircular>(203);
            builder.AddComponentParameter(204, "Size", Size.Small);
            builder.AddComponentParameter(205, "Indeterminate", true);
            builder.AddComponentParameter(206, "Class", "mr-2");
            builder.CloseComponent();
            builder.AddMarkupContent(207, " ");
            builder.AddMarkupContent(208, "<span>Kaydediliyor...</span>");
        }
        else
        {
            builder.OpenComponent<MudIcon>(209);
            builder.AddComponentParameter(210, "Icon", IconSave);
            builder.AddComponentParameter(211, "Size", Size.Small);
            builder.CloseComponent();
            builder.AddMarkupContent(212, " ");
            builder.OpenElement(213, "span");
            builder.AddContent(214, _inbound ? "Girişi Kaydet" : "Çıkışı Kaydet");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // --- SON STOK HAREKETLERİ ---
        builder.OpenElement(215, "section");
        builder.AddAttribute(216, "class", "stk-card stk-recent-card");
        builder.OpenElement(217, "div");
        builder.AddAttribute(218, "class", "stk-recent-header");
        builder.OpenElement(219, "div");
        builder.AddAttribute(220, "class", "d-flex align-center gap-2");
        builder.OpenComponent<MudIcon>(221);
        builder.AddComponentParameter(222, "Icon", IconHistory);
        builder.AddComponentParameter(223, "Size", Size.Small);
        builder.AddComponentParameter(224, "Color", Color.Info);
        builder.CloseComponent();
        builder.AddMarkupContent(225, " ");
        builder.AddMarkupContent(226, "<span class=\"fw-bold\" style=\"font-size: 0.95rem;\">Son Stok Hareketleri</span> ");
        builder.OpenElement(227, "span");
        builder.AddAttribute(228, "class", "stk-sum-badge");
        builder.AddAttribute(229, "style", "font-size: 0.72rem;");
        builder.AddContent(230, "Toplam ");
        // Shows the total across all pages, not the number of rows on the current page.
        builder.AddContent(231, _totalCount);
        builder.AddContent(232, " hareket");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(233, " ");
        builder.OpenElement(234, "div");
        builder.AddAttribute(235, "class", "stk-page-size-picker");
        builder.AddMarkupContent(236, "<span>Sayfa Başına:</span> ");
        builder.OpenElement(237, "button");
        builder.AddAttribute(238, "type", "button");
        // Each size button is marked active when it matches _pageSize; clicking the active size
        // does nothing in ChangePageSize.
        builder.AddAttribute(239, "class", "stk-size-btn " + (_pageSize == 10 ? "active" : ""));
        builder.AddAttribute(240, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangePageSize(10)));
        builder.AddContent(241, "10");
        builder.CloseElement();
        builder.AddMarkupContent(242, " ");
        builder.OpenElement(243, "button");
        builder.AddAttribute(244, "type", "button");
        builder.AddAttribute(245, "class", "stk-size-btn " + (_pageSize == 20 ? "active" : ""));
        builder.AddAttribute(246, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangePageSize(20)));
        builder.AddContent(247, "20");
        builder.CloseElement();
        builder.AddMarkupContent(248, " ");
        builder.OpenElement(249, "button");
        builder.AddAttribute(250, "type", "button");
        builder.AddAttribute(251, "class", "stk-size-btn " + (_pageSize == 50 ? "active" : ""));
        builder.AddAttribute(252, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangePageSize(50)));
        builder.AddContent(253, "50");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // An empty _recent hides both the table and the pager. This also happens when the first
        // load failed and the list was never filled.
        if (_recent.Count == 0)
        {
            builder.AddMarkupContent(254, "<div class=\"stk-cart-empty\" style=\"min-height: 100px;\"><p>Henüz kayıtlı stok hareketi bulunmuyor.</p></div>");
        }
        else
        {
            builder.OpenElement(255, "div");
            builder.AddAttribute(256, "class", "stk-table-scroll");
            builder.OpenElement(257, "table");
            builder.AddAttribute(258, "class", "stk-table");
            builder.AddMarkupContent(259, "<thead><tr><th class=\"stk-th\">Tarih / Saat</th>\n<th class=\"stk-th\">İşlem Türü</th>\n<th class=\"stk-th\">Ürün Adı</th>\n<th class=\"stk-th\" style=\"text-align: right;\">Miktar</th>\n<th class=\"stk-th\" style=\"text-align: right;\">Önceki Stok</th>\n<th class=\"stk-th\" style=\"text-align: right;\">Sonraki Stok</th>\n<th class=\"stk-th\">Açıklama</th></tr></thead>\n");
            builder.OpenElement(260, "tbody");
            foreach (var move in _recent)
            {
                builder.OpenElement(261, "tr");
                builder.AddAttribute(262, "class", "stk-tr");

                builder.OpenElement(263, "td");
                builder.AddAttribute(264, "class", "stk-td");
                builder.AddAttribute(265, "style", "white-space: nowrap; color: var(--nx-muted); font-size: 0.75rem;");
                // CreatedAt is turned into the local time of the process before formatting, for
                // example "05.03.2024 14:07" with day first and a 24-hour clock.
                builder.AddContent(266, move.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Tr));
                builder.CloseElement();

                builder.OpenElement(267, "td");
                builder.AddAttribute(268, "class", "stk-td");
                builder.OpenElement(269, "span");
                builder.AddAttribute(270, "class", "stk-badge-pill " + (move.IsInbound ? "is-in" : "is-out"));
                builder.AddContent(271, move.IsInbound ? "Stok Girişi" : "Stok Çıkışı");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(272, "td");
                builder.AddAttribute(273, "class", "stk-td");
                builder.OpenElement(274, "div");
                builder.AddAttribute(275, "class", "fw-bold");
                builder.AddAttribute(276, "style", "color: var(--nx-text);");
                // A movement whose Product came back null shows "Silinmiş Ürün" and an empty unit,
                // rather than failing.
                builder.AddContent(277, move.Product?.Name ?? "Silinmiş Ürün");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(278, "td");
                builder.AddAttribute(279, "class", "stk-td stk-tbl-qty " + (move.IsInbound ? "is-in" : "is-out"));
                builder.AddAttribute(280, "style", "text-align: right;");
                // Signed puts + or − in front of the quantity, and the unit follows after a space.
                builder.AddContent(281, Signed(move));
                builder.AddContent(282, " ");
                builder.AddContent(283, move.Product?.Unit ?? "");
                builder.CloseElement();

                builder.OpenElement(284, "td");
                builder.AddAttribute(285, "class", "stk-td");
                builder.AddAttribute(286, "style", "text-align: right;");
                builder.AddContent(287, FormatQty(move.StockBefore));
                builder.CloseElement();

                builder.OpenElement(288, "td");
                builder.AddAttribute(289, "class", "stk-td stk-tbl-after");
                builder.AddAttribute(290, "style", "text-align: right;");
                builder.AddContent(291, FormatQty(move.StockAfter));
                builder.CloseElement();

                builder.OpenElement(292, "td");
                builder.AddAttribute(293, "class", "stk-td stk-tbl-note");
                // The full note goes into the tooltip; an empty note shows a dash in the cell.
                builder.AddAttribute(294, "title", move.Note);
                builder.AddContent(295, string.IsNullOrWhiteSpace(move.Note) ? "—" : move.Note);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(296, "div");
            builder.AddAttribute(297, "class", "stk-pagination-bar");
            builder.OpenElement(298, "span");
            builder.AddAttribute(299, "class", "stk-pager-info");
            // Example: page 3 of 23 movements at 10 per page shows "Sayfa 3 / 3 (21 - 23 arası)".
            // The start is (3−1)*10+1 = 21, and the end is min(30, 23) = 23.
            if (_totalCount > 0)
            {
                builder.OpenElement(300, "span");
                builder.AddMarkupContent(301, " Sayfa ");
                builder.AddContent(302, _currentPage);
                builder.AddContent(303, " / ");
                builder.AddContent(304, TotalPages);
                builder.AddMarkupContent(305, " (");
                builder.AddContent(306, (_currentPage - 1) * _pageSize + 1);
                builder.AddContent(307, " - ");
                builder.AddContent(308, Math.Min(_currentPage * _pageSize, _totalCount));
                builder.AddMarkupContent(309, " arası) ");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(310, " ");
            builder.OpenElement(311, "div");
            builder.AddAttribute(312, "class", "stk-pager-btns");
            builder.OpenElement(313, "button");
            builder.AddAttribute(314, "type", "button");
            builder.AddAttribute(315, "class", "stk-page-nav-btn");
            // Disabled on the first page. ChangePage rejects out-of-range pages anyway.
            builder.AddAttribute(316, "disabled", _currentPage <= 1);
            // The lambda reads _currentPage when it is clicked, not when the page was rendered.
            builder.AddAttribute(317, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangePage(_currentPage - 1)));
            builder.AddAttribute(318, "title", "Önceki");
            builder.OpenComponent<MudIcon>(319);
            builder.AddComponentParameter(320, "Icon", IconPrevious);
            builder.AddComponentParameter(321, "Size", Size.Small);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(322, " ");
            builder.OpenElement(323, "button");
            builder.AddAttribute(324, "type", "button");
            builder.AddAttribute(325, "class", "stk-page-nav-btn");
            // Disabled on the last page, using the same TotalPages formula that LoadRecentAsync
            // uses for clamping.
            builder.AddAttribute(326, "disabled", _currentPage >= TotalPages);
            builder.AddAttribute(327, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangePage(_currentPage + 1)));
            builder.AddAttribute(328, "title", "Sonraki");
            builder.OpenComponent<MudIcon>(329);
            builder.AddComponentParameter(330, "Icon", IconNext);
            builder.AddComponentParameter(331, "Size", Size.Small);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs in this order: mark stock as the focus, copy the draft, optionally add the query-string
    /// product, subscribe to events, load history, then focus the search box. The subscriptions
    /// come after the first Pull, so that early copy cannot race an event handler.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Shop.FocusStock();
        Pull();

        // Only positive ids trigger a lookup. An id with no matching product is ignored silently,
        // and the cart is left as it was.
        if (ProductId.HasValue && ProductId.Value > 0)
        {
            var p = await DbContext.Products.AsNoTracking().FirstOrDefaultAsync(x => x.Id == ProductId.Value);
            // AddOrIncrement adds a line or bumps the existing one. Opening the page twice with
            // the same id therefore adds to that line's quantity.
            if (p is not null) Stock.AddOrIncrement(p);
            Pull();
        }

        // One handler serves all four events, because every one of them only needs a fresh copy of
        // the draft and a re-render.
        Stock.Changed += OnDraftChanged;
        Shop.Changed += OnDraftChanged;
        Camera.StateChanged += OnDraftChanged;
        Live.OnStateChanged += OnDraftChanged;

        await LoadRecentAsync();
        await FocusSearchAsync();
    }

    /// <summary>
    /// The events may fire outside the renderer's synchronization context. InvokeAsync moves
    /// StateHasChanged back onto it, which Blazor requires.
    /// </summary>
    private void OnDraftChanged()
    {
        Pull();
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The single place where service state flows into the page. It is called after every service
    /// call that may change the draft, so the fields never drift from the draft for long.
    /// </summary>
    private void Pull()
    {
        _inbound = Stock.Inbound;
        _note = Stock.Note;
        _lines = Stock.Lines.ToList();
    }

    /// <summary>
    /// Example: "  tedarikçi iadesi  " is stored as "tedarikçi iadesi", and a note of only spaces
    /// is stored as null.
    /// </summary>
    private void PushNote()
    {
        Stock.Note = string.IsNullOrWhiteSpace(_note) ? null : _note.Trim();
    }

    /// <summary>
    /// The note field is Immediate, so this runs on every keystroke. The draft note and the
    /// pending-action check are updated each time.
    /// </summary>
    private void OnNoteChanged(string value)
    {
        _note = value;
        PushNote();
        Shop.InvalidatePending();
    }

    /// <summary>
    /// Picking the direction that is already active does nothing. Switching with a non-empty cart
    /// asks first and keeps the lines; only the direction changes.
    /// </summary>
    private async Task SetDirectionAsync(bool inbound)
    {
        if (_inbound == inbound) return;

        if (_lines.Count > 0)
        {
            var confirmed = await DialogService.ShowMessageBoxAsync(
                "İşlem Türünü Değiştir",
                "Sepette ürünler var. Giriş/çıkış türünü değiştirmek istiyor musunuz? Sepet korunur.",
                yesText: "Değiştir",
                cancelText: "Vazgeç");

            // ShowMessageBoxAsync returns null when the box is dismissed without a choice, so
            // anything but true counts as a cancel.
            if (confirmed != true) return;
        }

        // Both the local copy and the draft are set, so the button styles change at once and a
        // later Pull returns the same value.
        _inbound = inbound;
        Stock.Inbound = inbound;
        Shop.InvalidatePending();
    }

    /// <summary>
    /// The camera is opened or closed through ShopCommandService rather than the camera itself, and
    /// the reply's message is shown. A failed reply shows as a warning rather than info.
    /// </summary>
    private async Task ToggleCamera()
    {
        var reply = Camera.IsOpen
            ? await Shop.CloseCameraAsync()
            : await Shop.OpenCameraAsync();

        Snackbar.Add(reply.Message, reply.Success ? Severity.Info : Severity.Warning);
    }

    /// <summary>
    /// A confirmed pending save can change the draft, so the page pulls it. On success it jumps to
    /// page 1 and reloads, where the newest movements appear because history is ordered by Id
    /// descending.
    /// </summary>
    private async Task ConfirmVoiceAsync()
    {
        var reply = await Shop.ConfirmPendingAsync();
        Pull();

        if (reply.Success)
        {
            _currentPage = 1;
            await LoadRecentAsync();
        }

        Snackbar.Add(reply.Message, reply.Success ? Severity.Success : Severity.Warning);
    }

    /// <summary>
    /// Cancelling only reports the service's message. Any change in the service's state arrives
    /// through Shop.Changed.
    /// </summary>
    private async Task DeclineAsync()
    {
        var reply = await Shop.CancelPendingAsync();
        Snackbar.Add(reply.Message, Severity.Info);
    }

    /// <summary>
    /// Has to remove exactly the handlers added in OnInitializedAsync. If one is missed, a service
    /// keeps a reference to this page and keeps calling into it.
    /// </summary>
    public void Dispose()
    {
        Stock.Changed -= OnDraftChanged;
        Shop.Changed -= OnDraftChanged;
        Camera.StateChanged -= OnDraftChanged;
        Live.OnStateChanged -= OnDraftChanged;
    }

    // --- ÜRÜN ARAMA ALANI (MUDAUTOCOMPLETE) ---
    private MudAutocomplete<Product>? _searchBox;
    /// <summary>
    /// Bound as the autocomplete's Value. It is always reset to null, so a picked product never
    /// stays shown in the box.
    /// </summary>
    private Product? _searchProduct;
    private int _searchKey;     // her seçim sonrası temiz bir arama kutusu için artırılır

    /// <summary>
    /// Bir ürün seçildiğinde sepete ekler ve arama kutusunu boşaltıp yeniden odaklar.
    /// </summary>
    private async Task OnSearchProductSelected(Product? product)
    {
        // The value is reset and the key bumped before the null check. A clear (null) therefore
        // also rebuilds the box.
        _searchProduct = null;
        _searchKey++;

        if (product is null) return;

        // Mirrors the query-string path: add or increment, copy the draft, run the pending-action
        // check, then hand focus back so the next barcode can be scanned straight away.
        Shop.FocusStock();
        Stock.AddOrIncrement(product);
        Pull();
        Shop.InvalidatePending();
        await FocusSearchAsync();
    }

    /// <summary>
    /// The short delay lets the re-render, including any rebuilt autocomplete, finish before
    /// focusing. Failures are swallowed, so a focus problem never breaks the caller.
    /// </summary>
    private async Task FocusSearchAsync()
    {
        try
        {
            await Task.Delay(50); // UI yenilenmesini bekle
            if (_searchBox is not null)
            {
                await _searchBox.FocusAsync();
            }
        }
        catch { /* Ignore focus errors */ }
    }

    /// <summary>
    /// An empty or whitespace term returns nothing without a query. Otherwise only active products
    /// match, and the name, barcode or product code has to contain the trimmed, lower-cased term.
    /// </summary>
    private async Task<IEnumerable<Product>> SearchProducts(string value, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(value)) return Array.Empty<Product>();

        // Example: "  ABC12 " becomes "abc12". Barcodes and codes are lower-cased in the query as
        // well, so the match ignores letter case.
        var term = value.Trim().ToLower();

        // Sorted by name and capped at 12 rows, the same cap as the autocomplete's MaxItems. The
        // token lets the component cancel a query that a newer keystroke has replaced.
        return await DbContext.Products
            .AsNoTracking()
            .Where(p => p.IsActive && (p.Name.ToLower().Contains(term) || (p.Barcode != null && p.Barcode.ToLower().Contains(term)) || (p.ProductCode != null && p.ProductCode.ToLower().Contains(term))))
            .OrderBy(p => p.Name)
            .Take(12)
            .ToListAsync(token);
    }

    /// <summary>
    /// The label is the name, with " (Pasif)" added for inactive products, then " · barcode", or "
    /// · product code" when there is no barcode. Example: an inactive "Un" with barcode 869 gives
    /// "Un (Pasif) · 869". A null product gives an empty string.
    /// </summary>
    private static string ProductLabel(Product? product)
    {
        if (product is null) return string.Empty;
        var stateLabel = product.IsActive ? product.Name : $"{product.Name} (Pasif)";
        if (!string.IsNullOrWhiteSpace(product.Barcode))
        {
            return $"{stateLabel} · {product.Barcode}";
        }
        return !string.IsNullOrWhiteSpace(product.ProductCode)
            ? $"{stateLabel} · {product.ProductCode}"
            : stateLabel;
    }

    // --- MİKTAR İŞLEMLERİ ---

    private void AdjustLine(int productId, decimal delta)
    {
        // The service applies the signed delta, and whatever lower bound it keeps is decided
        // there. The page then pulls the result rather than computing it locally.
        Stock.AdjustLineQuantity(productId, delta);
        Pull();
        Shop.InvalidatePending();
    }

    /// <summary>
    /// Parsing is tried twice. First commas become dots and the text is read with the invariant
    /// culture: "1,5" becomes 1.5. If that fails, the original text is read as Turkish: "1.234,5"
    /// gives "1.234.5" in the first try, which fails, and then 1234.5 in the second.
    /// </summary>
    private void OnLineQtyChanged(int productId, string? text)
    {
        if (!decimal.TryParse((text ?? string.Empty).Replace(',', '.'),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out var qty)
            && !decimal.TryParse(text, System.Globalization.NumberStyles.Number, Tr, out qty))
        {
            // On unreadable text the draft is left alone and the page pulls again, so the stored
            // quantity stays the one in force.
            Pull();
            return;
        }

        // The parsed number is passed to the service as it is, and the service decides how a zero
        // or negative value is stored.
        Stock.SetLineQuantity(productId, qty);
        Pull();
        Shop.InvalidatePending();
    }

    private void RemoveLine(int productId)
    {
        Stock.RemoveLine(productId);
        Pull();
        Shop.InvalidatePending();
    }

    /// <summary>
    /// Asks before removing every line, and returns on an empty cart or any answer other than true.
    /// </summary>
    private async Task ClearCartAsync()
    {
        if (_lines.Count == 0) return;

        var confirmed = await DialogService.ShowMessageBoxAsync(
            "Sepeti Temizle",
            "Sepetteki tüm ürünler kaldırılacak. Devam edilsin mi?",
            yesText: "Temizle",
            cancelText: "Vazgeç");

        if (confirmed != true) return;

        Stock.ClearCart();
        // _note is cleared here, but the Pull that follows replaces it with whatever note the
        // draft still holds after ClearCart.
        _note = null;
        Pull();
        Shop.InvalidatePending();
        await FocusSearchAsync();
    }

    /// <summary>
    /// The order matters. The note is pushed first so the commit sees the latest text, then stock
    /// is marked as the focus, then the commit runs. Pull runs whatever the outcome, and only a
    /// success resets the note, jumps to page 1 and reloads the history.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_saving || !CanSave) return;

        _saving = true;
        try
        {
            PushNote();
            Shop.FocusStock();

            var reply = await Shop.CommitStockFromScreenAsync();
            Pull();

            if (reply.Success)
            {
                _note = null;
                _currentPage = 1;
                await LoadRecentAsync();
                await FocusSearchAsync();
            }

            Snackbar.Add(reply.Message, reply.Success ? Severity.Success : Severity.Warning);
        }
        catch
        {
            Snackbar.Add("Hareket kaydedilemedi. Sepet korundu.", Severity.Error);
        }
        finally
        {
            _saving = false;
        }
    }

    // --- PAGINATION & TABLO LOADERS ---
    private async Task LoadRecentAsync()
    {
        // The rows are counted first so the current page can be clamped before it is read.
        // Example: on page 5 at 10 per page with 42 rows, the maximum is 5, so the page stays;
        // after a switch to 50 per page the maximum is 1. Failures are swallowed, and fields set
        // before the failure keep their new values.
        try
        {
            _totalCount = await DbContext.StockMovements.AsNoTracking().CountAsync();

            var maxPage = Math.Max(1, (int)Math.Ceiling((double)_totalCount / _pageSize));
            if (_currentPage > maxPage) _currentPage = maxPage;
            if (_currentPage < 1) _currentPage = 1;

            // Newest first by Id. Skip and Take pick the page, and Include loads each movement's
            // product for the name and unit columns.
            _recent = await DbContext.StockMovements
                .AsNoTracking()
                .Include(m => m.Product)
                .OrderByDescending(m => m.Id)
                .Skip((_currentPage - 1) * _pageSize)
                .Take(_pageSize)
                .ToListAsync();
        }
        catch (Exception)
        {
            // VT okunamadıysa hata fırlatma, sessizce devam et
        }
    }

    /// <summary>
    /// Ignores pages outside 1..TotalPages and the page already shown, so repeated clicks cause no
    /// reload.
    /// </summary>
    private async Task ChangePage(int newPage)
    {
        if (newPage < 1 || newPage > TotalPages || newPage == _currentPage) return;
        _currentPage = newPage;
        await LoadRecentAsync();
    }

    /// <summary>
    /// A new size always resets to page 1, because the old page number would point at different
    /// rows under the new size.
    /// </summary>
    private async Task ChangePageSize(int size)
    {
        if (size == _pageSize) return;
        _pageSize = size;
        _currentPage = 1;
        await LoadRecentAsync();
    }

    /// <summary>
    /// AdjustStep takes a Product, so the line's id, name, unit, weighing flag and stock are copied
    /// into a temporary Product that is used only to work out the step.
    /// </summary>
    private static Product ToProductStub(StockCartLine line) => new()
    {
        Id = line.ProductId,
        Name = line.Name,
        Unit = line.Unit,
        IsWeighted = line.IsWeighted,
        StockQuantity = line.StockQuantity
    };

    /// <summary>
    /// Up to three decimals in Turkish format, with no thousands grouping: 12.5 gives "12,5", 3
    /// gives "3", 1.23456 gives "1,235" and 1500 gives "1500".
    /// </summary>
    private static string FormatQty(decimal value) => value.ToString("0.###", Tr);

    /// <summary>
    /// Inbound moves get "+" and outbound moves get the "−" minus sign rather than a hyphen.
    /// Example: an outbound move of 2.5 shows as "−2,5".
    /// </summary>
    private static string Signed(StockMovement move) => $"{(move.IsInbound ? "+" : "−")}{FormatQty(move.Quantity)}";
}

/*
 * Shows one product's stock history as a page. It reads the product, its stock movements and its
 * sale items through a short-lived database context, merges them into ProductMovementLine rows,
 * recomputes a running stock per row, and renders summary cards, filters, a paged table and print
 * actions from hand-written render-tree code. OnParametersSetAsync drives LoadAsync, which fills
 * _product, _allMovements and the three totals. Every later render reads those fields through
 * Filtered, PageRows, PageCount and PageNumbers, so filter and paging changes need no reload. The
 * print menu turns the currently filtered rows into an HTML statement and hands it to the report
 * output service or a preview dialog, while _outputBusy stops print and PDF jobs from overlapping.
 */
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using IxveRo.Data;
using IxveRo.Models;
using IxveRo.Services.Reports;
using IxveRo.Components.Pages.SalesComponents;

namespace IxveRo.Components.Pages;

/// <summary>
/// The int route constraint means only numeric ids reach ProductId; a non-numeric segment does not
/// match this route.
/// </summary>
[Route("/products/{ProductId:int}/movements")]
public class ProductMovements : ComponentBase
{
    /// <summary>
    /// Bound from the route; each new value runs OnParametersSetAsync, which resets paging and
    /// reloads every piece of data for that product.
    /// </summary>
    [Parameter] public int ProductId { get; set; }

    /// <summary>
    /// Used only in OnInitializedAsync, where any exception it throws is swallowed so the page
    /// still goes on to load.
    /// </summary>
    [Inject] private IDatabaseInitializationService DbInitService { get; set; } = null!;
    /// <summary>
    /// Receives the finished statement HTML for printing or PDF saving, always through
    /// RunOutputAsync.
    /// </summary>
    [Inject] private IReportOutputService ReportOutput { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    /// <summary>
    /// LoadAsync creates a new scope from this factory on every load, so its DbContext lives only
    /// for that load and is disposed with the scope.
    /// </summary>
    [Inject] private IServiceScopeFactory ScopeFactory { get; set; } = null!;

    /// <summary>
    /// Null both before the first load finishes and when no product has the requested id; _loaded
    /// tells these two cases apart.
    /// </summary>
    private Product? _product;
    /// <summary>
    /// Set true after any load attempt, whether the product was found, missing or the load failed;
    /// the not-found message renders only when this is true and _product is null.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Toggled by the print button; while true the render adds the print menu plus a separate catch
    /// button whose click closes it.
    /// </summary>
    private bool _printOpen;
    /// <summary>
    /// Guard flag for RunOutputAsync; true while a print or PDF job runs, so a second request in
    /// that time returns without doing anything.
    /// </summary>
    private bool _outputBusy;
    /// <summary>
    /// All merged movement lines, sorted newest first by LoadAsync; filters and paging read from
    /// this list without touching the database again.
    /// </summary>
    private List<ProductMovementLine> _allMovements = new();
    /// <summary>
    /// One-based current page; PageRows clamps it to 1..PageCount when slicing, and the paging
    /// handlers keep it inside that range.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Rows per page, bound to a select offering 10, 20 and 50; PageCount uses Math.Max so a zero
    /// here cannot divide by zero.
    /// </summary>
    private int _pageSize = 10;
    /// <summary>
    /// Free-text search over DocumentNo and Description; a blank or whitespace value applies no
    /// text filter.
    /// </summary>
    private string _query = "";
    /// <summary>
    /// Movement type filter; an empty string means all types, any other value must equal a
    /// MovementType label, ignoring case.
    /// </summary>
    private string _type = "";
    /// <summary>
    /// Inclusive bounds compared on the calendar day only; null leaves that side of the range open.
    /// </summary>
    private DateTime? _fromDate;
    private DateTime? _toDate;

    /// <summary>
    /// These sums cover every loaded movement, not just the filtered ones, so the summary cards and
    /// the statement header ignore the filters.
    /// </summary>
    private decimal _totalInbound;
    private decimal _totalOutbound;
    private decimal _totalSalesAmount;

    /// <summary>
    /// Turkish culture used for currency (C2) and quantity formatting; with the 0.## pattern a
    /// quantity of 2.5 shows as 2,5 and 3 shows as 3.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Inner SVG markup handed to MudIcon's Icon parameter through AddIcon; the next three
    /// constants are used the same way.
    /// </summary>
    private const string BackIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>";
    private const string StockActionIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 17.01V10h-2v7.01h-3L15 21l4-3.99h-3zM9 3L5 6.99h3V14h2V6.99h3L9 3z\"/>";
    private const string PrintIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 8H5c-1.66 0-3 1.34-3 3v6h4v4h12v-4h4v-6c0-1.660-1.34-3-3-3zm-3 11H8v-5h8v5zm3-7c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm-1-9H6v4h12V3z\"/>";
    private const string ReceiptIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M18 17H6v-2h12v2zm0-4H6v-2h12v2zm0-4H6V7h12v2zM3 22l1.5-1.5L6 22l1.5-1.5L9 22l1.5-1.5L12 22l1.5-1.5L15 22l1.5-1.5L18 22l1.5-1.5L21 22V2l-1.5 1.5L18 2l-1.5 1.5L15 2l-1.5 1.5L12 2l-1.5 1.5L9 2 7.5 3.5 6 2 4.5 3.5 3 2v20z\"/>";

    /// <summary>Unified line detail connecting stock movements, sales, or returns into a single unified chronological model for running stock calculations.</summary>
    public sealed class ProductMovementLine
    {
        /// <summary>
        /// Local time: stock movement timestamps and sale dates are converted with ToLocalTime
        /// during loading, and the table, date filters and sorting all use this value.
        /// </summary>
        public DateTime Date { get; set; }
        /// <summary>
        /// One of five fixed labels assigned in LoadAsync; the filter option values, GetTagClass
        /// and the revenue total compare against the same strings, so a label change has to be made
        /// in all of them.
        /// </summary>
        public string MovementType { get; set; } = string.Empty;
        /// <summary>
        /// Holds the operation key, a stored sale document number, or a generated fallback such as
        /// SM- or PS- followed by the record id; the text filter searches it.
        /// </summary>
        public string DocumentNo { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// Copied from the stock movement; sale lines always set it to false.
        /// </summary>
        public bool IsInbound { get; set; }
        /// <summary>
        /// At most one of InboundQty and OutboundQty is non-zero on a line; their difference is the
        /// line's stock change in the running-stock pass.
        /// </summary>
        public decimal InboundQty { get; set; }
        public decimal OutboundQty { get; set; }
        /// <summary>
        /// Only sale lines carry prices; stock movement lines leave both null, and the table shows
        /// a dash unless TotalPrice is above zero.
        /// </summary>
        public decimal? UnitPrice { get; set; }
        public decimal? TotalPrice { get; set; }
        /// <summary>
        /// Recomputed in LoadAsync by working back from the product's current stock, replacing any
        /// value set while the line was built.
        /// </summary>
        public decimal RunningStock { get; set; }
        /// <summary>
        /// Set only on sale lines; a positive value makes the row show a receipt-copy button.
        /// </summary>
        public int? SaleId { get; set; }
    }

    // -- markup --

    private static void AddIcon(RenderTreeBuilder builder, int sequence, string icon)
    {
        // Consumes sequence, sequence + 1 and sequence + 2, so callers skip three numbers after
        // the one they pass, as the back button passes 15 and resumes at 18.
        builder.OpenComponent<MudIcon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Icon", icon);
        builder.AddComponentParameter(sequence + 2, "Size", Size.Small);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the markup by hand. Sequence numbers are fixed positions in this method, so loop
    /// bodies reuse the same numbers on every row, and a new frame needs its own unused number so
    /// the diffing still lines up.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Ürün Hareketleri | ");
            // Falls back to a fixed application name while the product is not loaded or was not
            // found.
            title.AddContent(3, _product?.Name ?? "PelvaZa");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "page-shell nx-cust");

        // Header with product identity and actions
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "nx-move-top");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "nx-move-id");
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "nx-btn nx-btn-ghost");
        // Back always goes to the product list, regardless of which page the user came from.
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        AddIcon(builder, 15, BackIcon);
        builder.AddMarkupContent(18, "\n                ");
        builder.AddMarkupContent(19, "<span>Geri</span>");
        builder.CloseElement();

        // Before loading finishes, or when the product is missing, only a generic heading shows.
        if (_product == null)
        {
            builder.AddMarkupContent(20, "<h1>Ürün Hareketleri</h1>");
        }
        else
        {
            builder.OpenElement(21, "h1");
            builder.AddContent(22, _product.Name);
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n                ");
            builder.OpenElement(24, "p");
            builder.AddAttribute(25, "class", "nx-muted");
            // A blank or whitespace barcode shows the no-barcode wording instead of an empty
            // label.
            builder.AddContent(26, string.IsNullOrWhiteSpace(_product.Barcode) ? "Barkodsuz" : "Barkod: " + _product.Barcode);
            // The product may have no group; the null-conditional keeps such a product from
            // throwing here, and the span is then left out.
            if (!string.IsNullOrWhiteSpace(_product.Group?.Name))
            {
                builder.OpenElement(27, "span");
                builder.AddMarkupContent(28, " · Grup: ");
                builder.AddContent(29, _product.Group.Name);
                builder.CloseElement();
            }
            builder.OpenElement(30, "span");
            builder.AddMarkupContent(31, " · Satış Fiyatı: ");
            builder.AddContent(32, _product.SalePrice.ToString("C2", Tr));
            builder.CloseElement();
            builder.AddMarkupContent(33, "\n                    ");
            builder.OpenElement(34, "span");
            builder.AddMarkupContent(35, " · KDV: %");
            builder.AddContent(36, _product.VatRate);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The action buttons need a product, so they are left out while loading and when the id
        // matched nothing.
        if (_product != null)
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "nx-move-actions");

            builder.OpenElement(39, "button");
            builder.AddAttribute(40, "type", "button");
            builder.AddAttribute(41, "class", "nx-btn nx-btn-green");
            // Navigates to the stock movement form with this product's id passed in the query
            // string.
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoStockAction));
            AddIcon(builder, 43, StockActionIcon);
            builder.AddMarkupContent(46, "\n                    ");
            builder.AddMarkupContent(47, "<span>Stok Hareketi Yap</span>");
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n                ");

            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "nx-print-wrap");
            builder.OpenElement(51, "button");
            builder.AddAttribute(52, "type", "button");
            builder.AddAttribute(53, "class", "nx-btn nx-btn-blue");
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePrintMenu));
            AddIcon(builder, 55, PrintIcon);
            builder.AddMarkupContent(58, "\n                        ");
            builder.AddMarkupContent(59, "<span>Hareketleri Yazdır</span>");
            builder.CloseElement();

            // The catch button and the menu exist in the render tree only while the menu is open;
            // each menu action closes the menu before doing its work.
            if (_printOpen)
            {
                builder.OpenElement(60, "button");
                builder.AddAttribute(61, "type", "button");
                builder.AddAttribute(62, "class", "nx-print-catch");
                builder.AddAttribute(63, "aria-label", "Menüyü kapat");
                builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePrintMenu));
                builder.CloseElement();
                builder.AddMarkupContent(65, "\n                        ");

                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "nx-print-menu");
                builder.OpenElement(68, "button");
                builder.AddAttribute(69, "type", "button");
                builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintNowAsync));
                builder.AddMarkupContent(71, "Hemen Yazdır");
                builder.CloseElement();
                builder.AddMarkupContent(72, "\n                            ");
                builder.OpenElement(73, "button");
                builder.AddAttribute(74, "type", "button");
                builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviewAsync));
                builder.AddMarkupContent(76, "Ön İzleme");
                builder.CloseElement();
                builder.AddMarkupContent(77, "\n                            ");
                builder.OpenElement(78, "button");
                builder.AddAttribute(79, "type", "button");
                builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SavePdfAsync));
                builder.AddContent(81, "PDF");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Three states are handled: loaded with no product shows the empty message, a loaded
        // product shows everything below, and a load still in progress shows neither.
        if (_product == null && _loaded)
        {
            builder.AddMarkupContent(82, "<div class=\"nx-empty\">Ürün bulunamadı.</div>");
        }
        else if (_product != null)
        {
            // Summary cards
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "nx-sums");

            builder.OpenElement(85, "article");
            builder.AddAttribute(86, "class", "nx-sum");
            builder.AddMarkupContent(87, "<span>Toplam Giriş</span>\n                ");
            builder.OpenElement(88, "strong");
            builder.AddAttribute(89, "class", "is-credit");
            builder.AddContent(90, "+");
            // The totals come from LoadAsync and cover all movements, whatever the filters below
            // are set to.
            builder.AddContent(91, _totalInbound.ToString("0.##", Tr));
            builder.AddContent(92, " ");
            builder.AddContent(93, _product.Unit);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(94, "\n            ");

            builder.OpenElement(95, "article");
            builder.AddAttribute(96, "class", "nx-sum");
            builder.AddMarkupContent(97, "<span>Toplam Çıkış</span>\n                ");
            builder.OpenElement(98, "strong");
            builder.AddAttribute(99, "class", "is-debit");
            builder.AddContent(100, "-");
            builder.AddContent(101, _totalOutbound.ToString("0.##", Tr));
            builder.AddContent(102, " ");
            builder.AddContent(103, _product.Unit);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(104, "\n            ");

            builder.OpenElement(105, "article");
            builder.AddAttribute(106, "class", "nx-sum");
            builder.AddMarkupContent(107, "<span>Güncel Stok</span>\n                ");
            builder.OpenElement(108, "strong");
            // Zero or negative stock gets the debit colour, and the same condition adds an
            // out-of-stock note under the value.
            builder.AddAttribute(109, "class", _product.StockQuantity <= 0m ? "is-debit" : "is-credit");
            builder.AddContent(110, _product.StockQuantity.ToString("0.##", Tr));
            builder.AddContent(111, " ");
            builder.AddContent(112, _product.Unit);
            builder.CloseElement();
            if (_product.StockQuantity <= 0m)
                builder.AddMarkupContent(113, "<em class=\"is-debit\">Stok Tükendi</em>");
            builder.CloseElement();
            builder.AddMarkupContent(114, "\n            ");

            builder.OpenElement(115, "article");
            builder.AddAttribute(116, "class", "nx-sum");
            builder.AddMarkupContent(117, "<span>Toplam Satış Geliri</span>\n                ");
            builder.OpenElement(118, "strong");
            builder.AddAttribute(119, "style", "color: #0284c7;");
            // Revenue is the sum of TotalPrice over sale lines only, with missing prices counted
            // as zero.
            builder.AddContent(120, _totalSalesAmount.ToString("C2", Tr));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Filters
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "nx-cust-filters");

            builder.OpenElement(123, "label");
            builder.AddAttribute(124, "class", "nx-field");
            builder.AddMarkupContent(125, "<span>Başlangıç</span>\n                ");
            builder.OpenElement(126, "input");
            builder.AddAttribute(127, "type", "date");
            // Date inputs exchange values as yyyy-MM-dd, so formatting and parsing both use that
            // pattern with the invariant culture; an emptied input binds null and clears that
            // bound.
            builder.AddAttribute(128, "value", BindConverter.FormatValue(_fromDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            // Every filter change sends the user back to page 1, so the current page cannot point
            // past a shorter result.
            builder.AddAttribute(129, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) => { _fromDate = value; ResetPage(); }, _fromDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(130, "\n            ");

            builder.OpenElement(131, "label");
            builder.AddAttribute(132, "class", "nx-field");
            builder.AddMarkupContent(133, "<span>Bitiş</span>\n                ");
            builder.OpenElement(134, "input");
            builder.AddAttribute(135, "type", "date");
            builder.AddAttribute(136, "value", BindConverter.FormatValue(_toDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            builder.AddAttribute(137, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) => { _toDate = value; ResetPage(); }, _toDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(138, "\n            ");

            builder.OpenElement(139, "label");
            builder.AddAttribute(140, "class", "nx-field");
            builder.AddMarkupContent(141, "<span>İşlem türü</span>\n                ");
            builder.OpenElement(142, "select");
            // The first option has an empty value, which binds _type to an empty string and
            // switches the type filter off.
            builder.AddAttribute(143, "value", BindConverter.FormatValue(_type));
            builder.AddAttribute(144, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => { _type = value; ResetPage(); }, _type));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(145, "option");
            builder.AddAttribute(146, "value");
            builder.AddMarkupContent(147, "Tümü");
            builder.CloseElement();
            builder.AddMarkupContent(148, "\n                    ");
            builder.OpenElement(149, "option");
            // Option values must match the MovementType labels exactly apart from case, because
            // Filtered compares them with a case-insensitive string equality.
            builder.AddAttribute(150, "value", "Satış");
            builder.AddMarkupContent(151, "Satış");
            builder.CloseElement();
            builder.AddMarkupContent(152, "\n                    ");
            builder.OpenElement(153, "option");
            builder.AddAttribute(154, "value", "Stok Girişi");
            builder.AddMarkupContent(155, "Stok Girişi");
            builder.CloseElement();
            builder.AddMarkupContent(156, "\n                    ");
            builder.OpenElement(157, "option");
            builder.AddAttribute(158, "value", "Stok Çıkışı");
            builder.AddMarkupContent(159, "Stok Çıkışı");
            builder.CloseElement();
            builder.AddMarkupContent(160, "\n                    ");
            builder.OpenElement(161, "option");
            builder.AddAttribute(162, "value", "İade / İptal");
            builder.AddMarkupContent(163, "İade / İptal");
            builder.CloseElement();
            builder.AddMarkupContent(164, "\n                    ");
            builder.OpenElement(165, "option");
            builder.AddAttribute(166, "value", "Sayım Düzeltmesi");
            builder.AddMarkupContent(167, "Sayım Düzeltmesi");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(168, "\n            ");

            builder.OpenElement(169, "label");
            builder.AddAttribute(170, "class", "nx-field");
            builder.AddMarkupContent(171, "<span>Belge no veya açıklama</span>\n                ");
            builder.OpenElement(172, "input");
            builder.AddAttribute(173, "type", "search");
            builder.AddAttribute(174, "placeholder", "Ara...");
            builder.AddAttribute(175, "value", BindConverter.FormatValue(_query));
            // Bound on input rather than change, so the table refilters on every keystroke in the
            // search box.
            builder.AddAttribute(176, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => { _query = value; ResetPage(); }, _query));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Movement table
            builder.OpenElement(177, "div");
            builder.AddAttribute(178, "class", "nx-table-wrap");
            builder.OpenElement(179, "table");
            builder.AddAttribute(180, "class", "nx-ledger");
            builder.AddMarkupContent(181, "<thead><tr><th>Tarih ve Saat</th>\n                        <th>İşlem Türü</th>\n                        <th>Belge No</th>\n                        <th>Açıklama</th>\n                        <th class=\"num\">Giriş</th>\n                        <th class=\"num\">Çıkış</th>\n                        <th class=\"num\">Fiyat / Tutar</th>\n                        <th class=\"num\">Kalan Stok</th>\n                        <th class=\"act\">İşlem</th></tr></thead>\n                ");
            builder.OpenElement(182, "tbody");
            // Filtered builds a new list on each access, so this check, PageRows, the total count
            // and the paging properties each run the filters again during one render.
            if (Filtered.Count == 0)
            {
                builder.AddMarkupContent(183, "<tr><td colspan=\"9\" class=\"nx-empty\">Bu filtreye uygun hareket kaydı bulunamadı.</td></tr>");
            }
            else
            {
                foreach (var line in PageRows)
                {
                    builder.OpenElement(184, "tr");

                    builder.OpenElement(185, "td");
                    builder.AddContent(186, line.Date.ToString("dd.MM.yyyy HH:mm"));
                    builder.CloseElement();
                    builder.AddMarkupContent(187, "\n                                ");

                    builder.OpenElement(188, "td");
                    builder.OpenElement(189, "span");
                    // The tag class comes from GetTagClass, which maps the movement label to a CSS
                    // class.
                    builder.AddAttribute(190, "class", "nx-tag " + GetTagClass(line.MovementType));
                    builder.AddContent(191, line.MovementType);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(192, "\n                                ");

                    builder.OpenElement(193, "td");
                    builder.AddContent(194, line.DocumentNo);
                    builder.CloseElement();
                    builder.AddMarkupContent(195, "\n                                ");

                    builder.OpenElement(196, "td");
                    builder.AddAttribute(197, "class", "nx-desc");
                    builder.AddContent(198, string.IsNullOrWhiteSpace(line.Description) ? "—" : line.Description);
                    builder.CloseElement();
                    builder.AddMarkupContent(199, "\n                                ");

                    builder.OpenElement(200, "td");
                    builder.AddAttribute(201, "class", "num is-credit");
                    // Only a positive quantity is shown with its sign and unit; zero shows a dash.
                    builder.AddContent(202, line.InboundQty > 0m ? "+" + line.InboundQty.ToString("0.##", Tr) + " " + _product.Unit : "—");
                    builder.CloseElement();
                    builder.AddMarkupContent(203, "\n                                ");

                    builder.OpenElement(204, "td");
                    builder.AddAttribute(205, "class", "num is-debit");
                    builder.AddContent(206, line.OutboundQty > 0m ? "-" + line.OutboundQty.ToString("0.##", Tr) + " " + _product.Unit : "—");
                    builder.CloseElement();
                    builder.AddMarkupContent(207, "\n                                ");

                    builder.OpenElement(208, "td");
                    builder.AddAttribute(209, "class", "num");
                    // Stock movement lines have no TotalPrice, so they always take the dash
                    // branch.
                    if (line.TotalPrice.HasValue && line.TotalPrice.Value > 0m)
                    {
                        builder.OpenElement(210, "span");
                        builder.AddContent(211, line.TotalPrice.Value.ToString("C2", Tr));
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(212, "<span>—</span>");
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(213, "\n                                ");

                    builder.OpenElement(214, "td");
                    // The running stock colour follows the same rule as the current stock card:
                    // zero or below is shown as debit.
                    builder.AddAttribute(215, "class", "num " + (line.RunningStock <= 0m ? "is-debit" : "is-credit") + " font-monospace");
                    builder.AddContent(216, line.RunningStock.ToString("0.##", Tr));
                    builder.AddContent(217, " ");
                    builder.AddContent(218, _product.Unit);
                    builder.CloseElement();
                    builder.AddMarkupContent(219, "\n                                ");

                    builder.OpenElement(220, "td");
                    builder.AddAttribute(221, "class", "act");
                    // Only sale lines with a positive id get a receipt button; stock movement
                    // lines have no SaleId.
                    if (line.SaleId.HasValue && line.SaleId.Value > 0)
                    {
                        // Copied into a local so that each row's click lambda opens that row's own
                        // sale.
                        var saleId = line.SaleId.Value;
                        builder.OpenElement(222, "button");
                        builder.AddAttribute(223, "type", "button");
                        builder.AddAttribute(224, "class", "nx-icon-btn");
                        builder.AddAttribute(225, "title", "Fiş Kopyası");
                        builder.AddAttribute(226, "aria-label", "Fiş Kopyası");
                        builder.AddAttribute(227, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowReceiptCopy(saleId)));
                        AddIcon(builder, 228, ReceiptIcon);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(231, "<span>—</span>");
                    }
                    builder.CloseElement();

                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Paging bar
            builder.OpenElement(232, "div");
            builder.AddAttribute(233, "class", "nx-pagebar");
            builder.OpenElement(234, "div");
            builder.AddAttribute(235, "class", "nx-page-size");
            builder.AddMarkupContent(236, "<span>Sayfa başına:</span>\n                ");
            builder.OpenElement(237, "select");
            builder.AddAttribute(238, "value", BindConverter.FormatValue(_pageSize));
            builder.AddAttribute(239, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => { _pageSize = value; ResetPage(); }, _pageSize));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(240, "option");
            builder.AddAttribute(241, "value", "10");
            builder.AddContent(242, "10");
            builder.CloseElement();
            builder.AddMarkupContent(243, "\n                    ");
            builder.OpenElement(244, "option");
            builder.AddAttribute(245, "value", "20");
            builder.AddContent(246, "20");
            builder.CloseElement();
            builder.AddMarkupContent(247, "\n                    ");
            builder.OpenElement(248, "option");
            builder.AddAttribute(249, "value", "50");
            builder.AddContent(250, "50");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(251, "\n                ");
            builder.OpenElement(252, "span");
            builder.AddAttribute(253, "class", "nx-page-total");
            builder.AddContent(254, "Toplam ");
            builder.AddContent(255, Filtered.Count);
            builder.AddMarkupContent(256, " hareket kaydı");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(257, "\n            ");

            builder.OpenElement(258, "div");
            builder.AddAttribute(259, "class", "nx-pages");
            builder.OpenElement(260, "button");
            builder.AddAttribute(261, "type", "button");
            builder.AddAttribute(262, "class", "nx-page-btn");
            // Disabled on page 1; PreviousPage checks again, so a click that still arrives has no
            // effect.
            builder.AddAttribute(263, "disabled", _page <= 1);
            builder.AddAttribute(264, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousPage));
            builder.AddMarkupContent(265, "Önceki");
            builder.CloseElement();
            // Renders every page button when there are seven pages or fewer, otherwise a five-page
            // window around the current page.
            foreach (var number in PageNumbers)
            {
                var pageNumber = number;
                builder.OpenElement(266, "button");
                builder.AddAttribute(267, "type", "button");
                // Only the current page gets is-current; other buttons get a trailing space and no
                // extra class.
                builder.AddAttribute(268, "class", "nx-page-btn " + (_page == pageNumber ? "is-current" : null));
                builder.AddAttribute(269, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoPage(pageNumber)));
                builder.AddContent(270, pageNumber);
                builder.CloseElement();
            }
            builder.OpenElement(271, "button");
            builder.AddAttribute(272, "type", "button");
            builder.AddAttribute(273, "class", "nx-page-btn");
            // PageCount is at least 1, so Next is disabled both on the last page and on an empty
            // result.
            builder.AddAttribute(274, "disabled", _page >= PageCount);
            builder.AddAttribute(275, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPage));
            builder.AddContent(276, "Sonraki");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Any initialization failure is ignored here; LoadAsync reports its own errors through the
        // snackbar.
        try { await DbInitService.EnsureInitializedAsync(); } catch { }
    }

    protected override async Task OnParametersSetAsync()
    {
        // A new or repeated parameter set starts on the first page before the data is reloaded.
        _page = 1;
        await LoadAsync();
    }

    /// <summary>
    /// Rebuilds all page data for ProductId in one pass: product lookup, stock movements, sale
    /// items, merge, running stock, sorting and totals. Every failure is caught, shown as an error
    /// snackbar and marked as loaded, so the page stops waiting instead of throwing.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            // The load uses its own DbContext instance from a fresh scope.
            using (var scope = ScopeFactory.CreateScope())
            {
                // Resolved from the new scope rather than injected, which keeps this context
                // private to one load.
                var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();

                // Group is included because the header and the statement show its name;
                // AsNoTracking because nothing read here is saved.
                _product = await db.Products
                    .Include(p => p.Group)
                    .AsNoTracking()
                    .FirstOrDefaultAsync(p => p.Id == ProductId);

                // For a missing product the movement list is cleared and the method stops, leaving
                // the render to show the not-found message.
                if (_product == null)
                {
                    _allMovements.Clear();
                    _loaded = true;
                    return;
                }

                var unifiedList = new List<ProductMovementLine>();

                // 1) Query StockMovements (Stok Girişleri, Stok Çıkışları, İadeler, Sayım Düzeltmeleri)
                var stockMovements = await db.StockMovements
                    .AsNoTracking()
                    .Where(m => m.ProductId == ProductId)
                    .ToListAsync();

                // Classification order matters: a return or cancel marker wins over a count
                // marker, which wins over the plain direction of the movement.
                foreach (var m in stockMovements)
                {
                    string? movType;
                    // A note mentioning İade or İptal, or an operation key starting with return-
                    // or cancel-, marks the line as a return or cancellation whatever its
                    // direction.
                    if (!string.IsNullOrWhiteSpace(m.Note) && (m.Note.Contains("İade", StringComparison.OrdinalIgnoreCase) || m.Note.Contains("İptal", StringComparison.OrdinalIgnoreCase)) ||
                        m.OperationKey.StartsWith("return-", StringComparison.OrdinalIgnoreCase) ||
                        m.OperationKey.StartsWith("cancel-", StringComparison.OrdinalIgnoreCase))
                    {
                        movType = "İade / İptal";
                    }
                    else if (m.OperationKey.Contains("count", StringComparison.OrdinalIgnoreCase) ||
                             (!string.IsNullOrWhiteSpace(m.Note) && m.Note.Contains("Sayım", StringComparison.OrdinalIgnoreCase)))
                    {
                        movType = "Sayım Düzeltmesi";
                    }
                    else if (m.IsInbound)
                    {
                        movType = "Stok Girişi";
                    }
                    else
                    {
                        movType = "Stok Çıkışı";
                    }

                    // ToLocalTime treats a timestamp of unspecified kind as UTC. A blank operation
                    // key gives an SM- number built from the record id, and RunningStock copied
                    // from StockAfter is overwritten later by the running-stock pass.
                    unifiedList.Add(new ProductMovementLine
                    {
                        Date = m.CreatedAt.ToLocalTime(),
                        MovementType = movType,
                        DocumentNo = string.IsNullOrWhiteSpace(m.OperationKey) ? $"SM-{m.Id}" : m.OperationKey,
                        Description = m.Note ?? string.Empty,
                        IsInbound = m.IsInbound,
                        InboundQty = m.IsInbound ? m.Quantity : 0m,
                        OutboundQty = !m.IsInbound ? m.Quantity : 0m,
                        UnitPrice = null,
                        TotalPrice = null,
                        RunningStock = m.StockAfter,
                        SaleId = null
                    });
                }

                // 2) Query Sale Items (Satışlar)
                var saleItems = await db.SaleItems
                    .Include(si => si.Sale)
                    .AsNoTracking()
                    .Where(si => si.ProductId == ProductId)
                    .ToListAsync();

                // Each sale item becomes an outbound sale line carrying the item's prices and the
                // sale's id for the receipt button.
                foreach (var si in saleItems)
                {
                    var sale = si.Sale;
                    // A missing sale, or one dated DateTime.MinValue, is dated now, which places
                    // the line at the newest end of the list.
                    var date = sale != null && sale.Date > DateTime.MinValue ? sale.Date.ToLocalTime() : DateTime.Now;
                    // The document number is the first non-null of the three stored sale numbers,
                    // then a PS- number from the sale id, and a dash only when the sale itself is
                    // missing.
                    var docNo = sale?.HuginReceiptNo ?? sale?.CloudDocumentNo ?? sale?.LocalSaleId ?? (sale != null ? $"PS-{sale.Id}" : "—");
                    // Without a sale the description reads as a cash sale.
                    var payment = sale?.PaymentMethod.ToString() ?? "Nakit";

                    unifiedList.Add(new ProductMovementLine
                    {
                        Date = date,
                        MovementType = "Satış",
                        DocumentNo = docNo,
                        Description = $"{payment} Satış",
                        IsInbound = false,
                        InboundQty = 0m,
                        OutboundQty = si.Quantity,
                        UnitPrice = si.UnitPrice,
                        TotalPrice = si.TotalPrice,
                        RunningStock = 0m,
                        SaleId = sale?.Id
                    });
                }

                // 3) Sort unified list chronologically (Oldest first) to accurately compute running stock
                var chronologicalList = unifiedList.OrderBy(m => m.Date).ToList();

                // Total net stock change across all movements
                decimal totalChange = chronologicalList.Sum(m => m.InboundQty - m.OutboundQty);

                // Baseline prior to our recorded history (may be non-zero if initial stock was seeded)
                decimal priorStock = _product.StockQuantity - totalChange;

                // Calculate running stock values chronologically
                decimal running = priorStock;
                // Example: current stock 12 with lines +10 entry, −3 sale and −5 exit gives
                // totalChange 2 and priorStock 10, so the running values are 20, 17 and 12; the
                // newest row always ends at the current stock. OrderBy is stable, so lines sharing
                // one timestamp keep stock movements before sale items.
                foreach (var item in chronologicalList)
                {
                    running += item.InboundQty - item.OutboundQty;
                    // This replaces the StockAfter values copied from stock movements, so every
                    // row comes from one consistent chain anchored on the stored stock quantity.
                    item.RunningStock = running;
                }

                // Sort descending for display (newest on top)
                _allMovements = chronologicalList.OrderByDescending(m => m.Date).ToList();

                // Statistics
                _totalInbound = _allMovements.Sum(m => m.InboundQty);
                _totalOutbound = _allMovements.Sum(m => m.OutboundQty);
                // Compares against the sale label, so only sale lines count toward revenue; a null
                // TotalPrice adds zero.
                _totalSalesAmount = _allMovements.Where(m => m.MovementType == "Satış").Sum(m => m.TotalPrice ?? 0m);

                // Keeps the current page within the new page count; after the reset in
                // OnParametersSetAsync it is normally already 1.
                if (_page > PageCount) _page = PageCount;

                _loaded = true;
            }
        }
        catch (Exception ex)
        {
            // The error path still marks loading as done; fields assigned before the failure keep
            // the values they were given.
            _loaded = true;
            Snackbar.Add("Ürün hareketleri yüklenirken hata oluştu: " + ex.Message, Severity.Error);
        }
    }

    // -- filtering + pagination --

    private List<ProductMovementLine> Filtered
    {
        // Applies the type, date range and text filters to _allMovements in that order and
        // materialises a new list that keeps the newest-first order.
        get
        {
            IEnumerable<ProductMovementLine> f = _allMovements;

            if (!string.IsNullOrWhiteSpace(_type))
                f = f.Where(x => string.Equals(x.MovementType, _type, StringComparison.OrdinalIgnoreCase));

            // Both bounds compare calendar days, so a to-date of the 5th still includes a movement
            // at 23:59 on the 5th.
            if (_fromDate.HasValue)
                f = f.Where(x => x.Date.Date >= _fromDate.Value.Date);

            if (_toDate.HasValue)
                f = f.Where(x => x.Date.Date <= _toDate.Value.Date);

            if (!string.IsNullOrWhiteSpace(_query))
            {
                // The query is trimmed first; a line matches when its DocumentNo or Description
                // contains it, ignoring case.
                var q = _query.Trim();
                f = f.Where(x => (x.DocumentNo != null && x.DocumentNo.Contains(q, StringComparison.OrdinalIgnoreCase)) ||
                                 (x.Description != null && x.Description.Contains(q, StringComparison.OrdinalIgnoreCase)));
            }

            return f.ToList();
        }
    }

    /// <summary>
    /// Example: 23 filtered rows at 10 per page give ceil(2.3) = 3 pages; 0 rows still give 1 page,
    /// which keeps every Clamp range valid.
    /// </summary>
    private int PageCount => Math.Max(1, (int)Math.Ceiling(Filtered.Count / (double)Math.Max(1, _pageSize)));

    /// <summary>
    /// The page is clamped before slicing, so a stale page number past the end shows the last page
    /// instead of nothing; page 3 at size 10 skips 20 rows and takes the next 10.
    /// </summary>
    private IEnumerable<ProductMovementLine> PageRows =>
        Filtered.Skip((Math.Clamp(_page, 1, PageCount) - 1) * _pageSize).Take(_pageSize);

    private IEnumerable<int> PageNumbers
    {
        get
        {
            // Example with 10 pages: page 1 gives 1–5, page 5 gives 3–7, and page 9 gives start 7
            // and end 10, then start is pulled back to 6 for 6–10, keeping the window five wide.
            var c = PageCount;
            if (c <= 7) return Enumerable.Range(1, c);
            var start = Math.Max(1, _page - 2);
            var end = Math.Min(c, start + 4);
            start = Math.Max(1, end - 4);
            return Enumerable.Range(start, end - start + 1);
        }
    }

    /// <summary>
    /// Called by every filter binder and by the page-size binder.
    /// </summary>
    private void ResetPage() => _page = 1;
    private void PreviousPage() { if (_page > 1) _page--; }
    /// <summary>
    /// Reads PageCount, which runs the filters again.
    /// </summary>
    private void NextPage() { if (_page < PageCount) _page++; }
    /// <summary>
    /// Clamps so a button for a page that no longer exists lands on the nearest valid page.
    /// </summary>
    private void GoPage(int page) => _page = Math.Clamp(page, 1, PageCount);

    // -- actions --

    private void GoBack() => Nav.NavigateTo("/products");
    /// <summary>
    /// Opens the stock movement form with this product's id in the query string.
    /// </summary>
    private void GoStockAction() => Nav.NavigateTo($"/stock-movement?ProductId={ProductId}");

    /// <summary>
    /// Only flips the flag; the next render adds or removes the menu.
    /// </summary>
    private void TogglePrintMenu() => _printOpen = !_printOpen;
    private void ClosePrintMenu() => _printOpen = false;

    /// <summary>
    /// Maps each MovementType label to a tag CSS class; count corrections and any unknown label
    /// share nx-tag-other.
    /// </summary>
    private string GetTagClass(string type) => type switch
    {
        "Satış" => "nx-tag-sale",
        "Stok Girişi" => "nx-tag-collect",
        "Stok Çıkışı" => "nx-tag-pay",
        "İade / İptal" => "nx-tag-return",
        "Sayım Düzeltmesi" => "nx-tag-other",
        _ => "nx-tag-other"
    };

    /// <summary>
    /// Opens the receipt-copy dialog for one sale as a wide dialog without a header that Escape
    /// closes, passing only the sale id and a stamp label.
    /// </summary>
    private async Task ShowReceiptCopy(int saleId)
    {
        var options = new DialogOptions
        {
            CloseOnEscapeKey = true,
            MaxWidth = MaxWidth.Large,
            FullWidth = true,
            NoHeader = true
        };

        var parameters = new DialogParameters
        {
            { "SaleId", saleId },
            { "StampLabel", "KOPYA FİŞ" }
        };

        await DialogService.ShowAsync<ReceiptCopyDialog>("Fiş Kopyası", parameters, options);
    }

    // -- rendering & reports --

    private string? BuildStatementHtml()
    {
        // Returns null when there is no product or the filters leave no rows, and every caller
        // turns that null into an info snackbar.
        if (_product == null) return null;
        // The statement lists the filtered rows oldest first, the reverse of the on-screen order,
        // so the running stock reads downward like a ledger.
        var rows = Filtered.OrderBy(x => x.Date).ToList();
        if (rows.Count == 0) return null;

        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html><html><head><meta charset='utf-8'/><title>Ürün Stok Ekstresi</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif; font-size: 11pt; color: #1e293b; padding: 20px; line-height: 1.4; }");
        sb.AppendLine(".head { border-bottom: 2px solid #0284c7; padding-bottom: 12px; margin-bottom: 16px; display: flex; justify-content: space-between; align-items: flex-end; }");
        sb.AppendLine(".title { font-size: 18pt; font-weight: 800; color: #0f172a; margin: 0; }");
        sb.AppendLine(".meta { font-size: 9pt; color: #64748b; margin-top: 4px; }");
        sb.AppendLine(".summary-box { display: flex; gap: 12px; margin-bottom: 16px; }");
        sb.AppendLine(".sum-item { flex: 1; border: 1px solid #e2e8f0; border-radius: 8px; padding: 10px; background: #f8fafc; }");
        sb.AppendLine(".sum-label { font-size: 8pt; text-transform: uppercase; color: #64748b; font-weight: 700; }");
        sb.AppendLine(".sum-val { font-size: 13pt; font-weight: 800; color: #0f172a; margin-top: 2px; }");
        sb.AppendLine("table { width: 100%; border-collapse: collapse; font-size: 9.5pt; margin-top: 10px; }");
        sb.AppendLine("th, td { border: 1px solid #cbd5e1; padding: 6px 8px; text-align: left; }");
        sb.AppendLine("th { background: #f1f5f9; font-weight: 700; font-size: 8.5pt; text-transform: uppercase; color: #475569; }");
        sb.AppendLine(".num { text-align: right; font-variant-numeric: tabular-nums; }");
        sb.AppendLine(".in { color: #16a34a; font-weight: 700; }");
        sb.AppendLine(".out { color: #dc2626; font-weight: 700; }");
        sb.AppendLine(".foot { margin-top: 30px; font-size: 8pt; color: #94a3b8; text-align: center; border-top: 1px solid #e2e8f0; padding-top: 10px; }");
        sb.AppendLine("</style></head><body>");

        // Every text value taken from data passes through Html before insertion; numbers and dates
        // are formatted directly.
        var unit = Html(_product.Unit);

        // Header
        sb.AppendLine("<div class='head'>");
        sb.AppendLine("  <div>");
        sb.AppendLine($"    <h1 class='title'>{Html(_product.Name)}</h1>");
        var barcode = string.IsNullOrWhiteSpace(_product.Barcode) ? "—" : Html(_product.Barcode);
        var group = string.IsNullOrWhiteSpace(_product.Group?.Name) ? "—" : Html(_product.Group.Name);
        sb.AppendLine($"    <div class='meta'>Barkod: {barcode} | Grup: {group} | Fiyat: {_product.SalePrice.ToString("C2", Tr)} | KDV: %{_product.VatRate}</div>");
        sb.AppendLine("  </div>");
        // The report date is taken from the local clock when the statement is built.
        sb.AppendLine($"  <div style='text-align: right;'><span class='meta'>Rapor Tarihi: {DateTime.Now:dd.MM.yyyy HH:mm}</span></div>");
        sb.AppendLine("</div>");

        // Summary Box
        sb.AppendLine("<div class='summary-box'>");
        // These interpolations format quantities with the current thread culture, while currency
        // amounts use Tr explicitly.
        sb.AppendLine($"  <div class='sum-item'><div class='sum-label'>Toplam Giriş</div><div class='sum-val in'>+{_totalInbound:0.##} {unit}</div></div>");
        sb.AppendLine($"  <div class='sum-item'><div class='sum-label'>Toplam Çıkış</div><div class='sum-val out'>-{_totalOutbound:0.##} {unit}</div></div>");
        sb.AppendLine($"  <div class='sum-item'><div class='sum-label'>Güncel Stok</div><div class='sum-val'>{_product.StockQuantity:0.##} {unit}</div></div>");
        sb.AppendLine($"  <div class='sum-item'><div class='sum-label'>Satış Geliri</div><div class='sum-val'>{_totalSalesAmount.ToString("C2", Tr)}</div></div>");
        sb.AppendLine("</div>");

        // Table
        sb.AppendLine("<table><thead><tr>");
        sb.AppendLine("  <th>Tarih</th><th>İşlem Türü</th><th>Belge No</th><th>Açıklama</th><th class='num'>Giriş</th><th class='num'>Çıkış</th><th class='num'>Fiyat/Tutar</th><th class='num'>Kalan Stok</th>");
        sb.AppendLine("</tr></thead><tbody>");
        foreach (var r in rows)
        {
            var inText = r.InboundQty > 0 ? $"+{r.InboundQty:0.##}" : "—";
            var outText = r.OutboundQty > 0 ? $"-{r.OutboundQty:0.##}" : "—";
            var priceText = r.TotalPrice.HasValue && r.TotalPrice.Value > 0 ? r.TotalPrice.Value.ToString("C2", Tr) : "—";
            sb.AppendLine("<tr>");
            sb.AppendLine($"  <td>{r.Date:dd.MM.yyyy HH:mm}</td>");
            sb.AppendLine($"  <td>{Html(r.MovementType)}</td>");
            sb.AppendLine($"  <td>{Html(r.DocumentNo)}</td>");
            sb.AppendLine($"  <td>{Html(r.Description)}</td>");
            sb.AppendLine($"  <td class='num in'>{inText}</td>");
            sb.AppendLine($"  <td class='num out'>{outText}</td>");
            sb.AppendLine($"  <td class='num'>{priceText}</td>");
            sb.AppendLine($"  <td class='num'><b>{r.RunningStock:0.##} {unit}</b></td>");
            sb.AppendLine("</tr>");
        }
        sb.AppendLine("</tbody></table>");
        // The footer count is the number of filtered rows printed, not the number of all
        // movements.
        sb.AppendLine($"<div class='foot'>PelvaZa POS Sistemi — Toplam {rows.Count} kayıt listelenmiştir.</div>");
        sb.AppendLine("</body></html>");

        return sb.ToString();
    }

    /// <summary>
    /// Null becomes an empty string before encoding, so null names or notes give empty cells.
    /// </summary>
    private static string Html(string? value) => System.Net.WebUtility.HtmlEncode(value ?? string.Empty);

    private async Task PrintNowAsync()
    {
        // Closes the menu first so it is gone even when there turns out to be nothing to print.
        ClosePrintMenu();
        var html = BuildStatementHtml();
        // After this check _product is known to be non-null for building the title below.
        if (html == null || _product == null) { Snackbar.Add("Yazdırılacak hareket bulunamadı.", Severity.Info); return; }
        // Routed through RunOutputAsync so a failure shows a snackbar and an overlapping request
        // is skipped.
        await RunOutputAsync(() => ReportOutput.PrintAsync("Ürün Ekstresi - " + _product.Name, html));
    }

    private async Task PreviewAsync()
    {
        ClosePrintMenu();
        var html = BuildStatementHtml();
        if (html == null || _product == null) { Snackbar.Add("Önizlenecek hareket bulunamadı.", Severity.Info); return; }
        var parameters = new DialogParameters { { "ReportTitle", "Ürün Ekstresi - " + _product.Name }, { "ReportContent", html } };
        // Preview does not go through RunOutputAsync, so it neither checks nor sets _outputBusy.
        await DialogService.ShowAsync<ReportResultDialog>("", parameters, ReportResultDialog.PreviewOptions);
    }

    private async Task SavePdfAsync()
    {
        ClosePrintMenu();
        var html = BuildStatementHtml();
        if (html == null || _product == null) { Snackbar.Add("PDF oluşturulacak hareket bulunamadı.", Severity.Info); return; }
        // Same guard and error handling as printing, but the service saves a PDF instead.
        await RunOutputAsync(() => ReportOutput.SavePdfAsync("Ürün Ekstresi - " + _product.Name, html));
    }

    /// <summary>
    /// Runs one output job at a time: a call while another is running returns at once without a
    /// message, an exception becomes an error snackbar, and the finally block frees the flag even
    /// on failure.
    /// </summary>
    private async Task RunOutputAsync(Func<Task> action)
    {
        if (_outputBusy) return;
        _outputBusy = true;
        try { await action(); }
        catch (Exception ex) { Snackbar.Add("Yazdırma işlemi başarısız: " + ex.Message, Severity.Error); }
        finally { _outputBusy = false; }
    }
}

/*
 * A routable Blazor page that lists completed sales from the database. It filters them by a date
 * range and by a receipt number or customer-name search, and pages through them ten, twenty or
 * fifty rows at a time. Each row is an accordion whose detail (line items, payment split, totals
 * and action buttons) is loaded from the database only when the row is opened. The render tree is
 * built by hand in BuildRenderTree. Every filter, search or paging handler first resets the paging
 * and accordion fields and then calls ReloadListAsync, and after each handler ComponentBase
 * re-renders from those shared fields. The print button opens a receipt-copy dialog, while the
 * edit and delete buttons only show explanatory message boxes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using IxveRo.Components.Pages.SalesComponents;
using IxveRo.Data;
using IxveRo.Models;

namespace IxveRo.Components.Pages
{
    /// <summary>
    /// Makes the component reachable at this path, with no route parameters.
    /// </summary>
    [Route("/completed-sales")]
    public class CompletedSales : ComponentBase
    {
        /// <summary>
        /// Snackbar shows load errors and DialogService opens the print dialog and message boxes.
        /// The same injected DbContext instance runs both the list queries and the detail query.
        /// </summary>
        [Inject] private ISnackbar Snackbar { get; set; } = null!;
        [Inject] private IDialogService DialogService { get; set; } = null!;
        [Inject] private PelvaZaDbContext DbContext { get; set; } = null!;

        // ---- İkonlar ----
        private const string SearchIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";
        /// <summary>
        /// Each icon constant holds raw SVG path markup. It is passed as the Icon or AdornmentIcon
        /// parameter of MudBlazor components rather than as a named icon.
        /// </summary>
        private const string EmptyIcon = "<path d=\"M0,0h24v24H0V0z\" fill=\"none\"/><g><path d=\"M19.5,3.5L18,2l-1.5,1.5L15,2l-1.5,1.5L12,2l-1.5,1.5L9,2L7.5,3.5L6,2v14H3v3c0,1.66,1.34,3,3,3h12c1.66,0,3-1.34,3-3V2 L19.5,3.5z M19,19c0,0.55-0.45,1-1,1s-1-0.45-1-1v-3H8V5h11V19z\"/><rect height=\"2\" width=\"6\" x=\"9\" y=\"7\"/><rect height=\"2\" width=\"2\" x=\"16\" y=\"7\"/><rect height=\"2\" width=\"6\" x=\"9\" y=\"10\"/><rect height=\"2\" width=\"2\" x=\"16\" y=\"10\"/></g>";
        private const string ChevronIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16.59 8.59L12 13.17 7.41 8.59 6 10l6 6 6-6z\"/>";
        private const string PrintIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 8H5c-1.66 0-3 1.34-3 3v6h4v4h12v-4h4v-6c0-1.66-1.34-3-3-3zm-3 11H8v-5h8v5zm3-7c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm-1-9H6v4h12V3z\"/>";
        private const string EditIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
        private const string DeleteIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>";

        // ---- Filtreler ----
        // 0: Bugün, 1: Dün, 2: Son 7 Gün, 3: Bu Ay
        private int _dateFilter;
        /// <summary>
        /// The raw search text as typed. It is trimmed and lower-cased only when the query is
        /// built, and null from the text field is stored as empty.
        /// </summary>
        private string _search = "";

        // ---- Liste ----
        private bool _loadingList = true;
        /// <summary>
        /// Holds only the rows of the current page, not every matching sale.
        /// </summary>
        private List<Sale> _sales = new();
        /// <summary>
        /// Number of sales matching the date filter and search across all pages. It drives
        /// PageCount and the "Toplam N kayıt" label.
        /// </summary>
        private int _totalCount;
        /// <summary>
        /// One-based page index. ReloadListAsync clamps it to PageCount after counting, so it can
        /// never point past the last page.
        /// </summary>
        private int _page = 1;
        /// <summary>
        /// Must be one of the values offered by the page-size select (10, 20, 50) for the select to
        /// show it as chosen.
        /// </summary>
        private int _pageSize = 10;

        /// <summary>
        /// Never less than 1, so an empty result still shows a single page. For example, 23 rows at
        /// 10 per page gives Ceiling(2.3) = 3.
        /// </summary>
        private int PageCount => Math.Max(1, (int)Math.Ceiling(_totalCount / (double)_pageSize));
        /// <summary>
        /// An alias for the already-paged list. Skip and Take run in the database, so no further
        /// slicing happens here.
        /// </summary>
        private IEnumerable<Sale> PageRows => _sales;
        /// <summary>
        /// Yields a sliding window of at most five page numbers around the current page. The second
        /// Max pulls the window left when it hits the last page.
        /// </summary>
        private IEnumerable<int> PageNumbers
        {
            get
            {
                // Worked examples: with 10 pages and page 9, start = 7, end = Min(10, 11) = 10,
                // then start = Max(1, 6) = 6, giving 6..10. With 3 pages and page 2, start = 1 and
                // end = 3, giving 1..3.
                var count = PageCount;
                var start = Math.Max(1, _page - 2);
                var end = Math.Min(count, start + 4);
                start = Math.Max(1, end - 4);
                for (var i = start; i <= end; i++) yield return i;
            }
        }

        // ---- Accordion / Detay ----
        private int? _openId;
        /// <summary>
        /// The loaded detail of the open row, with SaleItems and Customer included. It is
        /// deliberately kept after a row collapses, so reopening the same row skips the query. It
        /// is cleared whenever the list is reloaded by a filter or paging change.
        /// </summary>
        private Sale? _detail;
        /// <summary>
        /// True only while ToggleAsync awaits the detail query. BuildRenderTree reads it to show a
        /// spinner in the open row.
        /// </summary>
        private bool _loadingDetail;

        // ---- Görünüm ----
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals that rise through the source. Blazor's diff
            // matches frames by them. Inside loops the same numbers repeat for every iteration,
            // which is allowed, but the rows carry no @key.
            builder.OpenComponent<PageTitle>(0);
            // Sets the browser tab title through PageTitle's ChildContent fragment.
            builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Yapılan Satışlar | PelvaZa")));
            builder.CloseComponent();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "page-shell nx-completed-sales");

            // Başlık ve filtreler
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "nx-cs-top");
            builder.AddMarkupContent(7, "<div class=\"nx-cs-head\"><h1 class=\"nx-cs-title\">Yapılan Satışlar</h1>\n            <p class=\"nx-cs-sub\">Satış kayıtlarını inceleyin, detayları görün ve kopya fiş yazdırın.</p></div>");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "nx-cs-filters");

            // Date filter dropdown. Its int value is the index into the label array below, and
            // ResolveRange maps that index to a date range.
            builder.OpenComponent<MudSelect<int>>(10);
            builder.AddComponentParameter(11, "Label", "Tarih");
            builder.AddComponentParameter(12, "Value", _dateFilter);
            // Created with this component as receiver. ComponentBase therefore re-renders after
            // the handler's task completes, and also at its first await, which is when the loading
            // spinner becomes visible.
            builder.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<int>(this, OnDateFilterChanged));
            builder.AddComponentParameter(14, "Variant", Variant.Outlined);
            builder.AddComponentParameter(15, "Margin", Margin.Dense);
            builder.AddComponentParameter(16, "Class", "nx-cs-date");
            builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(items =>
            {
                // The order of these labels must match the cases in ResolveRange: index 0 is
                // today, 1 yesterday, 2 the last seven days and 3 this month.
                var labels = new[] { "Bugün", "Dün", "Son 7 Gün", "Bu Ay" };
                for (var i = 0; i < labels.Length; i++)
                {
                    // Copied into a local because the ChildContent lambda runs later, during
                    // rendering. Reading labels[i] inside it would use the shared loop variable
                    // after the loop had ended.
                    var label = labels[i];
                    items.OpenComponent<MudSelectItem<int>>(18);
                    items.AddComponentParameter(19, "Value", i);
                    items.AddComponentParameter(20, "ChildContent", (RenderFragment)(text => text.AddContent(21, label)));
                    items.CloseComponent();
                }
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudTextField<string>>(22);
            builder.AddComponentParameter(23, "Value", _search);
            // The handler resets to page 1 and closes any open row before querying.
            builder.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSearchChanged));
            builder.AddComponentParameter(25, "Placeholder", "Fiş no veya müşteri ara...");
            builder.AddComponentParameter(26, "Adornment", Adornment.Start);
            builder.AddComponentParameter(27, "AdornmentIcon", SearchIcon);
            builder.AddComponentParameter(28, "Variant", Variant.Outlined);
            builder.AddComponentParameter(29, "Margin", Margin.Dense);
            // MudBlazor waits for 250 ms without typing before raising ValueChanged, so a query
            // runs per pause rather than per keystroke.
            builder.AddComponentParameter(30, "DebounceInterval", 250d);
            builder.AddComponentParameter(31, "Class", "nx-cs-search");
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();

            // Satış listesi
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "nx-cs-list");
            builder.AddAttribute(34, "aria-label", "Satış listesi");

            // Three mutually exclusive states: loading spinner, empty message, or the row list.
            // The loading state takes priority, so a stale list is hidden during every reload.
            if (_loadingList)
            {
                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "nx-cs-empty");
                builder.OpenComponent<MudProgressCircular>(37);
                builder.AddComponentParameter(38, "Color", Color.Primary);
                builder.AddComponentParameter(39, "Indeterminate", true);
                builder.AddComponentParameter(40, "Size", Size.Small);
                builder.CloseComponent();
                builder.AddMarkupContent(41, "<span>Satışlar yükleniyor…</span>");
                builder.CloseElement();
            }
            else if (_sales.Count == 0)
            {
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "nx-cs-empty");
                builder.OpenComponent<MudIcon>(44);
                builder.AddComponentParameter(45, "Icon", EmptyIcon);
                builder.AddComponentParameter(46, "Class", "nx-cs-empty-ico");
                builder.CloseComponent();
                builder.AddMarkupContent(47, "<span>Kayıt bulunamadı</span>");
                builder.CloseElement();
            }
            else
            {
                foreach (var sale in PageRows)
                {
                    var isOpen = _openId == sale.Id;
                    // Sales with no linked customer are shown under a fixed fallback name.
                    var customerName = sale.Customer?.Name ?? "Perakende";

                    builder.OpenElement(48, "article");
                    // Concatenating null leaves a trailing space in the class value for closed
                    // rows, which has no effect on CSS matching.
                    builder.AddAttribute(49, "class", "nx-cs-acc " + (isOpen ? "is-open" : null));

                    builder.OpenElement(50, "button");
                    builder.AddAttribute(51, "type", "button");
                    builder.AddAttribute(52, "class", "nx-cs-row");
                    builder.AddAttribute(53, "aria-expanded", isOpen);
                    // The lambda captures this iteration's sale, since a foreach variable is fresh
                    // per iteration. Each row therefore toggles its own Id.
                    builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAsync(sale.Id)));

                    builder.OpenElement(55, "span");
                    builder.AddAttribute(56, "class", "nx-cs-fis");
                    // Pads the numeric Id to six digits as the receipt number; for example, Id 42
                    // shows as "000042" and Id 1234567 as "1234567".
                    builder.AddContent(57, sale.Id.ToString("D6"));
                    builder.CloseElement();

                    builder.OpenElement(58, "span");
                    builder.AddAttribute(59, "class", "nx-cs-dt");
                    builder.AddContent(60, sale.Date.ToString("dd.MM.yyyy HH:mm"));
                    builder.CloseElement();

                    builder.OpenElement(61, "span");
                    builder.AddAttribute(62, "class", "nx-cs-customer");
                    builder.AddAttribute(63, "title", customerName);
                    builder.AddContent(64, customerName);
                    builder.CloseElement();

                    builder.OpenElement(65, "span");
                    builder.AddAttribute(66, "class", "nx-cs-pay " + PaymentClass(sale.PaymentMethod));
                    builder.AddContent(67, PaymentName(sale.PaymentMethod));
                    builder.CloseElement();

                    builder.OpenElement(68, "span");
                    builder.AddAttribute(69, "class", "nx-cs-total");
                    // "C2" formats as currency with two decimals using the current thread
                    // culture's symbol and separators.
                    builder.AddContent(70, sale.TotalAmount.ToString("C2"));
                    builder.CloseElement();

                    builder.OpenComponent<MudIcon>(71);
                    builder.AddComponentParameter(72, "Class", "nx-cs-chevron");
                    builder.AddComponentParameter(73, "Icon", ChevronIcon);
                    builder.AddComponentParameter(74, "Size", Size.Small);
                    builder.CloseComponent();

                    builder.CloseElement();

                    // The panel and clip wrappers are emitted for every row, open or not. Only the
                    // inner body depends on isOpen.
                    builder.OpenElement(75, "div");
                    builder.AddAttribute(76, "class", "nx-cs-panel");
                    builder.OpenElement(77, "div");
                    builder.AddAttribute(78, "class", "nx-cs-clip");

                    if (isOpen)
                    {
                        builder.OpenElement(79, "div");
                        builder.AddAttribute(80, "class", "nx-cs-body");

                        // A local copy, so both checks below look at one consistent value of
                        // _detail.
                        var detail = _detail;
                        // ToggleAsync nulls _detail before querying, so while a load is running
                        // detail is null and this branch shows the spinner. If a query finds no
                        // sale, _detail stays null after loading, and the body renders with
                        // nothing inside.
                        if (_loadingDetail && detail?.Id != sale.Id)
                        {
                            builder.OpenElement(81, "div");
                            builder.AddAttribute(82, "class", "nx-cs-detail-loading");
                            builder.OpenComponent<MudProgressCircular>(83);
                            builder.AddComponentParameter(84, "Color", Color.Primary);
                            builder.AddComponentParameter(85, "Indeterminate", true);
                            builder.AddComponentParameter(86, "Size", Size.Small);
                            builder.CloseComponent();
                            builder.CloseElement();
                        }
                        else if (detail != null && detail.Id == sale.Id)
                        {
                            // Kalemler
                            builder.OpenElement(87, "div");
                            builder.AddAttribute(88, "class", "nx-cs-items");
                            builder.AddMarkupContent(89, "<div class=\"nx-cs-items-head\"><span>Ürün Adı</span>\n<span>Miktar</span>\n<span>Birim Fiyat</span>\n<span>Tutar</span></div>");

                            // Sorted by item Id so the lines appear in a stable order rather than
                            // whatever order the included collection arrives in.
                            foreach (var item in detail.SaleItems.OrderBy(i => i.Id))
                            {
                                builder.OpenElement(90, "div");
                                builder.AddAttribute(91, "class", "nx-cs-item");

                                builder.OpenElement(92, "span");
                                builder.AddAttribute(93, "class", "nx-cs-item-name");
                                builder.AddAttribute(94, "title", item.ProductName);
                                builder.AddContent(95, item.ProductName);
                                builder.CloseElement();

                                builder.OpenElement(96, "span");
                                // "G29" drops trailing zeros while keeping fractional quantities;
                                // for example, 2.500 shows as 2.5 and 3.000 as 3.
                                builder.AddContent(97, item.Quantity.ToString("G29"));
                                builder.CloseElement();

                                builder.OpenElement(98, "span");
                                builder.AddContent(99, item.UnitPrice.ToString("C2"));
                                builder.CloseElement();

                                builder.OpenElement(100, "span");
                                builder.AddAttribute(101, "class", "fw-bold");
                                builder.AddContent(102, item.TotalPrice.ToString("C2"));
                                builder.CloseElement();

                                builder.CloseElement();
                            }
                            builder.CloseElement();

                            // Özet
                            builder.OpenElement(103, "div");
                            builder.AddAttribute(104, "class", "nx-cs-summary");

                            builder.OpenElement(105, "div");
                            builder.AddAttribute(106, "class", "nx-cs-sum-row");
                            builder.AddMarkupContent(107, "<span>Ödeme</span>\n");
                            builder.OpenElement(108, "strong");
                            builder.AddContent(109, PaymentName(detail.PaymentMethod));
                            builder.CloseElement();
                            builder.CloseElement();

                            // For split payments, each part is shown only when it is above zero. A
                            // null amount counts as zero, so a missing card amount hides the card
                            // row.
                            if (detail.PaymentMethod == PaymentMethod.Partial)
                            {
                                var cash = detail.CashAmount ?? 0m;
                                if (cash > 0m)
                                {
                                    builder.OpenElement(110, "div");
                                    builder.AddAttribute(111, "class", "nx-cs-sum-row");
                                    builder.AddMarkupContent(112, "<span>Nakit</span>\n");
                                    builder.OpenElement(113, "strong");
                                    builder.AddContent(114, cash.ToString("C2"));
                                    builder.CloseElement();
                                    builder.CloseElement();
                                }

                                var card = detail.CreditCardAmount ?? 0m;
                                if (card > 0m)
                                {
                                    builder.OpenElement(115, "div");
                                    builder.AddAttribute(116, "class", "nx-cs-sum-row");
                                    builder.AddMarkupContent(117, "<span>Kredi Kartı</span>\n");
                                    builder.OpenElement(118, "strong");
                                    builder.AddContent(119, card.ToString("C2"));
                                    builder.CloseElement();
                                    builder.CloseElement();
                                }
                            }

                            builder.OpenElement(120, "div");
                            builder.AddAttribute(121, "class", "nx-cs-sum-row");
                            builder.AddMarkupContent(122, "<span>Ara Toplam</span>\n");
                            builder.OpenElement(123, "strong");
                            // Subtotal is derived as total minus tax; for example, a total of
                            // 118.00 with 18.00 tax shows 100.00. The discount is shown separately
                            // and is not part of this calculation.
                            builder.AddContent(124, (detail.TotalAmount - detail.TaxAmount).ToString("C2"));
                            builder.CloseElement();
                            builder.CloseElement();

                            builder.OpenElement(125, "div");
                            builder.AddAttribute(126, "class", "nx-cs-sum-row");
                            builder.AddMarkupContent(127, "<span>KDV</span>\n");
                            builder.OpenElement(128, "strong");
                            builder.AddContent(129, detail.TaxAmount.ToString("C2"));
                            builder.CloseElement();
                            builder.CloseElement();

                            if (detail.DiscountTotal > 0m)
                            {
                                builder.OpenElement(130, "div");
                                builder.AddAttribute(131, "class", "nx-cs-sum-row");
                                builder.AddMarkupContent(132, "<span>İndirim</span>\n");
                                builder.OpenElement(133, "strong");
                                // The minus sign is a separate text node placed before the
                                // formatted discount amount.
                                builder.AddContent(134, "-");
                                builder.AddContent(135, detail.DiscountTotal.ToString("C2"));
                                builder.CloseElement();
                                builder.CloseElement();
                            }

                            builder.OpenElement(136, "div");
                            builder.AddAttribute(137, "class", "nx-cs-sum-total");
                            builder.AddMarkupContent(138, "<span>Genel Toplam</span>\n");
                            builder.OpenElement(139, "strong");
                            builder.AddContent(140, detail.TotalAmount.ToString("C2"));
                            builder.CloseElement();
                            builder.CloseElement();

                            // When both flags are set, the cancelled badge wins over the return
                            // badge.
                            if (detail.IsCancelled || detail.IsReturn)
                            {
                                builder.OpenElement(141, "div");
                                builder.AddAttribute(142, "class", "nx-cs-badge " + (detail.IsCancelled ? "is-cancel" : "is-return"));
                                builder.AddContent(143, detail.IsCancelled ? "İptal" : "İade");
                                builder.CloseElement();
                            }

                            builder.CloseElement();

                            // İşlemler
                            builder.OpenElement(144, "div");
                            builder.AddAttribute(145, "class", "nx-cs-actions");

                            builder.OpenElement(146, "button");
                            builder.AddAttribute(147, "type", "button");
                            builder.AddAttribute(148, "class", "nx-cs-btn nx-cs-btn-print");
                            // PrintCopyAsync reads _detail rather than taking the row's Id. It
                            // works here because this button only renders when _detail is the open
                            // row's sale.
                            builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintCopyAsync));
                            builder.OpenComponent<MudIcon>(150);
                            builder.AddComponentParameter(151, "Icon", PrintIcon);
                            builder.AddComponentParameter(152, "Size", Size.Small);
                            builder.CloseComponent();
                            builder.AddMarkupContent(153, "<span>Yazdır</span>");
                            builder.CloseElement();

                            builder.OpenElement(154, "button");
                            builder.AddAttribute(155, "type", "button");
                            builder.AddAttribute(156, "class", "nx-cs-btn nx-cs-btn-edit");
                            // Neither this button nor the delete button changes data; each only
                            // opens an explanatory message box.
                            builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReportEditUnavailableAsync));
                            builder.OpenComponent<MudIcon>(158);
                            builder.AddComponentParameter(159, "Icon", EditIcon);
                            builder.AddComponentParameter(160, "Size", Size.Small);
                            builder.CloseComponent();
                            builder.AddMarkupContent(161, "<span>Düzelt</span>");
                            builder.CloseElement();

                            builder.OpenElement(162, "button");
                            builder.AddAttribute(163, "type", "button");
                            builder.AddAttribute(164, "class", "nx-cs-btn nx-cs-btn-delete");
                            builder.AddAttribute(165, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReportDeleteUnavailableAsync));
                            builder.OpenComponent<MudIcon>(166);
                            builder.AddComponentParameter(167, "Icon", DeleteIcon);
                            builder.AddComponentParameter(168, "Size", Size.Small);
                            builder.CloseComponent();
                            builder.AddMarkupContent(169, "<span>Sil</span>");
                            builder.CloseElement();

                            builder.CloseElement();
                        }

                        builder.CloseElement();
                    }

                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            builder.CloseElement();

            // Sayfalama
            builder.OpenElement(170, "div");
            builder.AddAttribute(171, "class", "nx-cs-pagebar");

            builder.OpenElement(172, "div");
            builder.AddAttribute(173, "class", "nx-cs-page-size");
            builder.AddMarkupContent(174, "<span>Sayfa başına</span>\n");
            builder.OpenElement(175, "select");
            // A manual two-way binding: the value is formatted from _pageSize, CreateBinder parses
            // the chosen option back to int, and SetUpdatesAttributeName tells Blazor that
            // onchange updates "value". Without that last call, the diff could overwrite the
            // user's selection.
            builder.AddAttribute(176, "value", BindConverter.FormatValue(_pageSize));
            builder.AddAttribute(177, "onchange", EventCallback.Factory.CreateBinder(this, async (int value) =>
            {
                _pageSize = value;
                // Assigned before the reload so the new size is used for both PageCount and the
                // Skip/Take query.
                await OnPageSizeChanged();
            }, _pageSize));
            builder.SetUpdatesAttributeName("value");
            foreach (var size in new[] { "10", "20", "50" })
            {
                builder.OpenElement(178, "option");
                builder.AddAttribute(179, "value", size);
                builder.AddContent(180, size);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(181, "span");
            builder.AddAttribute(182, "class", "nx-cs-page-total");
            builder.AddContent(183, "Toplam ");
            // Shows the filtered total over all pages, not the number of rows on this page.
            builder.AddContent(184, _totalCount);
            builder.AddMarkupContent(185, " kayıt");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(186, "div");
            builder.AddAttribute(187, "class", "nx-cs-pages");

            builder.OpenElement(188, "button");
            builder.AddAttribute(189, "type", "button");
            builder.AddAttribute(190, "class", "nx-cs-page-btn");
            // The bool makes Blazor add the disabled attribute on the first page and omit it
            // otherwise. PreviousPage repeats the same guard.
            builder.AddAttribute(191, "disabled", _page <= 1);
            builder.AddAttribute(192, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousPage));
            builder.AddContent(193, "Önceki");
            builder.CloseElement();

            foreach (var pageNumber in PageNumbers)
            {
                // The page number is copied into a local captured by the click lambda, so each
                // button jumps to its own page.
                var target = pageNumber;
                builder.OpenElement(194, "button");
                builder.AddAttribute(195, "type", "button");
                // The current page's button gets is-current. GoPage ignores clicks on it because
                // the page is unchanged.
                builder.AddAttribute(196, "class", "nx-cs-page-btn " + (_page == target ? "is-current" : null));
                builder.AddAttribute(197, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoPage(target)));
                builder.AddContent(198, target);
                builder.CloseElement();
            }

            builder.OpenElement(199, "button");
            builder.AddAttribute(200, "type", "button");
            builder.AddAttribute(201, "class", "nx-cs-page-btn");
            // Uses the count from the last reload. On the last page, or when there are no rows
            // (PageCount is 1), the next button is disabled.
            builder.AddAttribute(202, "disabled", _page >= PageCount);
            builder.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPage));
            builder.AddContent(204, "Sonraki");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// _loadingList starts as true, so the first render shows the spinner until this initial
        /// query finishes.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await ReloadListAsync();
        }

        private async Task OnDateFilterChanged(int value)
        {
            // Each filter change returns to page 1 and collapses the accordion. The previous page
            // index or open row may not exist in the new result set.
            _dateFilter = value;
            _page = 1;
            _openId = null;
            _detail = null;
            await ReloadListAsync();
        }

        private async Task OnSearchChanged(string value)
        {
            // A null value from the text field is normalised to empty, which turns search off in
            // ReloadListAsync.
            _search = value ?? "";
            _page = 1;
            _openId = null;
            _detail = null;
            await ReloadListAsync();
        }

        /// <summary>
        /// _pageSize has already been set by the select's binder, so only the dependent state is
        /// reset here.
        /// </summary>
        private async Task OnPageSizeChanged()
        {
            _page = 1;
            _openId = null;
            _detail = null;
            await ReloadListAsync();
        }

        private async Task PreviousPage()
        {
            // Guarded even though the button is disabled on page 1, so a stray call cannot reach
            // page 0.
            if (_page <= 1) return;
            _page--;
            _openId = null;
            _detail = null;
            await ReloadListAsync();
        }

        private async Task NextPage()
        {
            // PageCount comes from the last loaded _totalCount, so the guard reflects the most
            // recent reload.
            if (_page >= PageCount) return;
            _page++;
            _openId = null;
            _detail = null;
            await ReloadListAsync();
        }

        private async Task GoPage(int page)
        {
            // Rejects out-of-range pages and a click on the current page, which avoids a needless
            // reload.
            if (page < 1 || page > PageCount || page == _page) return;
            _page = page;
            _openId = null;
            _detail = null;
            await ReloadListAsync();
        }

        /// <summary>
        /// Sets _loadingList first so renders during the awaits show the spinner. The finally block
        /// always clears it, on success and on failure alike.
        /// </summary>
        private async Task ReloadListAsync()
        {
            _loadingList = true;
            try
            {
                // The range is half-open, from start up to but not including end. Filter 0 or any
                // other value means today only. Filter 1 means yesterday midnight to today
                // midnight. Filter 2 starts seven days back and runs through the end of today, so
                // it covers eight calendar days. Filter 3 runs from the first of the month through
                // the end of today.
                var (start, end) = ResolveRange(_dateFilter);

                // AsNoTracking keeps these read-only rows out of the shared context's change
                // tracker. Customer is included because every row shows the customer name.
                IQueryable<Sale> query = DbContext.Sales
                    .AsNoTracking()
                    .Include(s => s.Customer)
                    .Where(s => s.Date >= start && s.Date < end);

                if (!string.IsNullOrWhiteSpace(_search))
                {
                    // The trimmed, lower-cased term is compared with the lower-cased customer
                    // name, so the name match ignores case.
                    var q = _search.Trim().ToLowerInvariant();
                    // A purely numeric term matches either the sale Id or a name containing those
                    // digits. For example, "42" finds sale 42 but not sale 420, while also finding
                    // any customer whose name contains "42".
                    if (int.TryParse(q, out var saleId))
                    {
                        query = query.Where(s => s.Id == saleId ||
                                                 (s.Customer != null && s.Customer.Name.ToLower().Contains(q)));
                    }
                    else
                    {
                        query = query.Where(s => s.Customer != null &&
                                                 s.Customer.Name.ToLower().Contains(q));
                    }
                }

                // Counted before paging so the page can be clamped. If a filter shrank the result
                // to 23 rows while on page 5 at size 10, _page becomes 3 and the query skips 20
                // rows.
                _totalCount = await query.CountAsync();
                if (_page > PageCount) _page = PageCount;

                // Newest first, with Id as the tie-breaker. Rows sharing the same timestamp then
                // keep a fixed order, so Skip/Take pages neither overlap nor drop rows.
                _sales = await query.OrderByDescending(s => s.Date).ThenByDescending(s => s.Id)
                    .Skip((_page - 1) * _pageSize)
                    .Take(_pageSize)
                    .ToListAsync();

                // If the open sale is no longer on the loaded page, the accordion state is cleared
                // so no row stays half-open.
                if (_openId is int oid && _sales.All(s => s.Id != oid))
                {
                    _openId = null;
                    _detail = null;
                }
            }
            catch (Exception ex)
            {
                // On failure the list is emptied and the count zeroed, which shows the empty
                // message with a single page.
                Snackbar.Add($"Satışlar yüklenemedi: {ex.Message}", Severity.Error);
                _sales = new List<Sale>();
                _totalCount = 0;
            }
            finally
            {
                _loadingList = false;
            }
        }

        private async Task ToggleAsync(int saleId)
        {
            // Collapsing keeps _detail cached, so reopening the same row returns at the next check
            // without another query.
            if (_openId == saleId)
            {
                _openId = null;
                return;
            }

            // _openId is set before the await, so the re-render at that await already shows this
            // row open with its spinner.
            _openId = saleId;
            if (_detail?.Id == saleId) return; // zaten yüklü

            _loadingDetail = true;
            // Cleared so that, during the load, the detail of a previously opened sale cannot be
            // shown under this row.
            _detail = null;
            try
            {
                // FirstOrDefaultAsync yields null when no sale has this Id. The row then stays
                // open with an empty body.
                _detail = await DbContext.Sales
                    .AsNoTracking()
                    .Include(s => s.SaleItems)
                    .Include(s => s.Customer)
                    .FirstOrDefaultAsync(s => s.Id == saleId);
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Satış detayı yüklenemedi: {ex.Message}", Severity.Error);
                // A failed load closes the row again rather than leaving it open with nothing to
                // show.
                _openId = null;
            }
            finally
            {
                _loadingDetail = false;
            }
        }

        // ---- Yazdır: kopya fiş popup'ı ----
        private async Task PrintCopyAsync()
        {
            // The button only renders when a detail is shown, but this guard also covers calls
            // made while _detail is null.
            if (_detail == null) return;

            var options = new DialogOptions
            {
                CloseOnEscapeKey = true,
                MaxWidth = MaxWidth.Small,
                FullWidth = true
            };
            // The keys must match the parameter property names of ReceiptCopyDialog; MudBlazor
            // assigns dialog parameters by name.
            var parameters = new DialogParameters
            {
                { "SaleId", _detail.Id },
                { "StampLabel", "KOPYA FİŞ" }
            };

            // The await returns once the dialog is shown. The dialog's result is not awaited, and
            // nothing here refreshes the list afterwards.
            await DialogService.ShowAsync<ReceiptCopyDialog>("Kopya Fiş", parameters, options);
        }

        // ---- Düzelt / Sil (bilgilendir) ----
        private async Task ReportEditUnavailableAsync()
        {
            // A single-button message box; no sale, stock or balance data is touched.
            await DialogService.ShowMessageBoxAsync(
                "Satış düzeltme yok",
                "Güvenli satış düzeltme altyapısı henüz yok. Stok, cari, kasa/banka ve mali fiş tutarlılığı bozulmasın diye geçici düzeltme açılmadı.",
                "Tamam");
        }

        private async Task ReportDeleteUnavailableAsync()
        {
            // Like the edit message, this changes no data and only explains why deletion is not
            // offered on this page.
            await DialogService.ShowMessageBoxAsync(
                "Satış silme yok",
                "Satış kaydı doğrudan silinmez. Güvenli iptal için cari bakiye ters kayıt, mali fiş iptali, kasa/banka ve yetki kontrolleri tamamlanmalı. Satış Geçmişi’ndeki iptal/iade şu an cari bakiyeyi terslemediği için burada bağlanmadı.",
                "Tamam");
        }

        // ---- Yardımcılar ----
        private static (DateTime start, DateTime end) ResolveRange(int filter) => filter switch
        {
            1 => (DateTime.Today.AddDays(-1), DateTime.Today),
            2 => (DateTime.Today.AddDays(-7), DateTime.Today.AddDays(1)),
            3 => (new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today.AddDays(1)),
            _ => (DateTime.Today, DateTime.Today.AddDays(1))
        };

        /// <summary>
        /// Maps each payment method to its display label. Any enum value not listed falls back to
        /// the enum member's name.
        /// </summary>
        private static string PaymentName(PaymentMethod method) => method switch
        {
            PaymentMethod.Cash => "Nakit",
            PaymentMethod.CreditCard => "Kredi Kartı",
            PaymentMethod.Partial => "Parçalı",
            PaymentMethod.CreditAccount => "Veresiye",
            PaymentMethod.MealCard => "Yemek Kartı",
            _ => method.ToString()
        };

        /// <summary>
        /// Maps each payment method to a CSS modifier class for the row's payment badge. Unlisted
        /// values get is-other, so every row receives a class.
        /// </summary>
        private static string PaymentClass(PaymentMethod method) => method switch
        {
            PaymentMethod.Cash => "is-cash",
            PaymentMethod.CreditCard => "is-card",
            PaymentMethod.Partial => "is-partial",
            PaymentMethod.CreditAccount => "is-credit",
            PaymentMethod.MealCard => "is-meal",
            _ => "is-other"
        };
    }
}

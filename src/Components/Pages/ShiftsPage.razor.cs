/*
 * Renders a shift page by hand through a RenderTreeBuilder, with a heading that has open, close
 * and refresh actions, four KPI cards, filter controls and a table whose rows expand into a detail
 * drawer. On initialization LoadAsync reads every shift and its non-cancelled, non-return sales
 * through the injected database context and aggregates them into ShiftItemDto rows kept in
 * _allItems. ApplyFilters then narrows those rows into _filteredItems and recomputes the KPI
 * fields, and the render reads only those fields. Filter handlers store their new value and rerun
 * ApplyFilters, while opening or closing a shift writes to the database and then reloads
 * everything. Z reports are built as HTML strings by BuildThermalReportHtml and shown in a dialog.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using IxveRo.Data;
using IxveRo.Models;
using IxveRo.Services.Reports;

namespace IxveRo.Components.Pages;

[Route("/shifts")]
public class ShiftsPage : ComponentBase
{
    /// <summary>
    /// Injected services are assigned by the framework before OnInitializedAsync runs, so the
    /// default! placeholders are never read as null by the code below.
    /// </summary>
    [Inject] private IReportOutputService ReportOutput { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    /// <summary>
    /// Every query and save in this class goes through this one context instance, and each call is
    /// awaited before the next one starts.
    /// </summary>
    [Inject] private PelvaZaDbContext DbContext { get; set; } = default!;

    // Data states
    private List<ShiftItemDto> _allItems = [];
    /// <summary>
    /// Holds the rows produced by ApplyFilters. The table, the shift count card and every KPI total
    /// are drawn from this list, never from _allItems directly.
    /// </summary>
    private List<ShiftItemDto> _filteredItems = [];

    /// <summary>
    /// Holds the first active shift in the StartTime-descending list, which is the most recently
    /// started one if several are active. When it is null, the heading shows the open button
    /// instead of the close button, and the KPI card shows the closed text.
    /// </summary>
    private Shift? _activeShift;
    /// <summary>
    /// At most one row is expanded at a time, and null means none. GetRowClass, the expand icon
    /// cell and ChildRowContent all compare against this id.
    /// </summary>
    private int? _expandedShiftId;

    // Filter Variables
    private int _dateFilter = 4; // All
    /// <summary>
    /// ApplyFilters compares this value against the literals "Açık" and "Kapalı". Any other value,
    /// including the initial "Tümü", applies no status filter, so these literals must stay
    /// identical to the select item values.
    /// </summary>
    private string _statusFilter = "Tümü";
    /// <summary>
    /// Never null, because OnSearchChanged replaces null with an empty string. Blank or
    /// whitespace-only text applies no search filter.
    /// </summary>
    private string _searchQuery = string.Empty;

    // KPI statistics
    private decimal _totalSales;
    /// <summary>
    /// _totalCash and _totalCredit sum the CashSales and CreditSales of the filtered rows.
    /// Credit-account sales are counted in neither, so the cash and card figures on the fourth card
    /// can add up to less than _totalSales.
    /// </summary>
    private decimal _totalCash;
    private decimal _totalCredit;
    /// <summary>
    /// Holds the sum of SaleCount over the filtered rows, which is shown under the turnover card.
    /// </summary>
    private int _totalTransactions;

    /// <summary>
    /// Represents one table row: the loaded Shift entity plus figures computed once per LoadAsync.
    /// Only DurationText is recomputed on each read.
    /// </summary>
    public class ShiftItemDto
    {
        public Shift Shift { get; set; } = default!;
        /// <summary>
        /// StartTime supplies the yyyyMMdd part, and the Id is zero-padded to at least four digits,
        /// so Id 7 gives "0007" while Id 12345 stays "12345". The heading chip, the KPI card and
        /// CloseActiveShiftAsync build the same format inline, and search matches on this text, so
        /// keep them aligned.
        /// </summary>
        public string ShiftCode => $"VRD-{Shift.StartTime:yyyyMMdd}-{Shift.Id:D4}";
        /// <summary>
        /// LoadAsync always overwrites this value. When no sale carries a cashier name, it falls
        /// back to the same literal.
        /// </summary>
        public string CashierName { get; set; } = "Kasiyer 1";
        public int SaleCount { get; set; }
        public decimal TotalSales { get; set; }
        public decimal CashSales { get; set; }
        public decimal CreditSales { get; set; }
        /// <summary>
        /// Sums the TotalAmount of sales paid with PaymentMethod.CreditAccount. It is part of
        /// TotalSales but appears only in the expanded drawer, not in the table columns or the cash
        /// and card KPI.
        /// </summary>
        public decimal CreditAccountSales { get; set; }
        public string DurationText
        {
            get
            {
                // An open shift is measured up to DateTime.Now, so its text advances only when the
                // component re-renders. Nothing in this class schedules a periodic re-render.
                TimeSpan span = (Shift.EndTime ?? DateTime.Now) - Shift.StartTime;
                // Any span under one minute returns this marker before the active suffix is added.
                // That includes a negative span from a StartTime later than now.
                if (span.TotalMinutes < 1)
                    return "< 1 dk";

                // Hours are truncated from TotalHours, so they can exceed 24, and minutes are the
                // remainder. For example, 26 h 5 min gives TotalHours 26.08, which becomes "26 sa
                // 5 dk", and 45 minutes gives hours 0, which becomes "45 dk".
                int hours = (int)span.TotalHours;
                int mins = span.Minutes;
                string dur = hours > 0 ? $"{hours} sa {mins} dk" : $"{mins} dk";

                // Only shifts still marked active get the running suffix. Closed shifts show the
                // plain duration up to EndTime.
                if (Shift.IsActive)
                    return dur + " (Sürüyor)";
                return dur;
            }
        }
    }

    /// <summary>
    /// Builds the whole page from fixed sequence numbers that Blazor's diffing uses to match frames
    /// between renders. Within each builder they must stay unique and increase in source order, so
    /// new frames need new numbers rather than reused ones. All displayed data comes from fields
    /// that LoadAsync and ApplyFilters set.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // PageTitle sets the browser tab title. The same text is repeated as the visible heading
        // below.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Vardiyalar")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "page-shell pa-4 h-100 d-flex flex-column");

        // Page heading
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "page-heading mb-3 flex-shrink-0 d-flex align-center justify-space-between flex-wrap gap-2");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "d-flex align-center gap-3");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "type", "button");
        builder.AddAttribute(11, "class", "nx-btn nx-btn-ghost");
        // The back button only navigates to the reports route and does not touch any page state.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/reports")));
        builder.AddAttribute(13, "style", "min-height: 34px; padding: 0 12px; border-radius: 8px; font-size: 0.82rem; font-weight: 600; border: 1px solid rgba(255, 255, 255, 0.12); background: rgba(255, 255, 255, 0.04); color: inherit; cursor: pointer; display: inline-flex; align-items: center; gap: 6px;");
        builder.OpenComponent<MudIcon>(14);
        builder.AddAttribute(15, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>");
        builder.AddAttribute(16, "Size", Size.Small);
        builder.CloseComponent();
        builder.AddMarkupContent(17, "<span>Raporlar</span>");
        builder.CloseElement();
        builder.OpenElement(18, "div");
        builder.OpenComponent<MudText>(19);
        builder.AddAttribute(20, "Typo", Typo.h5);
        builder.AddAttribute(21, "Class", "fw-bold");
        builder.AddAttribute(22, "Style", "line-height: 1.2;");
        builder.AddAttribute(23, "ChildContent", (RenderFragment)(b => b.AddContent(24, "Vardiyalar")));
        builder.CloseComponent();
        builder.OpenComponent<MudText>(25);
        builder.AddAttribute(26, "Typo", Typo.body2);
        builder.AddAttribute(27, "Color", Color.Secondary);
        builder.AddAttribute(28, "Style", "font-size: 0.80rem;");
        builder.AddAttribute(29, "ChildContent", (RenderFragment)(b => b.AddContent(30, "Geçmiş ve aktif vardiyaları inceleyin, detayları ve Z raporunu görüntüleyin.")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "d-flex align-center gap-2 flex-wrap");
        // The heading action depends on _activeShift. If a shift is active, the page shows a
        // status chip and a close button for it; otherwise it shows a button that opens a new
        // shift.
        if (_activeShift != null)
        {
            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "class", "nx-status-chip active");
            builder.AddAttribute(35, "style", "font-size: 0.78rem; padding: 4px 10px;");
            // The chip assembles the same VRD-yyyyMMdd-#### code as ShiftItemDto.ShiftCode from
            // separate content frames.
            builder.AddContent(36, "● Aktif Vardiya Açık: VRD-");
            builder.AddContent(37, _activeShift.StartTime.ToString("yyyyMMdd"));
            builder.AddContent(38, "-");
            builder.AddContent(39, _activeShift.Id.ToString("D4"));
            builder.CloseElement();
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "type", "button");
            builder.AddAttribute(42, "class", "nx-acc-btn nx-acc-btn-delete");
            // The lambda reads _activeShift when the click fires, not when the frame is rendered,
            // so it passes whatever shift the field holds at that moment.
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseActiveShiftAsync(_activeShift!)));
            builder.AddAttribute(44, "style", "padding: 6px 14px; font-size: 0.82rem;");
            builder.OpenComponent<MudIcon>(45);
            builder.AddAttribute(46, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 6h12v12H6z\"/>");
            builder.AddAttribute(47, "Size", Size.Small);
            builder.CloseComponent();
            builder.AddMarkupContent(48, "<span>Vardiyayı Kapat</span>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "type", "button");
            builder.AddAttribute(51, "class", "nx-acc-btn");
            builder.AddAttribute(52, "style", "background: linear-gradient(135deg, #10b981, #059669); color: white; padding: 6px 14px; font-size: 0.82rem;");
            // Because the callback is created with this as its receiver, the component re-renders
            // after OpenNewShiftAsync completes.
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNewShiftAsync));
            builder.OpenComponent<MudIcon>(54);
            builder.AddAttribute(55, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M8 5v14l11-7z\"/>");
            builder.AddAttribute(56, "Size", Size.Small);
            builder.CloseComponent();
            builder.AddMarkupContent(57, "<span>Yeni Vardiya Aç</span>");
            builder.CloseElement();
        }
        builder.OpenElement(58, "button");
        builder.AddAttribute(59, "type", "button");
        builder.AddAttribute(60, "class", "nx-acc-btn");
        builder.AddAttribute(61, "style", "background: rgba(255, 255, 255, 0.08); color: inherit; border: 1px solid rgba(255, 255, 255, 0.15); padding: 6px 12px; font-size: 0.82rem;");
        // The refresh button reruns LoadAsync with the current filters still applied, and the page
        // re-renders once the task completes.
        builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.OpenComponent<MudIcon>(63);
        builder.AddAttribute(64, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>");
        builder.AddAttribute(65, "Size", Size.Small);
        builder.CloseComponent();
        builder.AddMarkupContent(66, "<span>Yenile</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // KPI cards
        builder.OpenElement(67, "div");
        // The grid uses auto-fit columns at least 200px wide, so the four cards wrap on narrow
        // screens. Every card except the active-shift card reflects the filtered rows.
        builder.AddAttribute(68, "class", "nx-dash-kpis mb-3 flex-shrink-0");
        builder.AddAttribute(69, "style", "grid-template-columns: repeat(auto-fit, minmax(200px, 1fr)); gap: 10px;");

        builder.OpenElement(70, "article");
        builder.AddAttribute(71, "class", "nx-dash-kpi");
        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "nx-dash-kpi-ico is-teal");
        builder.OpenComponent<MudIcon>(74);
        builder.AddAttribute(75, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/><path d=\"M12.5 7H11v6l5.25 3.15.75-1.23-4.5-2.67z\"/>");
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "nx-dash-kpi-copy");
        builder.AddMarkupContent(78, "<span class=\"nx-dash-kpi-label\">Aktif Vardiya</span>");
        builder.OpenElement(79, "strong");
        builder.AddAttribute(80, "class", "nx-dash-kpi-value");
        builder.AddAttribute(81, "style", "font-size: 1.05rem;");
        // Reads _activeShift directly, so this card ignores the date, status and search filters.
        builder.AddContent(82, _activeShift != null ? $"VRD-{_activeShift.StartTime:yyyyMMdd}-{_activeShift.Id:D4}" : "Kapalı");
        builder.CloseElement();
        builder.OpenElement(83, "span");
        builder.AddAttribute(84, "class", "nx-dash-kpi-delta");
        builder.AddAttribute(85, "style", "font-size: 0.72rem; color: #94a3b8;");
        builder.AddContent(86, _activeShift != null ? $"Başlangıç: {_activeShift.StartTime:HH:mm}" : "Yeni vardiya açılabilir");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(87, "article");
        builder.AddAttribute(88, "class", "nx-dash-kpi");
        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "nx-dash-kpi-ico is-blue");
        builder.OpenComponent<MudIcon>(91);
        builder.AddAttribute(92, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2 17h2v.5H3v1h1v.5H2v1h3v-4H2v1zm1-9h1V4H2v1h1v3zm-1 3h1.8L2 13.1v.9h3v-1H3.2L5 10.9V10H2v1zm5-6v2h14V5H7zm0 14h14v-2H7v2zm0-6h14v-2H7v2z\"/>");
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "nx-dash-kpi-copy");
        builder.AddMarkupContent(95, "<span class=\"nx-dash-kpi-label\">Toplam Vardiya</span>");
        builder.OpenElement(96, "strong");
        builder.AddAttribute(97, "class", "nx-dash-kpi-value");
        // Counts the filtered rows, so the figure changes with the filters rather than always
        // showing every stored shift.
        builder.AddContent(98, _filteredItems.Count);
        builder.AddContent(99, " Adet");
        builder.CloseElement();
        builder.AddMarkupContent(100, "<span class=\"nx-dash-kpi-delta\" style=\"font-size: 0.72rem; color: #94a3b8;\">Kayıtlı vardiya sayısı</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(101, "article");
        builder.AddAttribute(102, "class", "nx-dash-kpi");
        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "nx-dash-kpi-ico is-cyan");
        builder.OpenComponent<MudIcon>(105);
        builder.AddAttribute(106, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 14V6c0-1.1-.9-2-2-2H3c-1.1 0-2 .9-2 2v8c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2zm-9-1c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm13-6v11c0 1.1-.9 2-2 2H4v-2h17V7h2z\"/>");
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "nx-dash-kpi-copy");
        builder.AddMarkupContent(109, "<span class=\"nx-dash-kpi-label\">Toplam Vardiya Cirosu</span>");
        builder.OpenElement(110, "strong");
        builder.AddAttribute(111, "class", "nx-dash-kpi-value");
        // "C2" formats with the current culture's currency symbol and two decimals, unlike the
        // fourth card, which appends a literal lira sign to plain numbers.
        builder.AddContent(112, _totalSales.ToString("C2"));
        builder.CloseElement();
        builder.OpenElement(113, "span");
        builder.AddAttribute(114, "class", "nx-dash-kpi-delta");
        builder.AddAttribute(115, "style", "font-size: 0.72rem; color: #94a3b8;");
        builder.AddContent(116, _totalTransactions);
        builder.AddContent(117, " İşlem");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(118, "article");
        builder.AddAttribute(119, "class", "nx-dash-kpi");
        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "nx-dash-kpi-ico is-amber");
        builder.OpenComponent<MudIcon>(122);
        builder.AddAttribute(123, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M21 18v1c0 1.1-.9 2-2 2H5c-1.11 0-2-.9-2-2V5c0-1.1.89-2 2-2h14c1.1 0 2 .9 2 2v1h-9c-1.11 0-2 .9-2 2v8c0 1.1.89 2 2 2h9zm-9-2h10V8H12v8zm4-2.5c-.83 0-1.5-.67-1.5-1.5s.67-1.5 1.5-1.5 1.5.67 1.5 1.5-.67 1.5-1.5 1.5z\"/>");
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(124, "div");
        builder.AddAttribute(125, "class", "nx-dash-kpi-copy");
        builder.AddMarkupContent(126, "<span class=\"nx-dash-kpi-label\">Nakit / Kart Dağılımı</span>");
        builder.OpenElement(127, "strong");
        builder.AddAttribute(128, "class", "nx-dash-kpi-value");
        builder.AddAttribute(129, "style", "font-size: 0.95rem;");
        // "N0" rounds to whole units, so 1234.56 shows as 1,235 under an English culture. The
        // separators follow the current culture.
        builder.AddContent(130, _totalCash.ToString("N0"));
        builder.AddContent(131, " ₺ / ");
        builder.AddContent(132, _totalCredit.ToString("N0"));
        builder.AddContent(133, " ₺");
        builder.CloseElement();
        builder.AddMarkupContent(134, "<span class=\"nx-dash-kpi-delta\" style=\"font-size: 0.72rem; color: #94a3b8;\">Nakit ve Kart Satışları</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Filters
        builder.OpenComponent<MudPaper>(135);
        // The filter bar sits in a flat MudPaper and does not shrink, so the table below takes the
        // remaining height.
        builder.AddAttribute(136, "Elevation", 0);
        builder.AddAttribute(137, "Class", "pa-2 px-3 mb-3 flex-shrink-0");
        builder.AddAttribute(138, "Style", "border: 1px solid var(--mud-palette-lines-default); border-radius: 8px; background-color: var(--mud-palette-surface);");
        builder.AddAttribute(139, "ChildContent", (RenderFragment)(b2 =>
        {
            b2.OpenElement(140, "div");
            b2.AddAttribute(141, "class", "d-flex align-center gap-3 flex-wrap");

            b2.OpenComponent<MudSelect<int>>(142);
            b2.AddAttribute(143, "Value", _dateFilter);
            // Value plus ValueChanged is used instead of two-way binding so that every change
            // passes through a handler, which stores the value and reruns ApplyFilters.
            b2.AddAttribute(144, "ValueChanged", EventCallback.Factory.Create<int>(this, OnDateFilterChanged));
            b2.AddAttribute(145, "Label", "Tarih");
            b2.AddAttribute(146, "Variant", Variant.Outlined);
            b2.AddAttribute(147, "Margin", Margin.Dense);
            b2.AddAttribute(148, "Style", "min-width: 140px; max-width: 160px;");
            b2.AddAttribute(149, "ChildContent", (RenderFragment)(b3 =>
            {
                b3.OpenComponent<MudSelectItem<int>>(150);
                // These integer values 0 to 4 must match the switch arms in ApplyFilters. Value 4,
                // the initial _dateFilter, falls into the default arm, which applies no date
                // filter.
                b3.AddAttribute(151, "Value", 0);
                b3.AddAttribute(152, "ChildContent", (RenderFragment)(b4 => b4.AddContent(153, "Bugün")));
                b3.CloseComponent();
                b3.OpenComponent<MudSelectItem<int>>(154);
                b3.AddAttribute(155, "Value", 1);
                b3.AddAttribute(156, "ChildContent", (RenderFragment)(b4 => b4.AddContent(157, "Dün")));
                b3.CloseComponent();
                b3.OpenComponent<MudSelectItem<int>>(158);
                b3.AddAttribute(159, "Value", 2);
                b3.AddAttribute(160, "ChildContent", (RenderFragment)(b4 => b4.AddContent(161, "Son 7 Gün")));
                b3.CloseComponent();
                b3.OpenComponent<MudSelectItem<int>>(162);
                b3.AddAttribute(163, "Value", 3);
                b3.AddAttribute(164, "ChildContent", (RenderFragment)(b4 => b4.AddContent(165, "Bu Ay")));
                b3.CloseComponent();
                b3.OpenComponent<MudSelectItem<int>>(166);
                b3.AddAttribute(167, "Value", 4);
                b3.AddAttribute(168, "ChildContent", (RenderFragment)(b4 => b4.AddContent(169, "Tümü")));
                b3.CloseComponent();
            }));
            b2.CloseComponent();

            b2.OpenComponent<MudSelect<string>>(170);
            b2.AddAttribute(171, "Value", _statusFilter);
            b2.AddAttribute(172, "ValueChanged", EventCallback.Factory.Create<string>(this, OnStatusFilterChanged));
            b2.AddAttribute(173, "Label", "Durum");
            b2.AddAttribute(174, "Variant", Variant.Outlined);
            b2.AddAttribute(175, "Margin", Margin.Dense);
            b2.AddAttribute(176, "Style", "min-width: 130px; max-width: 150px;");
            b2.AddAttribute(177, "ChildContent", (RenderFragment)(b3 =>
            {
                b3.OpenComponent<MudSelectItem<string>>(178);
                // The string values here are the exact literals that ApplyFilters compares
                // against. The display text can differ from the value, as it does for the second
                // and third items.
                b3.AddAttribute(179, "Value", "Tümü");
                b3.AddAttribute(180, "ChildContent", (RenderFragment)(b4 => b4.AddContent(181, "Tümü")));
                b3.CloseComponent();
                b3.OpenComponent<MudSelectItem<string>>(182);
                b3.AddAttribute(183, "Value", "Açık");
                b3.AddAttribute(184, "ChildContent", (RenderFragment)(b4 => b4.AddContent(185, "Aktif (Açık)")));
                b3.CloseComponent();
                b3.OpenComponent<MudSelectItem<string>>(186);
                b3.AddAttribute(187, "Value", "Kapalı");
                b3.AddAttribute(188, "ChildContent", (RenderFragment)(b4 => b4.AddContent(189, "Kapatılmış")));
                b3.CloseComponent();
            }));
            b2.CloseComponent();

            b2.OpenComponent<MudTextField<string>>(190);
            b2.AddAttribute(191, "Value", _searchQuery);
            // Each debounced change reaches OnSearchChanged, which filters the already loaded rows
            // in memory without querying the database.
            b2.AddAttribute(192, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSearchChanged));
            b2.AddAttribute(193, "Placeholder", "Vardiya No veya Kasiyer Ara...");
            b2.AddAttribute(194, "Adornment", Adornment.Start);
            b2.AddAttribute(195, "AdornmentIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>");
            b2.AddAttribute(196, "Variant", Variant.Outlined);
            b2.AddAttribute(197, "Margin", Margin.Dense);
            // MudBlazor delays ValueChanged until typing pauses for 250 ms, so ApplyFilters runs
            // once per pause rather than on every keystroke.
            b2.AddAttribute(198, "DebounceInterval", 250d);
            b2.AddAttribute(199, "Style", "min-width: 220px; flex: 1;");
            b2.CloseComponent();

            b2.CloseElement();
        }));
        builder.CloseComponent();

        // Shift table
        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", "nx-table-frame flex-grow-1");
        builder.AddAttribute(202, "style", "overflow: hidden; display: flex; flex-direction: column;");
        builder.OpenComponent<MudTable<ShiftItemDto>>(203);
        // ApplyFilters assigns a new list each time, so the table receives a new reference
        // whenever the filters or data change.
        builder.AddAttribute(204, "Items", (IEnumerable<ShiftItemDto>)_filteredItems);
        builder.AddAttribute(205, "Dense", true);
        builder.AddAttribute(206, "Hover", true);
        builder.AddAttribute(207, "FixedHeader", true);
        builder.AddAttribute(208, "Height", "100%");
        builder.AddAttribute(209, "Breakpoint", Breakpoint.None);
        builder.AddAttribute(210, "Class", "fluid-table nx-products-compact-table");
        builder.AddAttribute(211, "Elevation", 0);
        // Rows get an extra class when expanded. The row index argument that the RowClassFunc
        // signature requires does not affect the result.
        builder.AddAttribute(212, "RowClassFunc", new Func<ShiftItemDto, int, string>(GetRowClass));
        // Clicking anywhere on a row toggles its drawer through ToggleAccordion.
        builder.AddAttribute(213, "OnRowClick", EventCallback.Factory.Create<TableRowClickEventArgs<ShiftItemDto>>(this, OnRowClick));
        // There are ten header cells, and the last one is unlabeled and sits over the expand icon
        // column. RowTemplate has ten matching cells, and the drawer's colspan of 10 depends on
        // this count.
        builder.AddAttribute(214, "HeaderContent", (RenderFragment)(b2 =>
        {
            b2.OpenComponent<MudTh>(215);
            b2.AddAttribute(216, "Style", "width: 170px;");
            b2.AddAttribute(217, "ChildContent", (RenderFragment)(b3 => b3.AddContent(218, "Vardiya No")));
            b2.CloseComponent();
            b2.OpenComponent<MudTh>(219);
            b2.AddAttribute(220, "Style", "width: 140px;");
            b2.AddAttribute(221, "ChildContent", (RenderFragment)(b3 => b3.AddContent(222, "Başlangıç")));
            b2.CloseComponent();
            b2.OpenComponent<MudTh>(223);
            b2.AddAttribute(224, "Style", "width: 140px;");
            b2.AddAttribute(225, "ChildContent", (RenderFragment)(b3 => b3.AddContent(226, "Bitiş")));
            b2.CloseComponent();
            b2.OpenComponent<MudTh>(227);
            b2.AddAttribute(228, "Style", "width: 120px;");
            b2.AddAttribute(229, "ChildContent", (RenderFragment)(b3 => b3.AddContent(230, "Süre")));
            b2.CloseComponent();
            b2.OpenComponent<MudTh>(231);
            b2.AddAttribute(232, "Style", "width: 120px;");
            b2.AddAttribute(233, "ChildContent", (RenderFragment)(b3 => b3.AddContent(234, "Kasiyer")));
            b2.CloseComponent();
            b2.OpenComponent<MudTh>(235);
            b2.AddAttribute(236, "Style", "width: 100px; text-align: right;");
            b2.AddAttribute(237, "ChildContent", (RenderFragment)(b3 => b3.AddContent(238, "Nakit")));
            b2.CloseComponent();
            b2.OpenComponent<MudTh>(239);
            b2.AddAttribute(240, "Style", "width: 100px; text-align: right;");
            b2.AddAttribute(241, "ChildContent", (RenderFragment)(b3 => b3.AddContent(242, "Kart")));
            b2.CloseComponent();
            b2.OpenComponent<MudTh>(243);
            b2.AddAttribute(244, "Style", "width: 110px; text-align: right;");
            b2.AddAttribute(245, "ChildContent", (RenderFragment)(b3 => b3.AddContent(246, "Toplam Satış")));
            b2.CloseComponent();
            b2.OpenComponent<MudTh>(247);
            b2.AddAttribute(248, "Style", "width: 90px; text-align: center;");
            b2.AddAttribute(249, "ChildContent", (RenderFragment)(b3 => b3.AddContent(250, "Durum")));
            b2.CloseComponent();
            b2.OpenComponent<MudTh>(251);
            b2.AddAttribute(252, "Style", "width: 44px; text-align: center;");
            b2.CloseComponent();
        }));
        // The context parameter is the ShiftItemDto for the row being rendered, and each cell
        // reads its precomputed values.
        builder.AddAttribute(253, "RowTemplate", (RenderFragment<ShiftItemDto>)(context => b2 =>
        {
            b2.OpenComponent<MudTd>(254);
            b2.AddAttribute(255, "DataLabel", "Vardiya No");
            b2.AddAttribute(256, "ChildContent", (RenderFragment)(b3 =>
            {
                b3.OpenElement(257, "div");
                b3.AddAttribute(258, "class", "d-flex align-center gap-1");
                b3.OpenComponent<MudIcon>(259);
                b3.AddAttribute(260, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/><path d=\"M12.5 7H11v6l5.25 3.15.75-1.23-4.5-2.67z\"/>");
                b3.AddAttribute(261, "Size", Size.Small);
                b3.AddAttribute(262, "Style", "color: #64748b; font-size: 0.9rem;");
                b3.CloseComponent();
                b3.OpenElement(263, "span");
                b3.AddAttribute(264, "class", "nx-prod-barcode font-monospace fw-bold");
                b3.AddAttribute(265, "style", "color: #60a5fa;");
                b3.AddContent(266, context.ShiftCode);
                b3.CloseElement();
                b3.CloseElement();
            }));
            b2.CloseComponent();

            b2.OpenComponent<MudTd>(267);
            b2.AddAttribute(268, "DataLabel", "Başlangıç");
            b2.AddAttribute(269, "ChildContent", (RenderFragment)(b3 =>
            {
                b3.OpenElement(270, "span");
                b3.AddAttribute(271, "style", "font-size: 0.82rem; color: #cbd5e1;");
                b3.AddContent(272, context.Shift.StartTime.ToString("dd.MM.yyyy HH:mm"));
                b3.CloseElement();
            }));
            b2.CloseComponent();

            b2.OpenComponent<MudTd>(273);
            b2.AddAttribute(274, "DataLabel", "Bitiş");
            b2.AddAttribute(275, "ChildContent", (RenderFragment)(b3 =>
            {
                // A shift without EndTime shows a green in-progress marker instead of an end
                // timestamp.
                if (context.Shift.EndTime.HasValue)
                {
                    b3.OpenElement(276, "span");
                    b3.AddAttribute(277, "style", "font-size: 0.82rem; color: #94a3b8;");
                    b3.AddContent(278, context.Shift.EndTime.Value.ToString("dd.MM.yyyy HH:mm"));
                    b3.CloseElement();
                }
                else
                {
                    b3.AddMarkupContent(279, "<span style=\"font-size: 0.82rem; font-weight: 600; color: #34d399;\">Devam Ediyor</span>");
                }
            }));
            b2.CloseComponent();

            b2.OpenComponent<MudTd>(280);
            b2.AddAttribute(281, "DataLabel", "Süre");
            b2.AddAttribute(282, "ChildContent", (RenderFragment)(b3 =>
            {
                b3.OpenElement(283, "span");
                b3.AddAttribute(284, "style", "font-size: 0.80rem; color: #94a3b8;");
                // DurationText is evaluated during this render, so the duration of an open shift
                // reflects the moment the row was last rendered.
                b3.AddContent(285, context.DurationText);
                b3.CloseElement();
            }));
            b2.CloseComponent();

            b2.OpenComponent<MudTd>(286);
            b2.AddAttribute(287, "DataLabel", "Kasiyer");
            b2.AddAttribute(288, "ChildContent", (RenderFragment)(b3 =>
            {
                b3.OpenElement(289, "span");
                b3.AddAttribute(290, "class", "nx-prod-name");
                b3.AddAttribute(291, "style", "font-size: 0.82rem;");
                b3.AddContent(292, context.CashierName);
                b3.CloseElement();
            }));
            b2.CloseComponent();

            b2.OpenComponent<MudTd>(293);
            b2.AddAttribute(294, "DataLabel", "Nakit");
            b2.AddAttribute(295, "Style", "text-align: right;");
            b2.AddAttribute(296, "ChildContent", (RenderFragment)(b3 =>
            {
                b3.OpenElement(297, "span");
                b3.AddAttribute(298, "style", "font-size: 0.82rem; font-weight: 600; color: #94a3b8;");
                b3.AddContent(299, context.CashSales.ToString("C2"));
                b3.CloseElement();
            }));
            b2.CloseComponent();

            b2.OpenComponent<MudTd>(300);
            b2.AddAttribute(301, "DataLabel", "Kart");
            b2.AddAttribute(302, "Style", "text-align: right;");
            b2.AddAttribute(303, "ChildContent", (RenderFragment)(b3 =>
            {
                b3.OpenElement(304, "span");
                b3.AddAttribute(305, "style", "font-size: 0.82rem; font-weight: 600; color: #94a3b8;");
                b3.AddContent(306, context.CreditSales.ToString("C2"));
                b3.CloseElement();
            }));
            b2.CloseComponent();

            b2.OpenComponent<MudTd>(307);
            b2.AddAttribute(308, "DataLabel", "Toplam Satış");
            b2.AddAttribute(309, "Style", "text-align: right;");
            b2.AddAttribute(310, "ChildContent", (RenderFragment)(b3 =>
            {
                b3.OpenElement(311, "span");
                b3.AddAttribute(312, "class", "nx-prod-price");
                b3.AddAttribute(313, "style", "font-size: 0.88rem;");
                b3.AddContent(314, context.TotalSales.ToString("C2"));
                b3.CloseElement();
            }));
            b2.CloseComponent();

            b2.OpenComponent<MudTd>(315);
            b2.AddAttribute(316, "DataLabel", "Durum");
            b2.AddAttribute(317, "Style", "text-align: center;");
            b2.AddAttribute(318, "ChildContent", (RenderFragment)(b3 =>
            {
                b3.OpenElement(319, "span");
                // The chip class and text both follow Shift.IsActive, using the same active and
                // passive classes as the heading chip.
                b3.AddAttribute(320, "class", "nx-status-chip " + (context.Shift.IsActive ? "active" : "passive"));
                b3.AddContent(321, context.Shift.IsActive ? "Açık" : "Kapatıldı");
                b3.CloseElement();
            }));
            b2.CloseComponent();

            b2.OpenComponent<MudTd>(322);
            b2.AddAttribute(323, "Style", "width: 44px; text-align: center; padding: 4px;");
            b2.AddAttribute(324, "ChildContent", (RenderFragment)(b3 =>
            {
                // Decides the expand icon and its class for this row. Only the row whose Shift.Id
                // equals _expandedShiftId counts as expanded.
                bool expanded = _expandedShiftId == context.Shift.Id;
                b3.OpenComponent<MudIcon>(325);
                b3.AddAttribute(326, "Icon", expanded
                    ? "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7.41 15.41 12 10.83l4.59 4.58L18 14l-6-6-6 6z\"/>"
                    : "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M7.41 8.59 12 13.17l4.59-4.58L18 10l-6 6-6-6 1.41-1.41z\"/>");
                b3.AddAttribute(327, "Size", Size.Small);
                b3.AddAttribute(328, "Class", "nx-expand-icon " + (expanded ? "is-expanded" : ""));
                b3.CloseComponent();
            }));
            b2.CloseComponent();
        }));
        // Runs for every row but emits the detail row only for the expanded shift, so at most one
        // drawer is ever rendered.
        builder.AddAttribute(329, "ChildRowContent", (RenderFragment<ShiftItemDto>)(context => b2 =>
        {
            if (_expandedShiftId == context.Shift.Id)
            {
                b2.OpenComponent<MudTr>(330);
                b2.AddAttribute(331, "Class", "nx-accordion-tr");
                b2.AddAttribute(332, "ChildContent", (RenderFragment)(b3 =>
                {
                    b3.OpenElement(333, "td");
                    // A single cell spans all ten columns so the drawer takes the full table
                    // width.
                    b3.AddAttribute(334, "colspan", "10");
                    b3.AddAttribute(335, "class", "nx-accordion-td");
                    b3.OpenElement(336, "div");
                    b3.AddAttribute(337, "class", "nx-accordion-drawer");

                    b3.OpenElement(338, "div");
                    b3.AddAttribute(339, "class", "nx-accordion-btn-group");
                    b3.OpenElement(340, "button");
                    b3.AddAttribute(341, "type", "button");
                    b3.AddAttribute(342, "class", "nx-acc-btn nx-acc-btn-movements");
                    b3.AddAttribute(343, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowZReportAsync(context)));
                    // Stopping propagation keeps the click with the button, so it does not also
                    // reach click handlers on enclosing elements.
                    b3.AddEventStopPropagationAttribute(344, "onclick", true);
                    b3.AddAttribute(345, "title", "Vardiya Z Raporu / Fiş");
                    b3.OpenComponent<MudIcon>(346);
                    b3.AddAttribute(347, "Icon", "<path d=\"M0,0h24v24H0V0z\" fill=\"none\"/><g><path d=\"M19.5,3.5L18,2l-1.5,1.5L15,2l-1.5,1.5L12,2l-1.5,1.5L9,2L7.5,3.5L6,2v14H3v3c0,1.66,1.34,3,3,3h12c1.66,0,3-1.34,3-3V2 L19.5,3.5z M19,19c0,0.55-0.45,1-1,1s-1-0.45-1-1v-3H8V5h11V19z\"/><rect height=\"2\" width=\"6\" x=\"9\" y=\"7\"/><rect height=\"2\" width=\"2\" x=\"16\" y=\"7\"/><rect height=\"2\" width=\"6\" x=\"9\" y=\"10\"/><rect height=\"2\" width=\"2\" x=\"16\" y=\"10\"/></g>");
                    b3.AddAttribute(348, "Size", Size.Small);
                    b3.CloseComponent();
                    b3.AddMarkupContent(349, "<span>Z Raporu / Fiş</span>");
                    b3.CloseElement();
                    // The close action appears only in drawers of active shifts. It passes the
                    // row's own Shift, which need not be the same object as _activeShift.
                    if (context.Shift.IsActive)
                    {
                        b3.OpenElement(350, "button");
                        b3.AddAttribute(351, "type", "button");
                        b3.AddAttribute(352, "class", "nx-acc-btn nx-acc-btn-delete");
                        b3.AddAttribute(353, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseActiveShiftAsync(context.Shift)));
                        b3.AddEventStopPropagationAttribute(354, "onclick", true);
                        b3.AddAttribute(355, "title", "Bu Vardiyayı Kapat");
                        b3.OpenComponent<MudIcon>(356);
                        b3.AddAttribute(357, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 6h12v12H6z\"/>");
                        b3.AddAttribute(358, "Size", Size.Small);
                        b3.CloseComponent();
                        b3.AddMarkupContent(359, "<span>Vardiyayı Kapat</span>");
                        b3.CloseElement();
                    }
                    b3.CloseElement();

                    // Shift details
                    b3.OpenElement(360, "div");
                    b3.AddAttribute(361, "class", "nx-accordion-details");
                    b3.OpenElement(362, "div");
                    b3.AddAttribute(363, "class", "nx-detail-tag");
                    b3.AddMarkupContent(364, "<span class=\"nx-tag-label\">İşlem Sayısı:</span>");
                    b3.OpenElement(365, "span");
                    b3.AddAttribute(366, "class", "nx-tag-val");
                    // Counts the shift's non-cancelled, non-return sales loaded by LoadAsync,
                    // whatever their payment method.
                    b3.AddContent(367, context.SaleCount);
                    b3.CloseElement();
                    b3.CloseElement();
                    b3.OpenElement(368, "div");
                    b3.AddAttribute(369, "class", "nx-detail-tag");
                    b3.AddMarkupContent(370, "<span class=\"nx-tag-label\">Veresiye Satış:</span>");
                    b3.OpenElement(371, "span");
                    b3.AddAttribute(372, "class", "nx-tag-val");
                    // Credit-account sales appear only here. They are included in the row's total
                    // but not in the Nakit or Kart columns.
                    b3.AddContent(373, context.CreditAccountSales.ToString("C2"));
                    b3.CloseElement();
                    b3.CloseElement();
                    b3.OpenElement(374, "div");
                    b3.AddAttribute(375, "class", "nx-detail-tag");
                    b3.AddMarkupContent(376, "<span class=\"nx-tag-label\">Nakit:</span>");
                    b3.OpenElement(377, "span");
                    b3.AddAttribute(378, "class", "nx-tag-val");
                    b3.AddContent(379, context.CashSales.ToString("C2"));
                    b3.CloseElement();
                    b3.CloseElement();
                    b3.OpenElement(380, "div");
                    b3.AddAttribute(381, "class", "nx-detail-tag");
                    b3.AddMarkupContent(382, "<span class=\"nx-tag-label\">Kredi Kartı:</span>");
                    b3.OpenElement(383, "span");
                    b3.AddAttribute(384, "class", "nx-tag-val");
                    b3.AddContent(385, context.CreditSales.ToString("C2"));
                    b3.CloseElement();
                    b3.CloseElement();
                    b3.OpenElement(386, "div");
                    b3.AddAttribute(387, "class", "nx-detail-tag");
                    b3.AddMarkupContent(388, "<span class=\"nx-tag-label\">Açılış:</span>");
                    b3.OpenElement(389, "span");
                    b3.AddAttribute(390, "class", "nx-tag-val");
                    b3.AddContent(391, context.Shift.StartTime.ToString("dd.MM.yyyy HH:mm"));
                    b3.CloseElement();
                    b3.CloseElement();
                    b3.CloseElement();

                    b3.CloseElement();
                    b3.CloseElement();
                }));
                b2.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Blazor renders once while this await is pending, so the first frame shows an empty table and
    /// zero KPIs until LoadAsync finishes and the page renders again.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    /// <summary>
    /// Loads shifts and sales in two queries, groups the sales in memory and builds one DTO per
    /// shift, then reapplies the current filters. Any exception becomes an error snackbar; because
    /// _activeShift is assigned before the sales query, a failure there can leave it updated while
    /// the rows keep their previous values.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            // Newest shifts come first. Select and the Where filters keep this order, so the table
            // shows the most recent shift at the top.
            List<Shift> shifts = await DbContext.Shifts.OrderByDescending(s => s.StartTime).ToListAsync();
            // With the descending order, this picks the newest shift flagged active, or null if
            // there is none.
            _activeShift = shifts.FirstOrDefault(s => s.IsActive);

            // EF Core translates Contains on this local list into an IN test, so a single query
            // fetches the sales for every loaded shift.
            List<int> shiftIds = shifts.Select(s => s.Id).ToList();

            // Excludes sales without a ShiftId, cancelled sales and return sales.
            // CloseActiveShiftAsync and ShowZReportAsync apply the same exclusions, which keeps
            // the figures consistent.
            List<Sale> allSales = await DbContext.Sales
                .Where(s => s.ShiftId.HasValue && shiftIds.Contains(s.ShiftId.Value)
                    && !s.IsCancelled && !s.IsReturn)
                .ToListAsync();

            // The null-forgiving ShiftId! holds because the query only returned sales whose
            // ShiftId has a value.
            Dictionary<int, List<Sale>> salesByShift = allSales
                .GroupBy(s => s.ShiftId!.Value)
                .ToDictionary(g => g.Key, g => g.ToList());

            _allItems = shifts.Select(shift =>
            {
                // A shift without matching sales is absent from the dictionary, so TryGetValue
                // leaves null and the empty list stands in, giving zero totals.
                salesByShift.TryGetValue(shift.Id, out var shiftSalesRaw);
                List<Sale> shiftSales = shiftSalesRaw ?? [];

                // Adds the CashAmount of every sale to the TotalAmount of sales whose method is
                // Cash, and builds the card figure the same way from CreditCardAmount and
                // CreditCard. For example, a Cash sale of 100 with a null CashAmount adds 100 to
                // cash, while a sale of another method with CashAmount 40 and CreditCardAmount 60
                // adds 40 to cash and 60 to card. CloseActiveShiftAsync and BuildThermalReportHtml
                // repeat these formulas, so keep all three in step.
                decimal cashSales = shiftSales.Sum(s => s.CashAmount ?? 0m) + shiftSales.Where(s => s.PaymentMethod == PaymentMethod.Cash).Sum(s => s.TotalAmount);
                decimal creditSales = shiftSales.Sum(s => s.CreditCardAmount ?? 0m) + shiftSales.Where(s => s.PaymentMethod == PaymentMethod.CreditCard).Sum(s => s.TotalAmount);
                decimal creditAccountSales = shiftSales.Where(s => s.PaymentMethod == PaymentMethod.CreditAccount).Sum(s => s.TotalAmount);

                // The row total is the sum of the three computed figures. For example, cash 140,
                // card 60 and credit account 25 give 225.
                decimal total = cashSales + creditSales + creditAccountSales;
                // A closed shift whose stored TotalSales is positive but whose live total comes to
                // zero shows its stored figures instead. For example, stored totals of 500, 300
                // and 200 replace 0, 0 and 0. Credit-account sales keep the computed value, and
                // active shifts always show live figures.
                if (!shift.IsActive && shift.TotalSales > 0 && total == 0)
                {
                    total = shift.TotalSales;
                    cashSales = shift.CashSales;
                    creditSales = shift.CreditSales;
                }

                // Takes the first sale with a non-blank cashier name. The query has no ordering,
                // so when sales carry different names the code does not fix which one wins.
                string cashier = shiftSales.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.CashierName))?.CashierName ?? "Kasiyer 1";

                return new ShiftItemDto
                {
                    Shift = shift,
                    CashierName = cashier,
                    SaleCount = shiftSales.Count,
                    TotalSales = total,
                    CashSales = cashSales,
                    CreditSales = creditSales,
                    CreditAccountSales = creditAccountSales
                };
            }).ToList();

            // Reapplying the filters after every load keeps the user's current date, status and
            // search selections across refreshes, opens and closes.
            ApplyFilters();
        }
        catch (Exception ex)
        {
            // Only the exception message reaches the user, and the page keeps rendering whatever
            // state it had.
            Snackbar.Add("Vardiyalar yüklenirken hata: " + ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Composes deferred LINQ filters over _allItems, materializes them once and then recomputes
    /// the KPI fields from the result. The method does not re-render by itself; its callers are
    /// event callbacks or LoadAsync, whose completion triggers the render.
    /// </summary>
    private void ApplyFilters()
    {
        IEnumerable<ShiftItemDto> filtered = _allItems.AsEnumerable();

        // Date Filter
        DateTime today = DateTime.Today;
        // Uses local DateTime.Today. Arm 2 keeps dates on or after today minus seven days, so a
        // shift from exactly seven days ago is included. Arm 3 matches on calendar year and month,
        // and any value other than 0 to 3 keeps every row.
        filtered = _dateFilter switch
        {
            0 => filtered.Where(i => i.Shift.StartTime.Date == today), // Today
            1 => filtered.Where(i => i.Shift.StartTime.Date == today.AddDays(-1)), // Yesterday
            2 => filtered.Where(i => i.Shift.StartTime.Date >= today.AddDays(-7)), // Last 7 Days
            3 => filtered.Where(i => i.Shift.StartTime.Year == today.Year && i.Shift.StartTime.Month == today.Month), // This Month
            _ => filtered // All
        };

        // Status Filter
        if (_statusFilter == "Açık")
        {
            // An open shift is identified only by Shift.IsActive; EndTime is not consulted.
            filtered = filtered.Where(i => i.Shift.IsActive);
        }
        else if (_statusFilter == "Kapalı")
        {
            filtered = filtered.Where(i => !i.Shift.IsActive);
        }

        // Search query
        if (!string.IsNullOrWhiteSpace(_searchQuery))
        {
            // The query is trimmed and lowercased, and it is matched by substring against the
            // lowercased shift code and cashier name. For example, "0007" matches the code of
            // shift 7 and any other code or name containing those digits.
            var q = _searchQuery.Trim().ToLowerInvariant();
            filtered = filtered.Where(i => 
                i.ShiftCode.ToLowerInvariant().Contains(q) || 
                i.CashierName.ToLowerInvariant().Contains(q));
        }

        // Materializing here means the filter chain runs once instead of again for the table and
        // for each of the four sums below.
        _filteredItems = filtered.ToList();

        // Calculate KPIs on filtered set
        _totalSales = _filteredItems.Sum(i => i.TotalSales);
        _totalCash = _filteredItems.Sum(i => i.CashSales);
        _totalCredit = _filteredItems.Sum(i => i.CreditSales);
        // Every KPI field is recomputed from the same filtered list, so the cards always agree
        // with the visible table rows.
        _totalTransactions = _filteredItems.Sum(i => i.SaleCount);
    }

    private void OnDateFilterChanged(int val)
    {
        // Storing the value before calling ApplyFilters matters, because ApplyFilters reads the
        // field rather than taking the value as an argument.
        _dateFilter = val;
        ApplyFilters();
    }

    private void OnStatusFilterChanged(string val)
    {
        _statusFilter = val;
        ApplyFilters();
    }

    private void OnSearchChanged(string val)
    {
        // A cleared text field can deliver null. Mapping it to empty keeps _searchQuery non-null
        // for the trim and lowercase in ApplyFilters.
        _searchQuery = val ?? string.Empty;
        ApplyFilters();
    }

    /// <summary>
    /// Clicking the expanded row again collapses it, and clicking another row moves the expansion
    /// there, so only one drawer is open at a time.
    /// </summary>
    private void ToggleAccordion(int shiftId)
    {
        if (_expandedShiftId == shiftId)
        {
            _expandedShiftId = null;
        }
        else
        {
            _expandedShiftId = shiftId;
        }
    }

    private void OnRowClick(TableRowClickEventArgs<ShiftItemDto> args)
    {
        // Guards against a click event with no row item. Without an item, the expansion state
        // stays as it was.
        if (args?.Item != null)
        {
            ToggleAccordion(args.Item.Shift.Id);
        }
    }

    private string GetRowClass(ShiftItemDto item, int rowNumber)
    {
        var classes = "nx-prod-row";
        if (_expandedShiftId == item.Shift.Id)
        {
            classes += " nx-prod-row-expanded";
        }
        return classes;
    }

    /// <summary>
    /// Refuses to open a second shift if any shift in the database is already active, then inserts
    /// a new active shift, shows its code in a message box and reloads.
    /// </summary>
    private async Task OpenNewShiftAsync()
    {
        // Queries the database rather than relying on _activeShift, so a shift opened since the
        // last load is also detected.
        var existing = await DbContext.Shifts.FirstOrDefaultAsync(s => s.IsActive);
        if (existing != null)
        {
            Snackbar.Add("Zaten açık bir vardiya var!", Severity.Warning);
            return;
        }
        // EndTime stays unset, which marks the shift as running in the table until it is closed.
        var newShift = new Shift { StartTime = DateTime.Now, IsActive = true };
        DbContext.Shifts.Add(newShift);
        // newShift.Id is read only after this save, which is when EF Core sets database-generated
        // keys on the entity.
        await DbContext.SaveChangesAsync();

        var code = $"VRD-{DateTime.Now:yyyyMMdd}-{newShift.Id:D4}";
        // Awaiting the message box delays the reload until the user dismisses it, so the table
        // refreshes only after that.
        await DialogService.ShowMessageBoxAsync("Vardiya Aç", $"Yeni vardiya açıldı.\n{code}\n{DateTime.Now:dd.MM.yyyy HH:mm}", "Tamam");
        await LoadAsync();
    }

    /// <summary>
    /// Closes a shift in this order: confirm, recompute totals from its sales, store EndTime,
    /// IsActive and the totals, build and show the Z report, then reload. Cancelling the
    /// confirmation returns before anything is written, and any exception ends in an error
    /// snackbar.
    /// </summary>
    private async Task CloseActiveShiftAsync(Shift shift)
    {
        try
        {
            // This repeats the VRD-yyyyMMdd-#### format of ShiftItemDto.ShiftCode for the
            // confirmation dialog.
            string shiftCode = $"VRD-{shift.StartTime:yyyyMMdd}-{shift.Id:D4}";

            // Clicking the backdrop cannot dismiss the dialog, but Escape can, and closing it that
            // way yields a canceled result.
            DialogOptions dlgOpts = new() { CloseOnEscapeKey = true, MaxWidth = MaxWidth.Medium, BackdropClick = false };
            // MudBlazor assigns dialog parameters by name, so "ShiftCode" must match a parameter
            // on the confirmation dialog component.
            DialogParameters dlgParams = new() { { "ShiftCode", shiftCode } };

            var dialog = await DialogService.ShowAsync<Components.Pages.SalesComponents.ShiftCloseConfirmDialog>("", dlgParams, dlgOpts);
            // A null or canceled result exits before any query or write, so the shift stays open.
            DialogResult? result = await dialog.Result;
            if (result == null || result.Canceled)
            {
                return;
            }

            // Reloads the sales fresh instead of reusing the row's totals, so sales recorded since
            // the last load are included in the stored figures and the report.
            List<Sale> shiftSales = await DbContext.Sales
                .Where(s => s.ShiftId == shift.Id && !s.IsCancelled && !s.IsReturn)
                .ToListAsync();

            decimal cashSales = shiftSales.Sum(s => s.CashAmount ?? 0m) + shiftSales.Where(s => s.PaymentMethod == PaymentMethod.Cash).Sum(s => s.TotalAmount);
            decimal creditSales = shiftSales.Sum(s => s.CreditCardAmount ?? 0m) + shiftSales.Where(s => s.PaymentMethod == PaymentMethod.CreditCard).Sum(s => s.TotalAmount);
            decimal creditAccountSales = shiftSales.Where(s => s.PaymentMethod == PaymentMethod.CreditAccount).Sum(s => s.TotalAmount);
            decimal totalSales = cashSales + creditSales + creditAccountSales;

            // Looks the shift up by Id before updating it. If no row has that Id, nothing is
            // saved, and the report and messages below run either way.
            var sh = await DbContext.Shifts.FindAsync(shift.Id);
            if (sh != null)
            {
                sh.EndTime = DateTime.Now;
                sh.IsActive = false;
                // These stored totals are what LoadAsync falls back to when a closed shift's live
                // figures come to zero. Credit-account sales are not stored on the shift.
                sh.TotalSales = totalSales;
                sh.CashSales = cashSales;
                sh.CreditSales = creditSales;
                await DbContext.SaveChangesAsync();
            }

            // The report end time comes from a separate DateTime.Now call, so it can differ
            // slightly from the EndTime saved above. The same sales list feeds the report.
            string receiptHtml = await BuildThermalReportHtml($"Z Raporu (Vardiya)", shift.StartTime, DateTime.Now, shiftSales);
            DialogParameters reportParams = new() { { "ReportTitle", "Z Raporu" }, { "ReportContent", receiptHtml } };
            // ShowAsync returns once the dialog is shown and its result is not awaited, so the
            // success snackbar and the reload run while the report stays open.
            await DialogService.ShowAsync<Components.Pages.SalesComponents.ReportResultDialog>("", reportParams, Components.Pages.SalesComponents.ReportResultDialog.PreviewOptions);

            Snackbar.Add("Vardiya başarıyla kapatıldı.", Severity.Success);
            // Reloading clears _activeShift if no other shift is active, which switches the
            // heading back to the open button.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add("Vardiya kapatılırken hata: " + ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Builds a Z report for any shift, open or closed, without writing to the database. An open
    /// shift's report ends at the current time.
    /// </summary>
    private async Task ShowZReportAsync(ShiftItemDto item)
    {
        try
        {
            Shift shift = item.Shift;
            // Uses the same exclusions as LoadAsync and CloseActiveShiftAsync, so the report
            // matches the table and the stored totals.
            var shiftSales = await DbContext.Sales
                .Where(s => s.ShiftId == shift.Id && !s.IsCancelled && !s.IsReturn)
                .ToListAsync();

            // A closed shift reports up to its stored EndTime, while a running one uses now.
            DateTime endDt = shift.EndTime ?? DateTime.Now;
            string reportHtml = await BuildThermalReportHtml($"Z Raporu - {item.ShiftCode}", shift.StartTime, endDt, shiftSales);
            DialogParameters reportParams = new() { { "ReportTitle", $"Z Raporu ({item.ShiftCode})" }, { "ReportContent", reportHtml } };
            await DialogService.ShowAsync<Components.Pages.SalesComponents.ReportResultDialog>("", reportParams, Components.Pages.SalesComponents.ReportResultDialog.PreviewOptions);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Rapor hazırlanırken hata: " + ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Queries all banks and the sales' line items, then builds a fixed-layout HTML receipt with
    /// cash, card by bank, credit account, product group, tax and summary sections. The caller
    /// passes the string to ReportResultDialog as its ReportContent.
    /// </summary>
    private async Task<string> BuildThermalReportHtml(string title, DateTime start, DateTime end, List<Sale> sales)
    {
        // Loads every bank so the per-bank card lines can show bank names.
        var banks = await DbContext.Banks.ToListAsync();

        // These are the same cash, card and credit-account formulas as in LoadAsync, applied to
        // the sales passed in.
        decimal cashSales = sales.Sum(s => s.CashAmount ?? 0m) + sales.Where(s => s.PaymentMethod == PaymentMethod.Cash).Sum(s => s.TotalAmount);
        decimal creditSales = sales.Sum(s => s.CreditCardAmount ?? 0m) + sales.Where(s => s.PaymentMethod == PaymentMethod.CreditCard).Sum(s => s.TotalAmount);
        decimal creditAccountSales = sales.Where(s => s.PaymentMethod == PaymentMethod.CreditAccount).Sum(s => s.TotalAmount);

        // A sale is attributed to its bank when it is a CreditCard sale or has a positive
        // CreditCardAmount, and it has a BankId. Its amount is CreditCardAmount when positive,
        // otherwise TotalAmount. For example, a split sale with card amount 60 and a plain card
        // sale of 80, both at the same bank, give that bank 140.
        var creditSalesByBank = sales
            .Where(s => (s.PaymentMethod == PaymentMethod.CreditCard || (s.CreditCardAmount ?? 0) > 0) && s.BankId != null)
            .GroupBy(s => s.BankId!.Value)
            .Select(g => new { BankId = g.Key, Amount = g.Sum(s => (s.CreditCardAmount.HasValue && s.CreditCardAmount.Value > 0) ? s.CreditCardAmount.Value : s.TotalAmount) })
            .ToList();
        decimal assigned = creditSalesByBank.Sum(b => b.Amount);
        // Card revenue not attributed to a bank shows as a separate line. For example, card sales
        // of 200 with 140 assigned leave 60, and that line prints only when the difference is
        // positive.
        decimal unassignedCredit = creditSales - assigned;

        var saleIds = sales.Select(s => s.Id).ToList();
        // Eager-loads each line item's Product and its Group so group names are available in
        // memory. The null-forgiving operator in ThenInclude only affects compile-time
        // nullability.
        var saleItems = await DbContext.SaleItems
            .Include(si => si.Product).ThenInclude(p => p!.Group)
            .Where(si => saleIds.Contains(si.SaleId))
            .ToListAsync();

        // Line items whose product or group is missing, or whose group has no name, are collected
        // under the "Diğer" bucket.
        var salesByGroup = saleItems
            .GroupBy(si => si.Product?.Group?.Name ?? "Diğer")
            .Select(g => new { GroupName = g.Key, TotalAmount = g.Sum(si => si.TotalPrice) })
            .ToList();

        // This sums line-item TotalPrice values, which is a separate figure from the sale
        // TotalAmount totals used elsewhere in the report.
        decimal productsTotal = salesByGroup.Sum(d => d.TotalAmount);
        decimal taxAmount = sales.Sum(s => s.TaxAmount);
        decimal salesWithoutTax = sales.Sum(s => s.TotalAmount);
        // Subtracts tax from the summed totals. For example, TotalAmount 120 with TaxAmount 20
        // prints 100 in the MATRAH column and 20 in the KDV column.
        decimal salesWithTax = salesWithoutTax - taxAmount;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("<div style=\"font-family: 'Courier New', Courier, monospace; font-size: 0.85rem; color: #000; line-height: 1.2;\">");
        sb.AppendLine("<div class=\"text-center mb-4\">");
        sb.AppendLine("<div style=\"font-size: 1.2rem; font-weight: bold; margin-bottom: 4px;\">PELVAZA</div>");
        // ToUpper uses the current culture, so under a Turkish culture a lowercase "i" in the
        // title becomes a dotted capital "İ".
        sb.AppendLine($"<div style=\"font-weight: bold; border-bottom: 1px dashed #000; padding-bottom: 4px; margin-bottom: 4px;\">{title.ToUpper()}</div>");
        sb.AppendLine("<div style=\"font-size: 0.75rem; text-align: left;\">Kasiyer: Admin</div>");
        // The print time is taken now, independently of the start and end arguments that follow.
        sb.AppendLine($"<div style=\"font-size: 0.75rem; text-align: left;\">Rapor T.: {DateTime.Now:dd.MM.yy HH:mm}</div>");
        sb.AppendLine($"<div style=\"font-size: 0.75rem; text-align: left;\">Başlangıç: {start:dd.MM.yy HH:mm}</div>");
        sb.AppendLine($"<div style=\"font-size: 0.75rem; text-align: left;\">Bitiş: {end:dd.MM.yy HH:mm}</div>");
        sb.AppendLine("</div>");

        sb.AppendLine("<div style=\"border-bottom: 1px dashed #000; margin-bottom: 4px; font-weight: bold;\">NAKİT KASA HAREKETLERİ</div>");
        sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\"><span>Nakit Satış:</span><span>{cashSales:N2}</span></div>");
        // The cash section prints the same cashSales value twice, once as the sale line and once
        // as the section total.
        sb.AppendLine($"<div class=\"d-flex justify-space-between mb-2\" style=\"font-weight: bold;\"><span>TOPLAM NAKİT:</span><span>{cashSales:N2}</span></div>");

        sb.AppendLine("<div style=\"border-bottom: 1px dashed #000; margin-bottom: 4px; margin-top: 8px; font-weight: bold;\">KREDİ KARTI VE AÇIK HESAP</div>");
        // Bank Ids without a matching bank row fall back to a placeholder name, and groups whose
        // amount is not positive are skipped.
        foreach (var cb in creditSalesByBank)
        {
            var bankName = banks.FirstOrDefault(x => x.Id == cb.BankId)?.Name ?? "Belirtilmeyen POS";
            if (cb.Amount > 0)
                sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\"><span>- {bankName}:</span><span>{cb.Amount:N2}</span></div>");
        }
        if (unassignedCredit > 0)
            sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\"><span>- Diğer POS:</span><span>{unassignedCredit:N2}</span></div>");

        // This prints the full creditSales figure, which equals the bank lines plus the unassigned
        // line whenever that difference is positive.
        sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\"><span>Toplam Kredi Kartı:</span><span>{creditSales:N2}</span></div>");
        sb.AppendLine($"<div class=\"d-flex justify-space-between mb-2\"><span>Veresiye Satış:</span><span>{creditAccountSales:N2}</span></div>");

        sb.AppendLine("<div style=\"border-bottom: 1px dashed #000; margin-bottom: 4px; margin-top: 8px; font-weight: bold;\">ÜRÜN GRUBU SATIŞLARI</div>");
        // Groups print in the order GroupBy first meets them in the loaded line items, with no
        // sorting.
        foreach (var gd in salesByGroup)
            sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\"><span>{gd.GroupName}:</span><span>{gd.TotalAmount:N2}</span></div>");
        sb.AppendLine($"<div class=\"d-flex justify-space-between mb-2\" style=\"font-weight: bold;\"><span>GRUP TOPLAMI:</span><span>{productsTotal:N2}</span></div>");

        sb.AppendLine("<div style=\"border-bottom: 1px dashed #000; margin-bottom: 4px; margin-top: 8px; font-weight: bold;\">KDV TOPLAMLARI</div>");
        sb.AppendLine("<div class=\"d-flex justify-space-between mb-1\" style=\"font-weight: bold; border-bottom: 1px dotted #000;\"><span>ORAN</span><span>MATRAH</span><span>KDV</span></div>");
        // The rate row appears only when the computed base is positive, while the overall tax line
        // below always prints.
        if (salesWithTax > 0)
            sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\"><span>%20</span><span>{salesWithTax:N2}</span><span>{taxAmount:N2}</span></div>");
        sb.AppendLine($"<div class=\"d-flex justify-space-between mb-2\" style=\"font-weight: bold;\"><span>GENEL KDV:</span><span>{taxAmount:N2}</span></div>");

        sb.AppendLine("<div style=\"border-bottom: 1px dashed #000; margin-bottom: 4px; margin-top: 8px; font-weight: bold;\">SATIŞ ÖZETİ</div>");
        sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\"><span>Toplam Satış Tutarı:</span><span>{salesWithoutTax:N2}</span></div>");
        // The transaction count is the number of sales passed in, which already excludes cancelled
        // and return sales.
        sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\"><span>Toplam İşlem Sayısı:</span><span>{sales.Count}</span></div>");
        sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\"><span>Net Satış Tutarı:</span><span>{salesWithoutTax:N2}</span></div>");

        sb.AppendLine("<div class=\"text-center mt-6\" style=\"font-size: 0.75rem; font-weight: bold;\">*** MALİ DEĞERİ YOKTUR ***</div>");
        sb.AppendLine("</div>");

        // The caller puts this string into the dialog's ReportContent parameter without further
        // processing.
        return sb.ToString();
    }
}

/*
 * Renders a routed Blazor page that lists one customer's account movements, with summary totals,
 * filters, paging, statement output and per-row slip printing. LoadAsync fills a
 * CustomerLedger.Snapshot through a fresh DI scope and PelvaZaDbContext. It runs when the
 * CustomerId parameter changes, whenever CloudSyncState raises Changed, and after a completed
 * collection. The Filtered property derives the visible rows from that snapshot on each access,
 * and PageCount, PageRows and PageNumbers slice them for the table. Filter inputs write private
 * fields directly and reset paging, so the next render recomputes everything. Print, preview and
 * PDF rebuild the filtered rows in chronological order as HTML through CustomerLedgerDocuments,
 * and printing and PDF go through RunOutputAsync, which allows one output job at a time.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using IxveRo.Components.Pages.SalesComponents;
using IxveRo.Data;
using IxveRo.Models;
using IxveRo.Services;
using IxveRo.Services.Cloud;
using IxveRo.Services.Customers;
using IxveRo.Services.Reports;
using System.Globalization;

namespace IxveRo.Components.Pages;

/// <summary>
/// The :int constraint means only integer ids match this route; IDisposable lets Dispose detach the
/// cloud event handler and release the gate.
/// </summary>
[Route("/customers/{CustomerId:int}/movements")]
public class CustomerMovements : ComponentBase, IDisposable
{
    /// <summary>
    /// Inline SVG path markup passed as the Icon parameter of MudIcon; the next two constants feed
    /// the collection button and both print buttons the same way.
    /// </summary>
    private const string BackIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>";
    private const string CollectIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 14V6c0-1.1-.9-2-2-2H3c-1.1 0-2 .9-2 2v8c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2zm-9-1c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm13-6v11c0 1.1-.9 2-2 2H4v-2h17V7h2z\"/>";
    private const string PrintIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 8H5c-1.66 0-3 1.34-3 3v6h4v4h12v-4h4v-6c0-1.66-1.34-3-3-3zm-3 11H8v-5h8v5zm3-7c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm-1-9H6v4h12V3z\"/>";

    /// <summary>
    /// Starts as Snapshot.Empty so totals and filter options can render before the first load
    /// finishes or when the customer is missing.
    /// </summary>
    private CustomerLedger.Snapshot _snapshot = CustomerLedger.Snapshot.Empty;
    /// <summary>
    /// One-slot gate that LoadAsync takes without waiting, so at most one LoadCoreAsync runs at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);
    /// <summary>
    /// Set to 1 by a LoadAsync call that found the gate taken; it is an int so Interlocked can swap
    /// it.
    /// </summary>
    private int _pendingReload;
    /// <summary>
    /// Together with _loaded, lets OnParametersSetAsync skip a reload when the same CustomerId is
    /// set again after a completed load.
    /// </summary>
    private int _loadedId;
    /// <summary>
    /// Also separates "still loading" from "not found" in the render, since both have a null
    /// _customer.
    /// </summary>
    private bool _loaded;
    private bool _printOpen;
    /// <summary>
    /// Blocks a second print, PDF or slip job while one is in flight; only RunOutputAsync sets and
    /// clears it, and PrintSlipAsync also reads it.
    /// </summary>
    private bool _outputBusy;
    /// <summary>
    /// One-based current page, kept within 1..PageCount by the navigation methods and clamped again
    /// in PageRows.
    /// </summary>
    private int _page = 1;
    private int _pageSize = 10;
    private string _query = "";
    private string _type = "";
    private DateTime? _fromDate;
    private DateTime? _toDate;

    [Parameter] public int CustomerId { get; set; }
    [Inject] private IDatabaseInitializationService DbInitService { get; set; } = null!;
    [Inject] private CloudSyncState CloudState { get; set; } = null!;
    [Inject] private IReportOutputService ReportOutput { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private IServiceScopeFactory ScopeFactory { get; set; } = null!;

    /// <summary>
    /// Hand-written render tree: each sequence number is fixed per code location so Blazor's diff
    /// can match frames between renders. A new element needs its own unused number, and reuse
    /// inside loops is expected because each iteration is the same code location.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Müşteri Hareketleri")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-shell nx-cust nx-move");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "nx-move-top");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "nx-move-id");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "type", "button");
        builder.AddAttribute(12, "class", "nx-btn nx-btn-ghost");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.OpenComponent<MudIcon>(14);
        builder.AddComponentParameter(15, "Icon", BackIcon);
        builder.AddComponentParameter(16, "Size", Size.Small);
        builder.CloseComponent();
        builder.AddMarkupContent(17, "\n");
        builder.AddMarkupContent(18, "<span>Geri</span>");
        builder.CloseElement();
        // Shows a generic title until a customer is loaded, then the name with code and phone,
        // using fallback text for blank values.
        if (_customer == null)
        {
            builder.AddMarkupContent(19, "<h1>Müşteri Hareketleri</h1>");
        }
        else
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "nx-move-who");
            builder.OpenElement(22, "h1");
            builder.AddContent(23, _customer.Name);
            builder.CloseElement();
            builder.AddMarkupContent(24, "\n");
            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "nx-muted");
            builder.AddContent(27, string.IsNullOrWhiteSpace(_customer.CariKodu) ? "Cari kodu yok" : _customer.CariKodu);
            builder.AddMarkupContent(28, "\n · ");
            builder.AddContent(29, string.IsNullOrWhiteSpace(_customer.Phone) ? "Telefon yok" : _customer.Phone);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Action buttons render only when a customer was found; their handlers still check
        // _customer themselves.
        if (_customer != null)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "nx-move-actions");
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "type", "button");
            builder.AddAttribute(34, "class", "nx-btn nx-btn-green");
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCollectionAsync));
            builder.OpenComponent<MudIcon>(36);
            builder.AddComponentParameter(37, "Icon", CollectIcon);
            builder.AddComponentParameter(38, "Size", Size.Small);
            builder.CloseComponent();
            builder.AddMarkupContent(39, "\n");
            builder.AddMarkupContent(40, "<span>Tahsilat Al</span>");
            builder.CloseElement();
            builder.AddMarkupContent(41, "\n");
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "nx-print-wrap");
            builder.OpenElement(44, "button");
            builder.AddAttribute(45, "type", "button");
            builder.AddAttribute(46, "class", "nx-btn nx-btn-blue");
            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePrintMenu));
            builder.OpenComponent<MudIcon>(48);
            builder.AddComponentParameter(49, "Icon", PrintIcon);
            builder.AddComponentParameter(50, "Size", Size.Small);
            builder.CloseComponent();
            builder.AddMarkupContent(51, "\n");
            builder.AddMarkupContent(52, "<span>Hareketleri Yazdır</span>");
            builder.CloseElement();
            // While the menu is open, a separate button that calls ClosePrintMenu is rendered
            // beside it, so clicking it dismisses the menu without choosing an action.
            if (_printOpen)
            {
                builder.OpenElement(53, "button");
                builder.AddAttribute(54, "type", "button");
                builder.AddAttribute(55, "class", "nx-print-catch");
                builder.AddAttribute(56, "aria-label", "Menüyü kapat");
                builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePrintMenu));
                builder.CloseElement();
                builder.AddMarkupContent(58, "\n");
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "nx-print-menu");
                builder.OpenElement(61, "button");
                builder.AddAttribute(62, "type", "button");
                builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintNowAsync));
                builder.AddMarkupContent(64, "Hemen Yazdır");
                builder.CloseElement();
                builder.AddMarkupContent(65, "\n");
                builder.OpenElement(66, "button");
                builder.AddAttribute(67, "type", "button");
                builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviewAsync));
                builder.AddMarkupContent(69, "Ön İzleme");
                builder.CloseElement();
                builder.AddMarkupContent(70, "\n");
                builder.OpenElement(71, "button");
                builder.AddAttribute(72, "type", "button");
                builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SavePdfAsync));
                builder.AddContent(74, "PDF");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The not-found message needs _loaded, so nothing below the header shows while the first
        // load runs; a first load that throws before reading the customer also ends here.
        if (_customer == null && _loaded)
        {
            builder.AddMarkupContent(75, "<div class=\"nx-empty\">Müşteri bulunamadı.</div>");
        }
        else if (_customer != null)
        {
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "nx-sums");
            builder.OpenElement(78, "article");
            builder.AddAttribute(79, "class", "nx-sum");
            builder.AddMarkupContent(80, "<span>Toplam Borç</span>\n");
            builder.OpenElement(81, "strong");
            builder.AddAttribute(82, "class", "is-debit");
            // Totals come from the whole snapshot, not from Filtered, so they stay the same when
            // filters are applied.
            builder.AddContent(83, CustomerLedger.Money(_snapshot.TotalDebit));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(84, "\n");
            builder.OpenElement(85, "article");
            builder.AddAttribute(86, "class", "nx-sum");
            builder.AddMarkupContent(87, "<span>Toplam Alacak</span>\n");
            builder.OpenElement(88, "strong");
            builder.AddAttribute(89, "class", "is-credit");
            builder.AddContent(90, CustomerLedger.Money(_snapshot.TotalCredit));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(91, "\n");
            builder.OpenElement(92, "article");
            builder.AddAttribute(93, "class", "nx-sum");
            builder.AddMarkupContent(94, "<span>Güncel Bakiye</span>\n");
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "nx-sum-line");
            builder.OpenElement(97, "strong");
            // The same BalanceClass value colors both the amount and the side label next to it.
            builder.AddAttribute(98, "class", BalanceClass(_snapshot.Balance));
            builder.AddContent(99, CustomerLedger.FormatBalance(_snapshot.Balance));
            builder.CloseElement();
            builder.AddMarkupContent(100, "\n");
            builder.OpenElement(101, "em");
            builder.AddAttribute(102, "class", BalanceClass(_snapshot.Balance));
            builder.AddContent(103, CustomerLedger.BalanceSide(_snapshot.Balance));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "nx-cust-filters");
            builder.OpenElement(106, "label");
            builder.AddAttribute(107, "class", "nx-field");
            builder.AddMarkupContent(108, "<span>Başlangıç</span>\n");
            builder.OpenElement(109, "input");
            builder.AddAttribute(110, "type", "date");
            // HTML date inputs exchange values as yyyy-MM-dd, so this format and the invariant
            // culture are used both to write the value and, in the binder, to parse it back; an
            // emptied input binds to null and clears that filter.
            builder.AddAttribute(111, "value", BindConverter.FormatValue(_fromDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(112, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) =>
            {
                _fromDate = value;
                ResetPage();
            }, _fromDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            // Tells the renderer that this event updates the value attribute, so diffing keeps the
            // browser's input and the field in step.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(113, "\n");
            builder.OpenElement(114, "label");
            builder.AddAttribute(115, "class", "nx-field");
            builder.AddMarkupContent(116, "<span>Bitiş</span>\n");
            builder.OpenElement(117, "input");
            builder.AddAttribute(118, "type", "date");
            builder.AddAttribute(119, "value", BindConverter.FormatValue(_toDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(120, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) =>
            {
                _toDate = value;
                ResetPage();
            }, _toDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(121, "\n");
            builder.OpenElement(122, "label");
            builder.AddAttribute(123, "class", "nx-field");
            builder.AddMarkupContent(124, "<span>İşlem türü</span>\n");
            builder.OpenElement(125, "select");
            // The "Tümü" option has an empty value, which sets _type to an empty string and turns
            // the type filter off in Filtered.
            builder.AddAttribute(126, "value", BindConverter.FormatValue(_type));
            builder.AddAttribute(127, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) =>
            {
                _type = value ?? "";
                ResetPage();
            }, _type));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(128, "option");
            builder.AddAttribute(129, "value");
            builder.AddMarkupContent(130, "Tümü");
            builder.CloseElement();
            // Options come from MovementTypes, built from every movement in the snapshot, so the
            // choices don't shrink as other filters narrow the table.
            foreach (var type in MovementTypes)
            {
                builder.OpenElement(131, "option");
                builder.AddAttribute(132, "value", type);
                builder.AddContent(133, type);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(134, "\n");
            builder.OpenElement(135, "label");
            builder.AddAttribute(136, "class", "nx-field");
            builder.AddMarkupContent(137, "<span>Belge no veya açıklama</span>\n");
            builder.OpenElement(138, "input");
            builder.AddAttribute(139, "type", "search");
            builder.AddAttribute(140, "placeholder", "Ara");
            builder.AddAttribute(141, "value", BindConverter.FormatValue(_query));
            // Bound to oninput rather than onchange, so the search is reapplied on each keystroke.
            builder.AddAttribute(142, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) =>
            {
                _query = value ?? "";
                ResetPage();
            }, _query));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(143, "div");
            builder.AddAttribute(144, "class", "nx-table-wrap");
            builder.OpenElement(145, "table");
            builder.AddAttribute(146, "class", "nx-ledger");
            builder.AddMarkupContent(147, "<thead><tr><th>Tarih ve Saat</th>\n<th>İşlem Türü</th>\n<th>Belge No</th>\n<th>Açıklama</th>\n<th class=\"num\">Borç</th>\n<th class=\"num\">Alacak</th>\n<th class=\"num\">Bakiye</th>\n<th class=\"act\">İşlemler</th></tr></thead>\n");
            builder.OpenElement(148, "tbody");
            // The colspan of 8 matches the eight header columns.
            if (Filtered.Count == 0)
            {
                builder.AddMarkupContent(149, "<tr><td colspan=\"8\" class=\"nx-empty\">Bu filtreye uygun hareket yok.</td></tr>");
            }
            else
            {
                // Only the current page of Filtered is rendered, in the snapshot's newest-first
                // order.
                foreach (var line in PageRows)
                {
                    builder.OpenElement(150, "tr");
                    builder.OpenElement(151, "td");
                    builder.AddContent(152, line.Movement.Date.ToString("dd.MM.yyyy HH:mm"));
                    builder.CloseElement();
                    builder.AddMarkupContent(153, "\n");
                    builder.OpenElement(154, "td");
                    builder.OpenElement(155, "span");
                    // TagClass maps the movement type to a CSS class; unlisted types get
                    // nx-tag-other.
                    builder.AddAttribute(156, "class", "nx-tag " + TagClass(line.Movement.MovementType));
                    builder.AddContent(157, line.Movement.MovementType);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(158, "\n");
                    builder.OpenElement(159, "td");
                    builder.AddAttribute(160, "class", "nx-doc");
                    builder.AddAttribute(161, "title", line.DisplayDocumentNo);
                    builder.AddContent(162, line.DisplayDocumentNo);
                    builder.CloseElement();
                    builder.AddMarkupContent(163, "\n");
                    builder.OpenElement(164, "td");
                    builder.AddAttribute(165, "class", "nx-desc");
                    // A null title makes Blazor omit the attribute, so a blank description gets no
                    // tooltip and shows "-".
                    builder.AddAttribute(166, "title", string.IsNullOrWhiteSpace(line.Movement.Description) ? null : line.Movement.Description);
                    builder.AddContent(167, string.IsNullOrWhiteSpace(line.Movement.Description) ? "-" : line.Movement.Description);
                    builder.CloseElement();
                    builder.AddMarkupContent(168, "\n");
                    builder.OpenElement(169, "td");
                    builder.AddAttribute(170, "class", "num is-debit");
                    // Zero or negative amounts show as "-" in the debit and credit columns.
                    builder.AddContent(171, line.Movement.Debit > 0m ? CustomerLedger.Money(line.Movement.Debit) : "-");
                    builder.CloseElement();
                    builder.AddMarkupContent(172, "\n");
                    builder.OpenElement(173, "td");
                    builder.AddAttribute(174, "class", "num is-credit");
                    builder.AddContent(175, line.Movement.Credit > 0m ? CustomerLedger.Money(line.Movement.Credit) : "-");
                    builder.CloseElement();
                    builder.AddMarkupContent(176, "\n");
                    builder.OpenElement(177, "td");
                    // The running balance is taken from the ledger line as the snapshot computed
                    // it; filtering does not recompute it.
                    builder.AddAttribute(178, "class", "num " + BalanceClass(line.RunningBalance));
                    builder.AddContent(179, line.FormattedBalance);
                    builder.CloseElement();
                    builder.AddMarkupContent(180, "\n");
                    builder.OpenElement(181, "td");
                    builder.AddAttribute(182, "class", "act");
                    builder.OpenElement(183, "button");
                    builder.AddAttribute(184, "type", "button");
                    builder.AddAttribute(185, "class", "nx-icon-btn");
                    builder.AddAttribute(186, "title", "Fiş Kopyası");
                    builder.AddAttribute(187, "aria-label", "Fiş Kopyası");
                    // The lambda captures this row's line, so each button prints the slip for its
                    // own movement.
                    builder.AddAttribute(188, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PrintSlipAsync(line)));
                    builder.OpenComponent<MudIcon>(189);
                    builder.AddComponentParameter(190, "Icon", PrintIcon);
                    builder.AddComponentParameter(191, "Size", Size.Small);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(192, "div");
            builder.AddAttribute(193, "class", "nx-pagebar");
            builder.OpenElement(194, "div");
            builder.AddAttribute(195, "class", "nx-page-size");
            builder.AddMarkupContent(196, "<span>Sayfa başına</span>\n");
            builder.OpenElement(197, "select");
            // Binds as int; the only choices are the three fixed options 10, 20 and 50.
            builder.AddAttribute(198, "value", BindConverter.FormatValue(_pageSize));
            builder.AddAttribute(199, "onchange", EventCallback.Factory.CreateBinder(this, (int value) =>
            {
                _pageSize = value;
                ResetPage();
            }, _pageSize));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(200, "option");
            builder.AddAttribute(201, "value", "10");
            builder.AddContent(202, "10");
            builder.CloseElement();
            builder.AddMarkupContent(203, "\n");
            builder.OpenElement(204, "option");
            builder.AddAttribute(205, "value", "20");
            builder.AddContent(206, "20");
            builder.CloseElement();
            builder.AddMarkupContent(207, "\n");
            builder.OpenElement(208, "option");
            builder.AddAttribute(209, "value", "50");
            builder.AddContent(210, "50");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(211, "\n");
            builder.OpenElement(212, "span");
            builder.AddAttribute(213, "class", "nx-page-total");
            builder.AddContent(214, "Toplam ");
            // Counts the filtered rows, not all movements of the customer.
            builder.AddContent(215, Filtered.Count);
            builder.AddMarkupContent(216, " kayıt");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(217, "\n");
            builder.OpenElement(218, "div");
            builder.AddAttribute(219, "class", "nx-pages");
            builder.OpenElement(220, "button");
            builder.AddAttribute(221, "type", "button");
            builder.AddAttribute(222, "class", "nx-page-btn");
            // A false bool makes Blazor omit the disabled attribute, so this button is disabled
            // only on page 1; Next below is disabled on the last page the same way.
            builder.AddAttribute(223, "disabled", _page <= 1);
            builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousPage));
            builder.AddMarkupContent(225, "Önceki");
            builder.CloseElement();
            foreach (var number in PageNumbers)
            {
                // The click lambda captures this page number for GoPage.
                var pageNumber = number;
                builder.OpenElement(226, "button");
                builder.AddAttribute(227, "type", "button");
                builder.AddAttribute(228, "class", "nx-page-btn " + (_page == pageNumber ? "is-current" : null));
                builder.AddAttribute(229, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoPage(pageNumber)));
                builder.AddContent(230, pageNumber);
                builder.CloseElement();
            }
            builder.OpenElement(231, "button");
            builder.AddAttribute(232, "type", "button");
            builder.AddAttribute(233, "class", "nx-page-btn");
            builder.AddAttribute(234, "disabled", _page >= PageCount);
            builder.AddAttribute(235, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPage));
            builder.AddContent(236, "Sonraki");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes before the first load so sync changes can trigger reloads; an exception from
    /// EnsureInitializedAsync is caught and dropped, and OnParametersSetAsync still runs LoadAsync
    /// afterwards.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        CloudState.Changed += OnCloudStateChanged;
        try { await DbInitService.EnsureInitializedAsync(); }
        catch { }
    }

    /// <summary>
    /// Blazor calls this after OnInitializedAsync and again on each parameter set. Example: moving
    /// from customer 5 to customer 8 reuses the component, and 8 differs from _loadedId 5, so the
    /// page resets to 1 and reloads.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (_loadedId == CustomerId && _loaded) return;
        _loadedId = CustomerId;
        _page = 1;
        await LoadAsync();
    }

    /// <summary>
    /// The event may be raised off the renderer's context, so the work is marshalled with
    /// InvokeAsync; StateHasChanged is needed because no UI event triggers this render.
    /// </summary>
    private void OnCloudStateChanged() => InvokeAsync(async () =>
    {
        await LoadAsync();
        StateHasChanged();
    });

    /// <summary>
    /// Detaches the handler so CloudState stops calling this page, then disposes the gate; a load
    /// still in progress meets the ObjectDisposedException catch in LoadAsync.
    /// </summary>
    public void Dispose()
    {
        CloudState.Changed -= OnCloudStateChanged;
        _loadGate.Dispose();
    }

    /// <summary>
    /// Coalesces overlapping reload requests. WaitAsync(0) returns false at once if a load holds
    /// the gate; that caller sets _pendingReload and returns without waiting. After each pass the
    /// holder reads and resets the flag with CompareExchange, and if it was 1 it runs again. Two
    /// cloud changes during one load therefore cause one extra pass.
    /// </summary>
    private async Task LoadAsync()
    {
        if (!await _loadGate.WaitAsync(0))
        {
            Interlocked.Exchange(ref _pendingReload, 1);
            return;
        }

        try
        {
            do
            {
                // Cleared before the pass, not after, so a request arriving during LoadCoreAsync
                // sets it back to 1 and the while check sees it.
                Interlocked.Exchange(ref _pendingReload, 0);
                await LoadCoreAsync();
            } while (Interlocked.CompareExchange(ref _pendingReload, 0, 1) == 1);
        }
        finally
        {
            // Release throws ObjectDisposedException when Dispose ran during the load; catching it
            // keeps the finishing load from throwing.
            try { _loadGate.Release(); }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// A new scope per load gives a fresh DbContext that is disposed with the scope; AsNoTracking
    /// is used because results are only read.
    /// </summary>
    private async Task LoadCoreAsync()
    {
        try
        {
            using var scope = ScopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
            _customer = await db.Customers.AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == CustomerId);
            // A missing customer gets an empty snapshot and _loaded true, which makes the render
            // show the not-found message.
            if (_customer == null)
            {
                _snapshot = CustomerLedger.Snapshot.Empty;
                _loaded = true;
                return;
            }

            // Date then Id gives movements with the same timestamp a stable order, and
            // CustomerLedger.Build receives them oldest first.
            var movements = await db.CustomerMovements.AsNoTracking()
                .Where(m => m.CustomerId == CustomerId)
                .OrderBy(m => m.Date).ThenBy(m => m.Id)
                .ToListAsync();
            _snapshot = CustomerLedger.Build(movements);
            // Pulls the page back when the new data has fewer filtered pages; for example, page 4
            // with 25 rows at size 10 becomes page 3.
            if (_page > PageCount) _page = PageCount;
            _loaded = true;
        }
        catch (Exception ex)
        {
            // Errors are logged, not rethrown; _loaded is still set so the page stops waiting, and
            // the previous snapshot stays in place.
            _loaded = true;
            SalesPerf.LogRaw("customerMovements error: " + ex.Message);
        }
    }

    private Customer? _customer;
    /// <summary>
    /// Non-blank types, distinct ignoring case under the current culture, sorted the same way, and
    /// recomputed on each access.
    /// </summary>
    private IReadOnlyList<string> MovementTypes => _snapshot.Chronological
        .Select(x => x.Movement.MovementType).Where(x => !string.IsNullOrWhiteSpace(x))
        .Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
        .ToList();

    /// <summary>
    /// Rebuilt on each access from NewestFirst, with all active filters combined with AND. Date
    /// filters compare date parts inclusively, so from and to on the same day keep that whole day.
    /// The search term is trimmed and matched, ignoring case, against four text fields; " 123 "
    /// matches a DocumentNo of "S-1234".
    /// </summary>
    private List<CustomerLedger.Line> Filtered
    {
        get
        {
            IEnumerable<CustomerLedger.Line> lines = _snapshot.NewestFirst;
            if (!string.IsNullOrWhiteSpace(_type))
                lines = lines.Where(x => string.Equals(x.Movement.MovementType, _type, StringComparison.CurrentCultureIgnoreCase));
            if (_fromDate.HasValue)
                lines = lines.Where(x => x.Movement.Date.Date >= _fromDate.Value.Date);
            if (_toDate.HasValue)
                lines = lines.Where(x => x.Movement.Date.Date <= _toDate.Value.Date);
            if (!string.IsNullOrWhiteSpace(_query))
            {
                var term = _query.Trim();
                lines = lines.Where(x =>
                    Contains(x.Movement.DocumentNo, term)
                    || Contains(x.Movement.CloudDocumentNo, term)
                    || Contains(x.DisplayDocumentNo, term)
                    || Contains(x.Movement.Description, term));
            }
            return lines.ToList();
        }
    }

    /// <summary>
    /// Ceiling of filtered count over page size, never below 1: 23 rows at size 10 give 3, and 0
    /// rows give 1. Math.Max(1, _pageSize) keeps the divisor non-zero.
    /// </summary>
    private int PageCount => Math.Max(1, (int)Math.Ceiling(Filtered.Count / (double)Math.Max(1, _pageSize)));
    /// <summary>
    /// Clamps the page again before slicing; page 3 of 23 rows at size 10 skips 20 and takes the
    /// last 3.
    /// </summary>
    private IEnumerable<CustomerLedger.Line> PageRows =>
        Filtered.Skip((Math.Clamp(_page, 1, PageCount) - 1) * _pageSize).Take(_pageSize);
    /// <summary>
    /// Up to seven pages are all listed; beyond that, a five-page window is centered on the current
    /// page and shifted at the edges. With 12 pages on page 11, start is 9 and end is min(12, 13) =
    /// 12, then start becomes 8, giving 8..12; on page 1 it gives 1..5.
    /// </summary>
    private IEnumerable<int> PageNumbers
    {
        get
        {
            var count = PageCount;
            if (count <= 7) return Enumerable.Range(1, count);
            var start = Math.Max(1, _page - 2);
            var end = Math.Min(count, start + 4);
            start = Math.Max(1, end - 4);
            return Enumerable.Range(start, end - start + 1);
        }
    }

    /// <summary>
    /// True when any filter is set; it is passed to BuildStatement along with the lines.
    /// </summary>
    private bool FilterActive => !string.IsNullOrWhiteSpace(_query)
                                 || !string.IsNullOrWhiteSpace(_type)
                                 || _fromDate.HasValue || _toDate.HasValue;

    private void ResetPage() => _page = 1;
    private void PreviousPage() { if (_page > 1) _page--; }
    private void NextPage() { if (_page < PageCount) _page++; }
    /// <summary>
    /// Clamps to 1..PageCount in case the count changed since the button was rendered.
    /// </summary>
    private void GoPage(int page) => _page = Math.Clamp(page, 1, PageCount);
    private void GoBack() => Nav.NavigateTo("/customers");
    private void TogglePrintMenu() => _printOpen = !_printOpen;
    private void ClosePrintMenu() => _printOpen = false;

    /// <summary>
    /// Statements need oldest-first order, so the filtered lines are mapped back into Chronological
    /// order through a set of their movement Ids.
    /// </summary>
    private List<CustomerLedger.Line> FilteredChronological()
    {
        var allowed = Filtered.Select(x => x.Movement.Id).ToHashSet();
        return _snapshot.Chronological.Where(x => allowed.Contains(x.Movement.Id)).ToList();
    }

    /// <summary>
    /// Returns null when there is no customer or no filtered line, and callers treat null as
    /// nothing to output; the balance passed is the whole snapshot's, not a filtered one.
    /// </summary>
    private string? StatementHtml()
    {
        if (_customer == null) return null;
        var lines = FilteredChronological();
        if (lines.Count == 0) return null;
        return CustomerLedgerDocuments.BuildStatement(_customer, lines, _snapshot.Balance, FilterActive);
    }

    /// <summary>
    /// Closes the menu first, then shows an info snackbar when there is nothing to print; otherwise
    /// it hands the HTML to RunOutputAsync.
    /// </summary>
    private async Task PrintNowAsync()
    {
        ClosePrintMenu();
        var html = StatementHtml();
        if (html == null || _customer == null)
        {
            Snackbar.Add("Yazdırılacak hareket yok.", Severity.Info);
            return;
        }
        await RunOutputAsync(() => ReportOutput.PrintAsync("Cari Ekstre - " + _customer.Name, html));
    }

    /// <summary>
    /// Preview does not go through RunOutputAsync, so _outputBusy does not block it; it only opens
    /// ReportResultDialog with the title and HTML.
    /// </summary>
    private async Task PreviewAsync()
    {
        ClosePrintMenu();
        var html = StatementHtml();
        if (html == null || _customer == null)
        {
            Snackbar.Add("Önizlenecek hareket yok.", Severity.Info);
            return;
        }
        var parameters = new DialogParameters
        {
            { nameof(ReportResultDialog.ReportTitle), "Cari Ekstre - " + _customer.Name },
            { nameof(ReportResultDialog.ReportContent), html }
        };
        await DialogService.ShowAsync<ReportResultDialog>("", parameters, ReportResultDialog.PreviewOptions);
    }

    /// <summary>
    /// Same flow as PrintNowAsync, but the HTML goes to SavePdfAsync of the output service.
    /// </summary>
    private async Task SavePdfAsync()
    {
        ClosePrintMenu();
        var html = StatementHtml();
        if (html == null || _customer == null)
        {
            Snackbar.Add("PDF için hareket yok.", Severity.Info);
            return;
        }
        await RunOutputAsync(() => ReportOutput.SavePdfAsync("Cari Ekstre - " + _customer.Name, html));
    }

    /// <summary>
    /// Returns early while another output job runs. The slip is always built; product lines are
    /// added only for "Veresiye Satış" movements whose DocumentNo equals a sale's LocalSaleId or
    /// its Id as text.
    /// </summary>
    private async Task PrintSlipAsync(CustomerLedger.Line line)
    {
        if (_customer == null || _outputBusy) return;
        // Veresiye satış satırlarında kalem detayını satış kaydından çek.
        var products = new List<CustomerLedgerDocuments.SlipProduct>();
        var movement = line.Movement;
        if (movement.MovementType == "Veresiye Satış" && !string.IsNullOrWhiteSpace(movement.DocumentNo))
        {
            using var scope = ScopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
            var sale = await db.Sales.AsNoTracking()
                .Include(s => s.SaleItems)
                .FirstOrDefaultAsync(s => s.LocalSaleId == movement.DocumentNo
                                          || s.Id.ToString() == movement.DocumentNo);
            // When no sale matches or it has no items, products stays empty and the slip still
            // prints.
            if (sale?.SaleItems != null)
                products = sale.SaleItems.Select(item => new CustomerLedgerDocuments.SlipProduct(
                    item.ProductName, item.Quantity, item.UnitPrice, item.TotalPrice)).ToList();
        }
        var html = CustomerLedgerDocuments.BuildSlip(_customer, line, products);
        await RunOutputAsync(() => ReportOutput.PrintAsync(movement.MovementType + " Fiş Kopyası", html));
    }

    /// <summary>
    /// Opens the collection dialog with this customer preselected and reloads only when it closed
    /// without being cancelled, so the totals include the new collection.
    /// </summary>
    private async Task OpenCollectionAsync()
    {
        if (_customer == null) return;
        var parameters = new DialogParameters { { "PreselectedCustomer", _customer } };
        var dlgOptions = new DialogOptions { CloseOnEscapeKey = true, MaxWidth = MaxWidth.Small, FullWidth = true };
        var dlg = await DialogService.ShowAsync<CustomerCollectionDialog>("", parameters, dlgOptions);
        var result = await dlg.Result;
        if (result != null && !result.Canceled)
            await LoadAsync();
    }

    /// <summary>
    /// Runs one output job at a time and turns the result into user feedback.
    /// </summary>
    private async Task RunOutputAsync(Func<Task<ReportOutputResult>> work)
    {
        if (_outputBusy) return;
        _outputBusy = true;
        ReportOutputResult result;
        // Exceptions become a failed result, so the finally always clears _outputBusy and the user
        // sees the message.
        try { result = await work(); }
        catch (Exception ex) { result = ReportOutputResult.Fail(ex.Message); }
        finally { _outputBusy = false; }
        // Checked in order: a cancelled job stays silent, an OfferAcrobat result offers a PDF
        // viewer, a failure shows an error with fallback text, and a success shows its message
        // only when it is not blank.
        if (result.Canceled) return;
        if (result.OfferAcrobat)
        {
            var go = await DialogService.ShowMessageBoxAsync("PDF görüntüleyici yok",
                "Bu tablette PDF açacak bir uygulama bulunamadı. Adobe Acrobat Reader Google Play'den yüklenebilir.",
                yesText: "Google Play'de Aç", cancelText: "Vazgeç");
            // The message box returns a bool?; only an explicit yes opens the store page through
            // OpenAcrobatStoreAsync.
            if (go == true) await ReportOutput.OpenAcrobatStoreAsync();
            return;
        }
        if (!result.Success)
        {
            Snackbar.Add(string.IsNullOrWhiteSpace(result.Message) ? "İşlem tamamlanamadı." : result.Message, Severity.Error);
            return;
        }
        if (!string.IsNullOrWhiteSpace(result.Message)) Snackbar.Add(result.Message, Severity.Success);
    }

    /// <summary>
    /// Blank values never match, so null document numbers or descriptions are skipped without
    /// throwing.
    /// </summary>
    private static bool Contains(string? value, string term)
        => !string.IsNullOrWhiteSpace(value) && value.Contains(term, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Positive means the customer owes, so a balance of 150 gives is-debit, -40 gives is-credit,
    /// and 0 gives is-zero.
    /// </summary>
    private static string BalanceClass(decimal balance)
        => balance > 0m ? "is-debit" : balance < 0m ? "is-credit" : "is-zero";

    /// <summary>
    /// Exact, case-sensitive matching on the type text, unlike the case-insensitive type filter;
    /// any other value gets nx-tag-other.
    /// </summary>
    private static string TagClass(string type) => type switch
    {
        "Veresiye Satış" => "nx-tag-sale",
        "Tahsilat" => "nx-tag-collect",
        "Tediye" => "nx-tag-pay",
        "Satış İadesi" => "nx-tag-return",
        "Açılış Bakiyesi" => "nx-tag-open",
        _ => "nx-tag-other"
    };
}

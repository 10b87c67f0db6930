/*
 * Shows a searchable list of customers as expandable cards, with each card's balance, details and
 * actions to see movements, edit or delete. The render tree is built by hand, and small helpers
 * add icons, buttons and detail rows, each inside its own sequence region. LoadAsync is the only
 * place the list is read from the database, through a short-lived DI scope. Startup, search
 * changes, the refresh button, cloud sync state events, saved dialogs and deletions all lead to
 * it. A one-slot semaphore makes those loads run one after another, so only one load writes
 * _customers at a time.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using IxveRo.Components.Pages.CustomersComponents;
using IxveRo.Data;
using IxveRo.Models;
using IxveRo.Services.Customers;
using MudBlazor;
using IxveRo.Services;
using IxveRo.Services.Cloud;

namespace IxveRo.Components.Pages;

[Route("/customers")]
public class Customers : ComponentBase, IDisposable
{
    /// <summary>
    /// Each icon constant is SVG path markup that AddIcon passes to MudIcon's Icon parameter.
    /// </summary>
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";
    private const string AddPersonIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm-9-2V7H4v3H1v2h3v3h2v-3h3v-2H6zm9 4c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z\"/>";
    private const string SearchIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";
    private const string PersonIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm0 2c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z\"/>";
    private const string ChevronIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16.59 8.59L12 13.17 7.41 8.59 6 10l6 6 6-6z\"/>";
    private const string MovementsIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M4 10.5c-.83 0-1.5.67-1.5 1.5s.67 1.5 1.5 1.5 1.5-.67 1.5-1.5-.67-1.5-1.5-1.5zm0-6c-.83 0-1.5.67-1.5 1.5S3.17 7.5 4 7.5 5.5 6.83 5.5 6 4.83 4.5 4 4.5zm0 12c-.83 0-1.5.68-1.5 1.5s.68 1.5 1.5 1.5 1.5-.68 1.5-1.5-.67-1.5-1.5-1.5zM7 19h14v-2H7v2zm0-6h14v-2H7v2zm0-8v2h14V5H7z\"/>";
    private const string EditIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
    private const string DeleteIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>";

    /// <summary>
    /// Replaced as a whole on each successful load, never changed in place; rendering loops over
    /// whichever list is current.
    /// </summary>
    private List<Customer> _customers = new();
    private string _search = string.Empty;
    /// <summary>
    /// One-slot gate that runs LoadAsync calls one at a time; it is released in LoadAsync's finally
    /// and disposed in Dispose.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);
    [Inject] private IServiceScopeFactory ScopeFactory { get; set; } = null!;
    [Inject] private IDatabaseInitializationService DbInitService { get; set; } = null!;
    [Inject] private CloudSyncState CloudState { get; set; } = null!;
    [Inject] private CloudSyncCoordinator CloudCoordinator { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    /// <summary>
    /// True while RefreshAsync is running; it disables the refresh button and makes repeated clicks
    /// return early.
    /// </summary>
    private bool _refreshing;

    /// <summary>
    /// Tells "still loading" apart from "loaded and empty". It becomes true after the first load
    /// attempt, even one that threw.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Id of the one expanded card, or null when all are collapsed; at most one card is open at a
    /// time.
    /// </summary>
    private int? _openId;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Müşteriler")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-shell nx-cust");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "nx-cust-head");
        builder.AddMarkupContent(6, "<div><h1 class=\"nx-cust-title\">Müşteriler</h1>\n<p class=\"nx-cust-sub\">Müşteri kartlarını ve veresiye bakiyelerini yönetin.</p></div>\n");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "nx-cust-tools");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "type", "button");
        builder.AddAttribute(11, "class", "nx-btn nx-btn-ghost");
        builder.AddAttribute(12, "title", "Yenile");
        // Blazor re-renders the component after this callback finishes, so the button's disabled
        // state follows _refreshing.
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.AddAttribute(14, "disabled", _refreshing);
        AddIcon(builder, 15, RefreshIcon);
        builder.AddMarkupContent(16, "\n<span>Yenile</span>");
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n");
        AddButton(builder, 18, "nx-btn nx-btn-blue", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync), AddPersonIcon, "Yeni Müşteri");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "nx-cust-search");
        builder.OpenComponent<MudTextField<string>>(21);
        builder.AddComponentParameter(22, "Value", _search);
        // With Immediate false and a 250 ms debounce, MudTextField raises ValueChanged after
        // typing pauses, not on every key.
        builder.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSearchChanged));
        builder.AddComponentParameter(24, "Placeholder", "Ad, telefon veya e-posta ara...");
        builder.AddComponentParameter(25, "Adornment", Adornment.Start);
        builder.AddComponentParameter(26, "AdornmentIcon", SearchIcon);
        builder.AddComponentParameter(27, "Variant", Variant.Outlined);
        builder.AddComponentParameter(28, "Margin", Margin.Dense);
        builder.AddComponentParameter(29, "DebounceInterval", 250d);
        builder.AddComponentParameter(30, "Immediate", false);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "nx-cust-list");
        // The first branch shows only until the first load attempt ends; after that an empty list,
        // including one left empty by a failed first load, shows the not-found message.
        if (!_loaded)
        {
            builder.AddMarkupContent(33, "<div class=\"nx-empty\">Müşteriler yükleniyor.</div>");
        }
        else if (_customers.Count == 0)
        {
            builder.AddMarkupContent(34, "<div class=\"nx-empty\">Müşteri bulunamadı.</div>");
        }
        else
        {
            foreach (var customer in _customers)
            {
                // Every card shares sequence 35, and the region gives each card its own sequence
                // space, so BuildCustomerCard can number from 0 on every pass of the loop.
                builder.OpenRegion(35);
                BuildCustomerCard(builder, customer);
                builder.CloseRegion();
            }
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildCustomerCard(RenderTreeBuilder builder, Customer customer)
    {
        // Open state is found by comparing ids, so it still holds after a reload makes new
        // Customer instances.
        var isOpen = _openId == customer.Id;
        // One callback serves both the header button and the expanded body, so clicking either one
        // collapses or expands the card.
        var toggle = EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(customer.Id));

        builder.OpenElement(0, "article");
        // The closed case joins a null, which leaves "nx-acc " with a trailing space and no
        // is-open class.
        builder.AddAttribute(1, "class", "nx-acc " + (isOpen ? "is-open" : null));

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "nx-acc-head");
        builder.AddAttribute(5, "aria-expanded", isOpen);
        builder.AddAttribute(6, "onclick", toggle);

        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "nx-acc-avatar");
        builder.AddAttribute(9, "aria-hidden", "true");
        AddIcon(builder, 10, PersonIcon);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n");

        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "nx-acc-main");
        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "nx-acc-name");
        builder.AddContent(16, customer.Name);
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n");
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "nx-acc-meta");
        builder.OpenElement(20, "span");
        // A blank code or phone shows fallback text, so the meta line always has both parts around
        // the dot.
        builder.AddContent(21, string.IsNullOrWhiteSpace(customer.CariKodu) ? "Cari kodu yok" : customer.CariKodu);
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n<span class=\"nx-acc-dot\" aria-hidden=\"true\">·</span>\n");
        builder.OpenElement(23, "span");
        builder.AddContent(24, string.IsNullOrWhiteSpace(customer.Phone) ? "Telefon yok" : customer.Phone);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n");

        builder.OpenElement(26, "span");
        builder.AddAttribute(27, "class", "nx-acc-side");
        builder.OpenElement(28, "span");
        builder.AddAttribute(29, "class", "nx-acc-balance");
        builder.OpenElement(30, "strong");
        // The same class is set on the amount and on the side label, so both get the styling for
        // debit, credit or zero.
        builder.AddAttribute(31, "class", BalanceClass(customer.CurrentBalance));
        builder.AddContent(32, CustomerLedger.FormatBalance(customer.CurrentBalance));
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n");
        builder.OpenElement(34, "span");
        builder.AddAttribute(35, "class", BalanceClass(customer.CurrentBalance));
        builder.AddContent(36, CustomerLedger.BalanceSide(customer.CurrentBalance));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n");
        builder.OpenElement(38, "span");
        builder.AddAttribute(39, "class", "nx-pill " + (customer.IsActive ? "is-on" : "is-off"));
        builder.AddContent(40, customer.IsActive ? "Aktif" : "Pasif");
        builder.CloseElement();
        builder.AddMarkupContent(41, "\n");
        AddIcon(builder, 42, ChevronIcon, "nx-chevron");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "nx-acc-panel");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "nx-acc-clip");
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "nx-acc-body");
        // Clicking anywhere in the expanded body collapses the card, except in the actions row
        // below.
        builder.AddAttribute(49, "onclick", toggle);

        builder.OpenElement(50, "dl");
        builder.AddAttribute(51, "class", "nx-detail");
        AddDetail(builder, 52, "E-posta", customer.Email);
        AddDetail(builder, 53, "Adres", customer.Address);
        AddDetail(builder, 54, "Vergi dairesi", customer.TaxOffice);
        AddDetail(builder, 55, "Vergi no", customer.TaxNumber);
        builder.OpenElement(56, "div");
        builder.AddMarkupContent(57, "<dt>Kredi limiti</dt>");
        builder.OpenElement(58, "dd");
        builder.AddContent(59, CustomerLedger.Money(customer.CreditLimit));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(60, "\n");

        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "nx-acc-actions");
        // Stopping propagation here keeps action-button clicks from reaching the body's toggle, so
        // pressing Edit or Delete does not collapse the card first.
        builder.AddEventStopPropagationAttribute(63, "onclick", true);
        AddButton(builder, 64, "nx-btn nx-btn-blue", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenMovements(customer)), MovementsIcon, "Hareketler");
        builder.AddMarkupContent(65, "\n");
        AddButton(builder, 66, "nx-btn nx-btn-neutral", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAsync(customer)), EditIcon, "Düzelt");
        builder.AddMarkupContent(67, "\n");
        AddButton(builder, 68, "nx-btn nx-btn-red", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(customer)), DeleteIcon, "Sil");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Wraps the icon in a region at the caller's sequence number, so the inner numbers 0 to 3
    /// never clash with the caller's own numbers. The Class parameter is added only when a class is
    /// given.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string icon, string? cssClass = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudIcon>(0);
        if (cssClass is not null) builder.AddComponentParameter(1, "Class", cssClass);
        builder.AddComponentParameter(2, "Icon", icon);
        builder.AddComponentParameter(3, "Size", Size.Small);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a button with an icon and a text label inside one region. The nested AddIcon opens
    /// its own region at 4, so icon numbering stays separate from the button's.
    /// </summary>
    private static void AddButton(RenderTreeBuilder builder, int sequence, string cssClass, EventCallback<MouseEventArgs> onClick, string icon, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", cssClass);
        builder.AddAttribute(3, "onclick", onClick);
        AddIcon(builder, 4, icon);
        builder.AddMarkupContent(5, "\n");
        builder.OpenElement(6, "span");
        builder.AddContent(7, label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Blank or whitespace values add nothing, so empty fields leave no dt/dd pair in the details
    /// list.
    /// </summary>
    private static void AddDetail(RenderTreeBuilder builder, int sequence, string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.OpenElement(1, "dt");
        builder.AddContent(2, label);
        builder.CloseElement();
        builder.OpenElement(3, "dd");
        builder.AddContent(4, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Subscribes before loading, so cloud changes that happen during the first load still start a
    /// reload.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        CloudState.Changed += OnCloudStateChanged;
        try
        {
            // A failure in database setup is swallowed, and loading still goes on; if the load
            // then fails too, LoadAsync logs it.
            await DbInitService.EnsureInitializedAsync();
        }
        catch
        {
        }
        await LoadAsync();
    }

    /// <summary>
    /// The event may come from outside the renderer's context, so InvokeAsync moves the reload onto
    /// it. StateHasChanged is needed because this is not a UI event callback, which would re-render
    /// on its own. The returned task is discarded.
    /// </summary>
    private void OnCloudStateChanged()
    {
        _ = InvokeAsync(async () =>
        {
            await LoadAsync();
            StateHasChanged();
        });
    }

    /// <summary>
    /// The sync request is started and not awaited here; the fixed 300 ms pause is the only wait
    /// before the local reload. The finally block turns the button back on even if loading throws.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            CloudCoordinator?.RequestSyncNow();
            await Task.Delay(300);
            await LoadAsync();
        }
        finally
        {
            _refreshing = false;
        }
    }

    /// <summary>
    /// Unsubscribing stops the shared CloudSyncState from keeping this component alive and calling
    /// it after disposal. Disposing the gate is why LoadAsync's Release guards against
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        CloudState.Changed -= OnCloudStateChanged;
        _loadGate.Dispose();
    }

    private async Task OnSearchChanged(string value)
    {
        // A null value becomes empty, which makes LoadAsync skip the filter and return all
        // customers.
        _search = value ?? string.Empty;
        await LoadAsync();
    }

    /// <summary>
    /// Clicking the open card closes it, and clicking another card moves the open state there. For
    /// example, with _openId 5, Toggle(5) gives null and Toggle(7) gives 7.
    /// </summary>
    private void Toggle(int id) => _openId = _openId == id ? null : id;

    private void OpenMovements(Customer customer) => Nav.NavigateTo($"/customers/{customer.Id}/movements");

    private async Task LoadAsync()
    {
        // If a load is already running, this call waits for it to finish and then runs, so a
        // search change or cloud event that arrives mid-load reads the current _search afterwards.
        await _loadGate.WaitAsync();
        try
        {
            // Each load uses its own scope and DbContext, disposed when the method ends, so no
            // context stays alive between renders. AsNoTracking fits because these rows are only
            // displayed.
            using var scope = ScopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
            var query = db.Customers.AsNoTracking().AsQueryable();
            if (!string.IsNullOrWhiteSpace(_search))
            {
                // The term is trimmed and lower-cased, and each column is lower-cased in the
                // query, so matching ignores case. For example, " ALI " becomes "ali" and matches
                // a name containing "Ali". Name has no null check, unlike the optional phone,
                // e-mail and code columns.
                var term = _search.Trim().ToLower();
                query = query.Where(c =>
                    c.Name.ToLower().Contains(term) ||
                    (c.Phone != null && c.Phone.ToLower().Contains(term)) ||
                    (c.Email != null && c.Email.ToLower().Contains(term)) ||
                    (c.CariKodu != null && c.CariKodu.ToLower().Contains(term)));
            }
            // Ordering by name keeps card order stable from one load to the next.
            _customers = await query.OrderBy(c => c.Name).ToListAsync();
            // If the open card's customer is no longer in the results, for example when a search
            // filters it out, the open state is cleared. The card would not reopen when it comes
            // back.
            if (_openId.HasValue && _customers.All(c => c.Id != _openId.Value)) _openId = null;
            _loaded = true;
        }
        catch (Exception ex)
        {
            // After an error, the previous _customers list stays shown, and the message goes only
            // to the log, not to the user.
            _loaded = true;
            SalesPerf.LogRaw("customersLoad error: " + ex.Message);
        }
        finally
        {
            // A load that is still running can finish after Dispose has released the gate; this
            // catch lets it end quietly.
            try { _loadGate.Release(); }
            catch (ObjectDisposedException) { }
        }
    }

    private async Task CreateAsync() => await OpenDialog(null);
    private async Task EditAsync(Customer customer) => await OpenDialog(customer);

    /// <summary>
    /// Checks run in order: the system cash customer by name, financial history, a cloud link, then
    /// user confirmation. The record is deleted only if all of them pass. Each refusal shows a
    /// warning and leaves the database untouched.
    /// </summary>
    private async Task DeleteAsync(Customer customer)
    {
        if (CustomerLedger.IsSystemCashCustomer(customer.Name))
        {
            Snackbar.Add("Peşin Satış sistem müşterisi silinemez.", Severity.Warning);
            return;
        }

        // This scope stays open across the confirmation dialog, so the same context handles both
        // the checks and the delete.
        using var scope = ScopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();

        if (await HasFinancialHistoryAsync(db, customer.Id))
        {
            Snackbar.Add("Bu müşterinin finansal hareketi var. Muhasebe geçmişi silinemez.", Severity.Warning);
            return;
        }

        if (!string.IsNullOrWhiteSpace(customer.CloudCariId))
        {
            Snackbar.Add("Bu müşteri bulut carisine bağlı. Silme sonraki eşitlemede kaydı geri getirir. Kayıt silinmedi.", Severity.Warning);
            return;
        }

        // ShowMessageBoxAsync returns a nullable bool, and anything but true, including a
        // dismissed box, counts as cancel.
        if (await DialogService.ShowMessageBoxAsync("Müşteriyi sil",
            $"{customer.Name} silinsin mi? Finansal hareketi olmadığı için yalnızca müşteri kartı silinir.",
            "Sil", cancelText: "Vazgeç") != true)
        {
            return;
        }

        // The row is read again with tracking so Remove can act on it. If it is gone, for example
        // deleted elsewhere while the dialog was open, the list is just reloaded.
        var entity = await db.Customers.FirstOrDefaultAsync(c => c.Id == customer.Id);
        if (entity is null) { await LoadAsync(); return; }

        // Checks run again after the dialog, because movements, sales or collections may have been
        // added while the user was deciding.
        if (await HasFinancialHistoryAsync(db, entity.Id) || CustomerLedger.IsSystemCashCustomer(entity.Name))
        {
            Snackbar.Add("Bu müşteri silinmedi. Muhasebe geçmişi korunur.", Severity.Warning);
            return;
        }

        db.Customers.Remove(entity);
        await db.SaveChangesAsync();
        // Clears the open state now. The reload below would also clear it, since the id is no
        // longer in the results.
        if (_openId == customer.Id) _openId = null;
        Snackbar.Add("Müşteri silindi.", Severity.Success);
        await LoadAsync();
    }

    /// <summary>
    /// Checks customer movements, then sales, then collections, and stops at the first match. Any
    /// single row in any of the three counts as history.
    /// </summary>
    private static async Task<bool> HasFinancialHistoryAsync(PelvaZaDbContext db, int customerId)
    {
        if (await db.CustomerMovements.AnyAsync(m => m.CustomerId == customerId)) return true;
        if (await db.Sales.AnyAsync(s => s.CustomerId == customerId)) return true;
        return await db.CustomerCollections.AnyAsync(c => c.CustomerId == customerId);
    }

    private async Task OpenDialog(Customer? customer)
    {
        // Escape and backdrop clicks cannot close the dialog, so it closes only through its own
        // actions.
        var options = new DialogOptions { CloseOnEscapeKey = false, BackdropClick = false, MaxWidth = MaxWidth.Medium, FullWidth = true };
        var parameters = new DialogParameters();
        // Without a Customer parameter the dialog works as "new customer"; with one it edits that
        // customer.
        if (customer is not null) parameters.Add("Customer", customer);

        var dialog = await DialogService.ShowAsync<CustomerDialog>(customer is null ? "Yeni Müşteri" : "Müşteri Düzenle", parameters, options);
        var result = await dialog.Result;
        // A null or canceled result neither reloads nor shows a message; only a confirmed close
        // refreshes the list and reports the save.
        if (result is not null && !result.Canceled)
        {
            await LoadAsync();
            Snackbar.Add("Müşteri kaydedildi.", Severity.Success);
        }
    }

    /// <summary>
    /// The sign alone picks the class: 150 gives is-debit, -20 gives is-credit and 0 gives is-zero.
    /// CustomerLedger formats the amount and the side label separately.
    /// </summary>
    private static string BalanceClass(decimal balance)
    {
        if (balance > 0) return "is-debit";
        if (balance < 0) return "is-credit";
        return "is-zero";
    }
}

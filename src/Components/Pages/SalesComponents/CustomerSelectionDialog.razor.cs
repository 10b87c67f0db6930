/*
 * A MudBlazor dialog that lists active customers in a server-paged, searchable table and closes
 * with the chosen customer as its result. The render tree is built by hand. The search field's
 * debounced value goes to OnSearch, which stores it in _searchString and asks the captured table
 * to reload. The table's ServerData callback, ServerReload, reads that string, queries DbContext
 * and returns one page. Clicking a row or its arrow button closes the dialog with Ok(customer).
 * The create button opens CustomerCreateDialog and, if that dialog returns a Customer, selects it
 * at once.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using IxveRo.Data;
using IxveRo.Models;

namespace IxveRo.Components.Pages.SalesComponents;

public class CustomerSelectionDialog : ComponentBase
{
    /// <summary>
    /// Cascaded from the dialog host; SelectCustomer and Cancel both close the dialog through this
    /// instance.
    /// </summary>
    [CascadingParameter] IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    /// <summary>
    /// The injected context is used only by ServerReload, whose queries use AsNoTracking, so loaded
    /// customers are not tracked by it.
    /// </summary>
    [Inject] private PelvaZaDbContext DbContext { get; set; } = null!;

    /// <summary>
    /// Empty or whitespace means no text filter; ServerReload reads this value again on every
    /// reload, so it must be set before ReloadServerData is called.
    /// </summary>
    private string _searchString = "";
    /// <summary>
    /// Set by the reference capture on the table, so it stays null until the table has rendered
    /// once; OnSearch checks for that.
    /// </summary>
    private MudTable<Customer> _table = null!;

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer's diff can match frames between renders;
    /// keep them unique and unchanged when editing. The layout runs header, search box, table
    /// frame, then footer, all inside one flex column.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Gutters", false);
        builder.AddAttribute(2, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenElement(3, "div");
            content.AddAttribute(4, "class", "nx-picker px-4 py-3 d-flex flex-column");
            // The column is capped at 85vh, and the header, search box and footer are marked
            // flex-shrink-0, so only the table frame can shrink and scroll.
            content.AddAttribute(5, "style", "max-height: 85vh;");

            // Header with title and "add new" button
            content.OpenElement(6, "div");
            content.AddAttribute(7, "class", "mb-3 d-flex justify-space-between align-center flex-shrink-0 flex-wrap gap-2");

            content.OpenElement(8, "div");
            content.OpenComponent<MudText>(9);
            content.AddComponentParameter(10, "Typo", Typo.h5);
            content.AddComponentParameter(11, "Class", "fw-bold");
            content.AddAttribute(12, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(13, "Müşteri Seçimi")));
            content.CloseComponent();
            content.OpenComponent<MudText>(15);
            content.AddComponentParameter(16, "Typo", Typo.body2);
            content.AddComponentParameter(17, "Color", Color.Secondary);
            content.AddAttribute(18, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(19, "Satış veya veresiye işlemi için bir müşteri belirleyin.")));
            content.CloseComponent();
            content.CloseElement();

            content.OpenComponent<MudButton>(21);
            content.AddComponentParameter(22, "Variant", Variant.Filled);
            content.AddComponentParameter(23, "Color", Color.Primary);
            content.AddComponentParameter(24, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm-9-2V7H4v3H1v2h3v3h2v-3h3v-2H6zm9 4c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z\"/>");
            content.AddComponentParameter(25, "Size", Size.Large);
            content.AddComponentParameter(26, "Class", "fw-bold");
            content.AddComponentParameter(27, "Style", "border-radius: 8px; padding: 10px 24px;");
            // Opens a nested create dialog; if it returns a customer, this picker closes with that
            // customer.
            content.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateCustomerDialog));
            content.AddAttribute(29, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(30, "YENİ EKLE")));
            content.CloseComponent();
            content.CloseElement();

            // Search box
            content.OpenComponent<MudTextField<string>>(32);
            // Only ValueChanged is wired, with no Value binding, so the field keeps its own text.
            // With the 250 ms debounce set below, OnSearch runs after typing pauses rather than on
            // every key.
            content.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<string>(this, s => OnSearch(s)));
            content.AddComponentParameter(34, "Placeholder", "Müşteri ara (ad, tel)...");
            content.AddComponentParameter(35, "Adornment", Adornment.Start);
            content.AddComponentParameter(36, "AdornmentIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>");
            content.AddComponentParameter(37, "Variant", Variant.Outlined);
            content.AddComponentParameter(38, "Class", "mb-2 flex-shrink-0");
            content.AddComponentParameter(39, "DebounceInterval", 250d);
            content.CloseComponent();

            // Customer table
            content.OpenElement(41, "div");
            content.AddAttribute(42, "class", "nx-table-frame");
            // flex: 0 1 auto together with min-height: 0 lets this frame shrink inside the column,
            // so long lists scroll here instead of pushing the footer out of view.
            content.AddAttribute(43, "style", "width: 100%; overflow-x: hidden; overflow-y: auto; flex: 0 1 auto; min-height: 0; background: var(--mud-palette-surface); border-color: var(--mud-palette-lines-default);");

            content.OpenComponent<MudTable<Customer>>(44);
            // With ServerData, the table calls ServerReload itself on first load, on page or
            // page-size change, and on ReloadServerData; no Items list is passed.
            content.AddComponentParameter(45, "ServerData", new Func<TableState, CancellationToken, Task<TableData<Customer>>>(ServerReload));
            content.AddComponentParameter(46, "Dense", true);
            content.AddComponentParameter(47, "Hover", true);
            // The starting page size matches the first PageSizeOptions entry.
            content.AddComponentParameter(48, "RowsPerPage", 5);
            content.AddComponentParameter(49, "Breakpoint", Breakpoint.Sm);
            content.AddComponentParameter(50, "Class", "fluid-table");
            content.AddComponentParameter(51, "Elevation", 0);
            content.AddComponentParameter(52, "Style", "background: transparent;");

            content.AddAttribute(53, "HeaderContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudTh>(54);
                header.AddComponentParameter(55, "Style", "font-weight: 600; color: var(--mud-palette-text-secondary);");
                header.AddAttribute(56, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(57, "Müşteri Adı Soyadı")));
                header.CloseComponent();

                header.OpenComponent<MudTh>(59);
                header.AddComponentParameter(60, "Style", "font-weight: 600; color: var(--mud-palette-text-secondary);");
                header.AddAttribute(61, "ChildContent", (RenderFragment)(text => text.AddContent(62, "Telefon")));
                header.CloseComponent();

                header.OpenComponent<MudTh>(64);
                header.AddComponentParameter(65, "Style", "font-weight: 600; color: var(--mud-palette-text-secondary);");
                header.AddAttribute(66, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(67, "Güncel Bakiye")));
                header.CloseComponent();

                header.OpenComponent<MudTh>(69);
                // An empty header keeps the arrow-button column aligned at 60px.
                header.AddComponentParameter(70, "Style", "width: 60px; text-align: center;");
                header.CloseComponent();
            }));

            // Each row's lambdas capture that row's customer, so every click handler selects its
            // own row.
            content.AddAttribute(71, "RowTemplate", (RenderFragment<Customer>)(customer => row =>
            {
                row.OpenComponent<MudTd>(72);
                row.AddComponentParameter(73, "DataLabel", "Müşteri");
                row.AddComponentParameter(74, "Style", "cursor: pointer; height: 48px; border-bottom: 1px solid var(--mud-palette-lines-default);");
                // The three data cells share this handler, so clicking anywhere in them selects
                // the row. The fourth cell has no cell-level handler, so there only the button's
                // OnClick fires.
                row.AddComponentParameter(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCustomer(customer)));
                row.AddAttribute(76, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudText>(77);
                    cell.AddComponentParameter(78, "Typo", Typo.body1);
                    cell.AddComponentParameter(79, "Class", "fw-bold");
                    cell.AddComponentParameter(80, "Style", "word-break: break-word; line-height: 1.2;");
                    cell.AddAttribute(81, "ChildContent", (RenderFragment)(text => text.AddContent(82, customer.Name)));
                    cell.CloseComponent();
                }));
                row.CloseComponent();

                row.OpenComponent<MudTd>(84);
                row.AddComponentParameter(85, "DataLabel", "Telefon");
                row.AddComponentParameter(86, "Style", "cursor: pointer; border-bottom: 1px solid var(--mud-palette-lines-default);");
                row.AddComponentParameter(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCustomer(customer)));
                row.AddAttribute(88, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudText>(89);
                    cell.AddComponentParameter(90, "Typo", Typo.body2);
                    cell.AddComponentParameter(91, "Color", Color.Secondary);
                    cell.AddComponentParameter(92, "Style", "white-space: nowrap;");
                    // A null, empty or whitespace phone is shown as "-".
                    cell.AddAttribute(93, "ChildContent", (RenderFragment)(text => text.AddContent(94, string.IsNullOrWhiteSpace(customer.Phone) ? "-" : customer.Phone)));
                    cell.CloseComponent();
                }));
                row.CloseComponent();

                row.OpenComponent<MudTd>(96);
                row.AddComponentParameter(97, "DataLabel", "Güncel Bakiye");
                row.AddComponentParameter(98, "Style", "cursor: pointer; border-bottom: 1px solid var(--mud-palette-lines-default);");
                row.AddComponentParameter(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCustomer(customer)));
                row.AddAttribute(100, "ChildContent", (RenderFragment)(cell =>
                {
                    // A positive balance uses the error colour, and zero or negative uses the
                    // success colour; for example 150 renders in the error colour and 0 or -20 in
                    // the success colour.
                    var balanceColor = customer.CurrentBalance > 0 ? "var(--mud-palette-error)" : "var(--mud-palette-success)";
                    cell.OpenComponent<MudText>(101);
                    cell.AddComponentParameter(102, "Typo", Typo.body1);
                    cell.AddComponentParameter(103, "Style", $"color: {balanceColor}; font-weight: 600;");
                    // "C2" formats with the current culture's currency pattern and two decimals.
                    cell.AddAttribute(104, "ChildContent", (RenderFragment)(text => text.AddContent(105, customer.CurrentBalance.ToString("C2"))));
                    cell.CloseComponent();
                }));
                row.CloseComponent();

                row.OpenComponent<MudTd>(107);
                row.AddComponentParameter(108, "DataLabel", "Seç");
                row.AddComponentParameter(109, "Style", "border-bottom: 1px solid var(--mud-palette-lines-default); text-align: center;");
                row.AddAttribute(110, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudIconButton>(111);
                    cell.AddComponentParameter(112, "Icon", "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><polygon points=\"6.23,20.23 8,22 18,12 8,2 6.23,3.77 14.46,12\"/></g>");
                    cell.AddComponentParameter(113, "Color", Color.Primary);
                    cell.AddComponentParameter(114, "Size", Size.Small);
                    cell.AddComponentParameter(115, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCustomer(customer)));
                    cell.CloseComponent();
                }));
                row.CloseComponent();
            }));

            // Shown when ServerReload returns no items, for example when a search matches nothing.
            content.AddAttribute(116, "NoRecordsContent", (RenderFragment)(empty =>
            {
                empty.OpenElement(117, "div");
                empty.AddAttribute(118, "class", "d-flex flex-column align-center justify-center py-10");
                empty.AddAttribute(119, "style", "opacity: 0.6;");
                empty.OpenComponent<MudIcon>(120);
                empty.AddComponentParameter(121, "Icon", "<rect fill=\"none\" height=\"24\" width=\"24\"/><g><path d=\"M8.65,5.82C9.36,4.72,10.6,4,12,4c2.21,0,4,1.79,4,4c0,1.4-0.72,2.64-1.82,3.35L8.65,5.82z M20,17.17 c-0.02-1.1-0.63-2.11-1.61-2.62c-0.54-0.28-1.13-0.54-1.77-0.76L20,17.17z M21.19,21.19L2.81,2.81L1.39,4.22l8.89,8.89 c-1.81,0.23-3.39,0.79-4.67,1.45C4.61,15.07,4,16.1,4,17.22V20h13.17l2.61,2.61L21.19,21.19z\"/></g>");
                empty.AddComponentParameter(122, "Style", "font-size: 4rem; margin-bottom: 16px;");
                empty.AddComponentParameter(123, "Color", Color.Secondary);
                empty.CloseComponent();
                empty.OpenComponent<MudText>(125);
                empty.AddComponentParameter(126, "Typo", Typo.h6);
                empty.AddComponentParameter(127, "Class", "fw-bold");
                empty.AddComponentParameter(128, "Color", Color.Secondary);
                empty.AddAttribute(129, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(130, "Müşteri Bulunamadı")));
                empty.CloseComponent();
                empty.CloseElement();
            }));

            content.AddAttribute(131, "LoadingContent", (RenderFragment)(loading =>
            {
                loading.OpenElement(132, "div");
                loading.AddAttribute(133, "class", "d-flex justify-center py-10");
                loading.OpenComponent<MudProgressCircular>(134);
                loading.AddComponentParameter(135, "Color", Color.Primary);
                loading.AddComponentParameter(136, "Indeterminate", true);
                loading.AddComponentParameter(137, "Size", Size.Large);
                loading.CloseComponent();
                loading.CloseElement();
            }));

            content.AddAttribute(138, "PagerContent", (RenderFragment)(pager =>
            {
                pager.OpenComponent<MudTablePager>(139);
                // Picking a size here makes the table call ServerReload again with the new
                // PageSize.
                pager.AddComponentParameter(140, "PageSizeOptions", new[] { 5, 10, 20, 50 });
                pager.AddComponentParameter(141, "RowsPerPageString", "Kayıt:");
                // The pager fills these placeholders; for example, the second page of size 5 with
                // 12 matches shows 6-10 / 12.
                pager.AddComponentParameter(142, "InfoFormat", "{first_item}-{last_item} / {all_items}");
                pager.CloseComponent();
            }));

            // Assigns _table after render; until this runs, OnSearch cannot trigger a reload.
            content.AddComponentReferenceCapture(143, value => _table = (MudTable<Customer>)value);
            content.CloseComponent();
            content.CloseElement();

            // Footer with close button
            content.OpenElement(145, "div");
            content.AddAttribute(146, "class", "mt-4 d-flex justify-end flex-shrink-0");
            content.OpenComponent<MudButton>(147);
            content.AddComponentParameter(148, "Variant", Variant.Filled);
            content.AddComponentParameter(149, "Color", Color.Error);
            content.AddComponentParameter(150, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>");
            content.AddComponentParameter(151, "Class", "fw-bold");
            content.AddComponentParameter(152, "Style", "border-radius: 8px; min-width: 140px; min-height: 48px; box-shadow: 0 4px 12px rgba(239, 68, 68, 0.25);");
            // Closes as canceled, so the caller's result has Canceled set and carries no customer.
            content.AddComponentParameter(153, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            content.AddAttribute(154, "ChildContent", (RenderFragment)(text => text.AddContent(155, "KAPAT")));
            content.CloseComponent();
            content.CloseElement();

            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The page is reset to 0 before reloading, because a narrower filter can leave the current
    /// page past the end. For example, on page 3 with 5 rows, Skip(15) against 4 matches would show
    /// nothing. Before the table exists, only the string is stored, and the first load reads it.
    /// </summary>
    private void OnSearch(string text)
    {
        _searchString = text;
        if (_table != null)
        {
            _table.CurrentPage = 0;
            _table.ReloadServerData();
        }
    }

    /// <summary>
    /// Always limited to active customers. It counts the filtered set, then fetches one ordered
    /// page. The token from the table is passed to both queries so a superseded load can be
    /// cancelled.
    /// </summary>
    private async Task<TableData<Customer>> ServerReload(TableState state, CancellationToken token)
    {
        var query = DbContext.Customers.AsNoTracking().Where(c => c.IsActive);

        if (!string.IsNullOrWhiteSpace(_searchString))
        {
            // Lowercasing both the search text and the columns gives a case-insensitive substring
            // match. Email is searched too, alongside name and phone.
            var lowerSearch = _searchString.ToLower();
            query = query.Where(c => (c.Name != null && c.Name.ToLower().Contains(lowerSearch)) || 
                                     (c.Phone != null && c.Phone.ToLower().Contains(lowerSearch)) ||
                                     (c.Email != null && c.Email.ToLower().Contains(lowerSearch)));
        }

        // The count is taken before Skip/Take so TotalItems covers all matches, which the pager
        // needs to compute page ranges.
        var totalItems = await query.CountAsync(token);
        // Ordering by Name before paging keeps page boundaries stable between loads; for example,
        // Page 2 with PageSize 5 gives Skip(10).Take(5), rows 11 to 15 of the sorted matches.
        var pagedData = await query.OrderBy(c => c.Name).Skip(state.Page * state.PageSize).Take(state.PageSize).ToListAsync(token);

        return new TableData<Customer>() { TotalItems = totalItems, Items = pagedData };
    }

    /// <summary>
    /// The caller awaiting this dialog receives the customer as the result's Data.
    /// </summary>
    private void SelectCustomer(Customer customer)
    {
        MudDialog.Close(DialogResult.Ok(customer));
    }

    /// <summary>
    /// Escape and backdrop clicks are disabled, so the create dialog closes only through its own
    /// actions; this picker stays open underneath while it is awaited.
    /// </summary>
    private async Task OpenCreateCustomerDialog()
    {
        var options = new DialogOptions
        {
            CloseOnEscapeKey = false,
            BackdropClick = false,
            MaxWidth = MaxWidth.Small,
            NoHeader = true
        };

        var dialog = await DialogService.ShowAsync<CustomerCreateDialog>("", options);
        // Suspends until the create dialog closes.
        var result = await dialog.Result;

        // On cancel, or when Data is not a Customer, nothing happens and the picker stays open for
        // another choice.
        if (!result!.Canceled)
        {
            if (result.Data is Customer newCustomer)
            {
                // A newly created customer is returned straight away, without going back through
                // the table.
                SelectCustomer(newCustomer);
            }
        }
    }

    /// <summary>
    /// Used by the footer button; the dialog host receives a canceled result.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();
}

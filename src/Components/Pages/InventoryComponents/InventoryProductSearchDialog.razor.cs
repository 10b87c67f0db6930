/*
 * Shows a searchable, multi-select table of active products inside a MudBlazor dialog and closes
 * it with the chosen products as a list. The search text starts from InitialQuery. Each change of
 * the text field, after a 300 ms debounce, runs LoadAsync again, which rebuilds the product list
 * from the database. The table's selection lives in _selected, which sets both the confirm
 * button's disabled state and its count. Cancel closes with no result, and confirm closes with
 * DialogResult.Ok carrying a list copy of the selection.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using IxveRo.Data;
using IxveRo.Models;

namespace IxveRo.Components.Pages.InventoryComponents;

/// <summary>
/// Sayıma eklenecek ürünleri seçme penceresi; sonuç seçilen ürünlerin listesidir.
/// </summary>
public class InventoryProductSearchDialog : ComponentBase
{
    /// <summary>
    /// The dialog instance cascaded in by the MudBlazor dialog host; the two action buttons call it
    /// to cancel or close this dialog.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Inject] private PelvaZaDbContext DbContext { get; set; } = default!;

    [Parameter] public string? InitialQuery { get; set; }

    /// <summary>
    /// Current search text, never null, because both places that set it turn null into an empty
    /// string.
    /// </summary>
    private string _term = string.Empty;
    private List<Product> _products = new();
    /// <summary>
    /// Products ticked in the table. SelectedItemsChanged replaces the whole set, and its count
    /// drives the confirm button's state and caption.
    /// </summary>
    private HashSet<Product> _selected = new();

    protected override async Task OnInitializedAsync()
    {
        _term = InitialQuery ?? string.Empty;
        await LoadAsync();
    }

    private async Task OnTermChanged(string value)
    {
        _term = value ?? string.Empty;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Read-only query with no change tracking, over active products only, so inactive products
        // never appear whatever the term is.
        var query = DbContext.Products.AsNoTracking().Where(p => p.IsActive);
        if (!string.IsNullOrWhiteSpace(_term))
        {
            // Case-insensitive substring match: the term is trimmed and lowered, and each column
            // is lowered too, so "  ABC " matches a name "xabcx". Barcode and ProductCode are
            // null-checked first, so a product without them can match only on its name.
            var term = _term.Trim().ToLower();
            query = query.Where(p =>
                p.Name.ToLower().Contains(term) ||
                p.Barcode != null && p.Barcode.ToLower().Contains(term) ||
                p.ProductCode != null && p.ProductCode.ToLower().Contains(term));
        }

        // Sorted by name and capped at 200 rows, so an empty or broad term shows at most the first
        // 200 names in alphabetical order.
        _products = await query.OrderBy(p => p.Name).Take(200).ToListAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        // Content and actions are passed as render fragments, so they are rebuilt from the current
        // fields every time this component renders.
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddComponentParameter(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Label", "Ürün ara (ürün adı / kod / barkod)");
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "Margin", Margin.Dense);
        builder.AddComponentParameter(4, "Adornment", Adornment.Start);
        builder.AddComponentParameter(5, "AdornmentIcon", Icons.Material.Filled.Search);
        // Immediate together with a 300 ms debounce makes typing trigger a reload after a short
        // pause, not only when the field loses focus.
        builder.AddComponentParameter(6, "Immediate", true);
        builder.AddComponentParameter(7, "DebounceInterval", 300d);
        builder.AddComponentParameter(8, "AutoFocus", true);
        builder.AddComponentParameter(9, "Value", _term);
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, OnTermChanged));
        builder.CloseComponent();

        builder.OpenComponent<MudTable<Product>>(11);
        builder.AddComponentParameter(12, "Items", _products);
        builder.AddComponentParameter(13, "MultiSelection", true);
        builder.AddComponentParameter(14, "Hover", true);
        builder.AddComponentParameter(15, "Dense", true);
        builder.AddComponentParameter(16, "Elevation", 0);
        builder.AddComponentParameter(17, "Class", "mt-3");
        builder.AddComponentParameter(18, "SelectedItems", _selected);
        builder.AddComponentParameter(19, "SelectedItemsChanged", EventCallback.Factory.Create<HashSet<Product>>(this, value => _selected = value));
        builder.AddComponentParameter(20, "HeaderContent", (RenderFragment)(h =>
        {
            foreach (var title in new[] { "Ürün Adı", "Barkod", "Birim", "Stok" })
            {
                h.OpenComponent<MudTh>(0);
                h.AddComponentParameter(1, "ChildContent", (RenderFragment)(c => c.AddContent(0, title)));
                h.CloseComponent();
            }
        }));
        builder.AddComponentParameter(21, "RowTemplate", (RenderFragment<Product>)(p => r =>
        {
            // Cells follow the header order. A missing barcode shows as "-", and stock uses N3
            // formatting, for example 1234.5 becomes 1,234.500 under an en-US culture.
            foreach (var cell in new[] { p.Name, p.Barcode ?? "-", p.Unit, p.StockQuantity.ToString("N3") })
            {
                r.OpenComponent<MudTd>(0);
                r.AddComponentParameter(1, "ChildContent", (RenderFragment)(c => c.AddContent(0, cell)));
                r.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Vazgeç")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(3);
        builder.AddComponentParameter(4, "Color", Color.Primary);
        builder.AddComponentParameter(5, "Variant", Variant.Filled);
        // Confirm stays disabled until at least one row is ticked, so this button never returns an
        // empty list.
        builder.AddComponentParameter(6, "Disabled", _selected.Count == 0);
        // The result is a List<Product> built from the set, so later changes to _selected do not
        // alter what the caller receives.
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close(DialogResult.Ok(_selected.ToList()))));
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(c => c.AddContent(0, $"Sayıma Ekle ({_selected.Count})")));
        builder.CloseComponent();
    }
}

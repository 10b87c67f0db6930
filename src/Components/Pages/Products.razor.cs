/*
 * Backs the products page. It loads product groups and then a product list filtered by search text
 * and group, and shows at most one expanded row. Products are created and edited through a dialog,
 * products with no sales can be deleted, and a demo catalog can be loaded. The query parameters
 * newBarcode or new open the create dialog once after the first render. Each action that changes
 * data ends in LoadAsync, which also clears the expanded row if its product dropped out of the
 * list.
 */
using MudBlazor;
using IxveRo.Data;
using IxveRo.Models;
using IxveRo.Services.Shop;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace IxveRo.Components.Pages;

public partial class Products
{
    private List<Product> _products = new();
    private List<ProductGroup> _groups = new();
    private string _search = string.Empty;
    /// <summary>
    /// Null means no group filter; LoadAsync adds the group condition only when this has a value.
    /// </summary>
    private int? _groupId;

    [SupplyParameterFromQuery(Name = "newBarcode")]
    public string? NewBarcode { get; set; }

    [SupplyParameterFromQuery(Name = "new")]
    public string? NewFlag { get; set; }

    [Inject] private SalesWarmupService SalesWarmup { get; set; } = default!;

    [Inject] private IDemoCatalogService DemoCatalog { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private PelvaZaDbContext DbContext { get; set; } = default!;

    private bool _demoBusy;
    /// <summary>
    /// Id of the single expanded row, or null for none; filter changes reset it so it never points
    /// into a stale list.
    /// </summary>
    private int? _expandedProductId;

    protected override async Task OnInitializedAsync()
    {
        // Groups are sorted by SortOrder, then Name, the same ordering used after a demo load and
        // after a dialog save.
        _groups = await DbContext.ProductGroups.OrderBy(g => g.SortOrder).ThenBy(g => g.Name).ToListAsync();
        await LoadAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs only on the first render; if both parameters are present, newBarcode takes
        // precedence over new.
        if (firstRender && !string.IsNullOrWhiteSpace(NewBarcode))
        {
            var barcode = NewBarcode.Trim();
            // The barcode is captured before navigating, and replace: true swaps the history entry
            // for the bare /products URL, so going back or refreshing does not reopen the dialog.
            Nav.NavigateTo("/products", forceLoad: false, replace: true);
            await OpenDialog(null, barcode);
            // Changes made in OnAfterRenderAsync do not re-render on their own, and the dialog may
            // have reloaded the list.
            StateHasChanged();
        }
        else if (firstRender && !string.IsNullOrWhiteSpace(NewFlag))
        {
            Nav.NavigateTo("/products", forceLoad: false, replace: true);
            await CreateAsync();
            StateHasChanged();
        }
    }

    private void ToggleAccordion(int productId)
    {
        // Clicking the expanded row collapses it, while clicking another moves the expansion: with
        // 5 expanded, clicking 5 gives null and clicking 7 gives 7.
        _expandedProductId = _expandedProductId == productId ? null : productId;
    }

    private void OnRowClick(TableRowClickEventArgs<Product> args)
    {
        if (args?.Item != null)
        {
            ToggleAccordion(args.Item.Id);
        }
    }

    private string GetRowClass(Product product, int rowNumber)
    {
        return "nx-prod-row" + (_expandedProductId == product.Id ? " nx-prod-row-expanded" : "");
    }

    private async Task OnSearchChanged(string value)
    {
        _search = value ?? string.Empty;
        _expandedProductId = null;
        await LoadAsync();
    }

    private async Task OnGroupChanged(int? groupId)
    {
        _groupId = groupId;
        _expandedProductId = null;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var query = DbContext.Products.AsNoTracking().Include(p => p.Group).AsQueryable();
        if (!string.IsNullOrWhiteSpace(_search))
        {
            // Both sides are lowercased, so the match ignores case: " ELMA " becomes "elma" and
            // matches a name "Elma", a barcode or a product code; null barcodes and codes are
            // skipped.
            var term = _search.Trim().ToLower();
            query = query.Where(p =>
                p.Name.ToLower().Contains(term) ||
                p.Barcode != null && p.Barcode.ToLower().Contains(term) ||
                p.ProductCode != null && p.ProductCode.ToLower().Contains(term));
        }

        if (_groupId.HasValue)
        {
            // When both are set, the group condition is combined with the search condition, so
            // both must match.
            query = query.Where(p => p.ProductGroupId == _groupId);
        }

        _products = await query.OrderBy(p => p.Name).ToListAsync();

        // An expanded product missing from the new results would leave a dangling expansion.
        if (_expandedProductId.HasValue && !_products.Any(p => p.Id == _expandedProductId.Value))
        {
            _expandedProductId = null;
        }
    }

    
    private async Task LoadDemoCatalogAsync()
    {
        // Blocks re-entry while a load runs; the flag is set only after confirmation and always
        // cleared in finally.
        if (_demoBusy)
        {
            return;
        }

        var confirm = await DialogService.ShowMessageBoxAsync(
            "Demo katalog",
            "Demo katalog eklenecek (Manav dahil resimli ürünler). Mevcut ürün, stok, satış, müşteri ve lisans kayıtları silinmez. Aynı demo ürünler tekrar eklenmez; yalnızca demo görselleri güncellenir ve OmniMarket bulutuna gönderilmez.",
            yesText: "Yükle",
            cancelText: "Vazgeç");
        if (confirm != true)
        {
            return;
        }

        _demoBusy = true;
        try
        {
            var result = await DemoCatalog.LoadAsync();
            // Groups are reloaded so the filter and the dialog reflect whatever the demo load left
            // in the database.
            _groups = await DbContext.ProductGroups.OrderBy(g => g.SortOrder).ThenBy(g => g.Name).ToListAsync();
            _expandedProductId = null;
            await LoadAsync();
            // Success is shown when products were added and Info when none were, for example on a
            // repeat load.
            Snackbar.Add(result.Message, result.ProductsAdded > 0 ? Severity.Success : Severity.Info);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Demo katalog yüklenemedi: " + ex.Message, Severity.Error);
        }
        finally
        {
            _demoBusy = false;
        }
    }

    private async Task CreateAsync() => await OpenDialog(null);

    private async Task EditAsync(Product product) => await OpenDialog(product);

    private string Thumb(Product product) => IxveRo.Services.ProductImageStore.DisplayUrl(product.ImagePath);

    private async Task DeleteAsync(Product product)
    {
        // Products referenced by any sale item are refused, and the message suggests making them
        // passive instead.
        var hasSale = await DbContext.SaleItems.AnyAsync(i => i.ProductId == product.Id);
        if (hasSale)
        {
            Snackbar.Add("Bu ürün satışlarda kayıtlı olduğu için silinemez. Ürünü pasif yapabilirsiniz.", Severity.Warning);
            return;
        }

        var confirm = await DialogService.ShowMessageBoxAsync("Ürünü sil", product.Name + " silinsin mi? Bu işlem geri alınamaz.", yesText: "Sil", cancelText: "Vazgeç");
        if (confirm != true)
        {
            return;
        }

        // Re-fetched with tracking because the listed items come from an AsNoTracking query; if
        // the product is already gone, the list is just reloaded.
        var entity = await DbContext.Products.FirstOrDefaultAsync(p => p.Id == product.Id);
        if (entity is null)
        {
            await LoadAsync();
            return;
        }

        // Stock movements are removed in the same SaveChangesAsync as the product.
        var movements = await DbContext.StockMovements.Where(m => m.ProductId == entity.Id).ToListAsync();
        DbContext.StockMovements.RemoveRange(movements);
        IxveRo.Services.ProductImageStore.TryDelete(entity.ImagePath);
        DbContext.Products.Remove(entity);
        await DbContext.SaveChangesAsync();
        // A failure to publish the change is swallowed, so the completed deletion is still
        // reported.
        try { SalesWarmup.PublishCatalogChanged(false); } catch { }
        Snackbar.Add("Ürün silindi.", Severity.Success);
        if (_expandedProductId == product.Id)
            _expandedProductId = null;
        await LoadAsync();
    }

    private void OpenMovements(Product product)
    {
        Nav.NavigateTo($"/products/{product.Id}/movements");
    }
    
    /// <summary>
    /// A null product means create, and the title follows that choice; initialBarcode is passed
    /// trimmed, and only when non-blank.
    /// </summary>
    private async Task OpenDialog(Product? product, string? initialBarcode = null)
    {
        var options = new DialogOptions
        {
            CloseOnEscapeKey = true,
            MaxWidth = MaxWidth.Large,
            FullWidth = true,
            NoHeader = false
        };

        var parameters = new DialogParameters
        {
            { "Groups", _groups }
        };

        if (product is not null)
            parameters.Add("Product", product);

        if (!string.IsNullOrWhiteSpace(initialBarcode))
            parameters.Add("InitialBarcode", initialBarcode.Trim());

        var dialog = await DialogService.ShowAsync<Components.Pages.ProductsComponents.ProductDialog>(
            product is null ? "Yeni Ürün" : "Ürün Düzenle",
            parameters,
            options);

        var result = await dialog.Result;
        // A canceled or null result leaves groups and list untouched; otherwise both are reloaded,
        // since the dialog may have changed either.
        if (result is not null && !result.Canceled)
        {
            _groups = await DbContext.ProductGroups.OrderBy(g => g.SortOrder).ThenBy(g => g.Name).ToListAsync();
            await LoadAsync();
            Snackbar.Add("Ürün kaydedildi.", Severity.Success);
        }
    }
}

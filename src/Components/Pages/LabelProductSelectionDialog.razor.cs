/*
 * A MudBlazor dialog, built by hand in BuildRenderTree, lets the user search products by text and
 * group, tick rows in a paged table, and return the ticked products as the dialog result. Data
 * loads after the first render: groups in SortOrder order, then up to 500 products that match the
 * current search term and group. Each load goes through LoadDataWithLoadingAsync, which shows a
 * spinner overlay only when the load runs past 250 ms. It then goes through RunSerializedAsync,
 * whose one-slot semaphore keeps queries on the shared DbContext from overlapping. The selection
 * set outlives reloads, and Submit returns it as a list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using IxveRo.Data;
using IxveRo.Models;

namespace IxveRo.Components.Pages
{
    /// <summary>
    /// Plain ComponentBase with no markup file, so every element, sequence number and callback is
    /// emitted in code below.
    /// </summary>
    public class LabelProductSelectionDialog : ComponentBase
    {
        /// <summary>
        /// Cascaded by the dialog host and nullable, which is why Cancel and Submit call it through
        /// the null-conditional operator.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
        /// <summary>
        /// One context instance serves both the group query and every product query, so those
        /// queries must not overlap.
        /// </summary>
        [Inject] private PelvaZaDbContext DbContext { get; set; } = default!;

        /// <summary>
        /// Bound to the search field through ValueChanged and read by LoadProductsCore; empty or
        /// whitespace means no text filter.
        /// </summary>
        private string SearchTerm = "";
        private List<ProductGroup> ProductGroups = new();
        private List<Product> AllProducts = new();
        /// <summary>
        /// The table replaces this set on each SelectedItemsChanged, while ClearSelection empties
        /// it in place; reloads leave it untouched.
        /// </summary>
        private HashSet<Product> SelectedProducts = new();
        /// <summary>
        /// Null means every group; the group select sets it and then reloads at once.
        /// </summary>
        private int? SelectedGroupId = null;
        
        // Filtreleme artık DB tarafında yapılıyor, bu parametre istenirse burada tekrar filtrelenebilir veya direkt AllProducts kullanılabilir.
        // Ancak performans için direkt AllProducts dönüyoruz.
        private IEnumerable<Product> FilteredProducts =>
            AllProducts;

        /// <summary>
        /// The root is a MudDialog whose content and action areas are the two render methods below.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderDialogContent);
            builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderDialogActions);
            builder.CloseComponent();
        }

        /// <summary>
        /// Sequence numbers are fixed per source position: overlay 2–12, filters 20–39, table
        /// 40–53, summary 60–71, so the diff stays stable whether or not the overlay is present.
        /// </summary>
        private void RenderDialogContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "position: relative; min-height: 400px;");

            // The overlay is absolutely positioned over the relatively positioned wrapper,
            // covering filters and table while a slow load runs.
            if (_showOverlay)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "style", "position: absolute; inset: 0; background-color: rgba(0, 0, 0, 0.6); z-index: 9999; display: flex; flex-direction: column; align-items: center; justify-content: center; border-radius: 4px;");
                builder.OpenComponent<MudProgressCircular>(4);
                builder.AddAttribute(5, "Color", Color.Primary);
                builder.AddAttribute(6, "Indeterminate", true);
                builder.AddAttribute(7, "Size", Size.Large);
                builder.CloseComponent();
                builder.OpenComponent<MudText>(8);
                builder.AddAttribute(9, "Typo", Typo.body2);
                builder.AddAttribute(10, "Style", "color: white;");
                builder.AddAttribute(11, "Class", "mt-3 fw-bold");
                builder.AddAttribute(12, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(0, "Ürünler yükleniyor...")));
                builder.CloseComponent();
                builder.CloseElement();
            }

            // Arama ve grup filtresi
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "d-flex gap-4 mb-4");

            builder.OpenComponent<MudTextField<string>>(22);
            builder.AddAttribute(23, "Label", "Ürün Ara (Ad, Barkod)");
            builder.AddAttribute(24, "Variant", Variant.Outlined);
            builder.AddAttribute(25, "Margin", Margin.Dense);
            builder.AddAttribute(26, "Adornment", Adornment.Start);
            builder.AddAttribute(27, "AdornmentIcon", Icons.Material.Filled.Search);
            // Immediate makes the field send its value on every input instead of on blur, keeping
            // SearchTerm current for OnSearch.
            builder.AddAttribute(28, "Immediate", true);
            builder.AddAttribute(29, "OnKeyUp", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSearch));
            builder.AddAttribute(30, "Value", SearchTerm);
            builder.AddAttribute(31, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { SearchTerm = value; }));
            builder.CloseComponent();

            builder.OpenComponent<MudSelect<int?>>(32);
            builder.AddAttribute(33, "Label", "Ürün Grubu");
            builder.AddAttribute(34, "Variant", Variant.Outlined);
            builder.AddAttribute(35, "Margin", Margin.Dense);
            builder.AddAttribute(36, "Clearable", true);
            builder.AddAttribute(37, "Value", SelectedGroupId);
            // Clearing the select yields null, which removes the group filter on the reload that
            // follows.
            builder.AddAttribute(38, "ValueChanged", EventCallback.Factory.Create<int?>(this, async (int? value) =>
            {
                SelectedGroupId = value;
                await LoadProducts();
            }));
            builder.AddAttribute(39, "ChildContent", (RenderFragment)(groupBuilder =>
            {
                foreach (var group in ProductGroups)
                {
                    groupBuilder.OpenComponent<MudSelectItem<int?>>(0);
                    // Cast to int? so the item value type matches the MudSelect<int?> it sits in.
                    groupBuilder.AddAttribute(1, "Value", (int?)group.Id);
                    groupBuilder.AddAttribute(2, "ChildContent", (RenderFragment)(itemBuilder => itemBuilder.AddContent(0, group.Name)));
                    groupBuilder.CloseComponent();
                }
            }));
            builder.CloseComponent();

            builder.CloseElement();

            // Ürün tablosu
            builder.OpenComponent<MudTable<Product>>(40);
            builder.AddAttribute(41, "Items", FilteredProducts);
            builder.AddAttribute(42, "MultiSelection", true);
            builder.AddAttribute(43, "Hover", true);
            builder.AddAttribute(44, "Dense", true);
            builder.AddAttribute(45, "Striped", true);
            builder.AddAttribute(46, "Elevation", 0);
            builder.AddAttribute(47, "Outlined", true);
            builder.AddAttribute(48, "Class", "mb-4");
            // Passes the live set, so rows ticked before a reload stay ticked when the same
            // instances reappear.
            builder.AddAttribute(49, "SelectedItems", SelectedProducts);
            builder.AddAttribute(50, "SelectedItemsChanged", EventCallback.Factory.Create<HashSet<Product>>(this, (HashSet<Product> value) => { SelectedProducts = value; }));
            builder.AddAttribute(51, "HeaderContent", (RenderFragment)(headerBuilder =>
            {
                // Header cells step by 2 because AddHeaderCell uses sequence and sequence + 1.
                AddHeaderCell(headerBuilder, 0, "Ürün Adı");
                AddHeaderCell(headerBuilder, 2, "Barkod");
                AddHeaderCell(headerBuilder, 4, "Ürün Grubu");
                AddHeaderCell(headerBuilder, 6, "Satış Fiyatı");
                AddHeaderCell(headerBuilder, 8, "Birim");
            }));
            builder.AddAttribute(52, "RowTemplate", (RenderFragment<Product>)(product => rowBuilder =>
            {
                // Data cells step by 3 because AddDataCell uses sequence, sequence + 1 and
                // sequence + 2.
                AddDataCell(rowBuilder, 0, "Ürün Adı", product.Name);
                AddDataCell(rowBuilder, 3, "Barkod", product.Barcode);
                // Group comes from the Include in LoadProductsCore; a product without a group
                // shows "-".
                AddDataCell(rowBuilder, 6, "Ürün Grubu", product.Group?.Name ?? "-");
                // "C2" formats with the current culture's currency symbol and two decimals.
                AddDataCell(rowBuilder, 9, "Satış Fiyatı", product.SalePrice.ToString("C2"));
                AddDataCell(rowBuilder, 12, "Birim", product.Unit);
            }));
            builder.AddAttribute(53, "PagerContent", (RenderFragment)(pagerBuilder =>
            {
                pagerBuilder.OpenComponent<MudTablePager>(0);
                // Paging runs over the loaded list only, so at most 500 rows can be paged through.
                pagerBuilder.AddAttribute(1, "PageSizeOptions", new int[] { 10, 25, 50, 100 });
                pagerBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            // Seçim özeti
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "d-flex justify-space-between align-center");

            builder.OpenComponent<MudText>(62);
            builder.AddAttribute(63, "Typo", Typo.body2);
            builder.AddAttribute(64, "Color", Color.Secondary);
            builder.AddAttribute(65, "ChildContent", (RenderFragment)(textBuilder =>
            {
                textBuilder.AddContent(0, "Seçilen Ürün Sayısı: ");
                textBuilder.AddContent(1, SelectedProducts.Count);
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(66);
            builder.AddAttribute(67, "Variant", Variant.Text);
            builder.AddAttribute(68, "Color", Color.Error);
            builder.AddAttribute(69, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSelection));
            // Disabled while nothing is selected, as is the submit button below.
            builder.AddAttribute(70, "Disabled", !SelectedProducts.Any());
            builder.AddAttribute(71, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(0, "Seçimleri Temizle")));
            builder.CloseComponent();

            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderDialogActions(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudButton>(0);
            builder.AddAttribute(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(0, "İPTAL")));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(3);
            builder.AddAttribute(4, "Color", Color.Primary);
            builder.AddAttribute(5, "Variant", Variant.Filled);
            builder.AddAttribute(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            // With this guard, Submit can only be clicked when at least one product is selected.
            builder.AddAttribute(7, "Disabled", !SelectedProducts.Any());
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(textBuilder =>
            {
                textBuilder.AddContent(0, "SEÇİLENLERİ EKLE (");
                textBuilder.AddContent(1, SelectedProducts.Count);
                textBuilder.AddContent(2, ")");
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Wraps a title in a MudTh and takes two sequence numbers.
        /// </summary>
        private static void AddHeaderCell(RenderTreeBuilder builder, int sequence, string title)
        {
            builder.OpenComponent<MudTh>(sequence);
            builder.AddAttribute(sequence + 1, "ChildContent", (RenderFragment)(cellBuilder => cellBuilder.AddContent(0, title)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Wraps a value in a MudTd with a DataLabel, which MudTable can show beside the value in
        /// its narrow-screen layout; takes three sequence numbers.
        /// </summary>
        private static void AddDataCell(RenderTreeBuilder builder, int sequence, string label, object? content)
        {
            builder.OpenComponent<MudTd>(sequence);
            builder.AddAttribute(sequence + 1, "DataLabel", label);
            builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(cellBuilder => cellBuilder.AddContent(0, content)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Left empty so the first queries run in OnAfterRenderAsync, after the dialog has been
        /// drawn once.
        /// </summary>
        protected override void OnInitialized()
        {
            // Veriler OnAfterRenderAsync içinde yüklenecek
        }

        /// <summary>
        /// Also acts as a busy flag: a load request that arrives while it is true is dropped, not
        /// queued.
        /// </summary>
        private bool _showOverlay;

        /// <summary>
        /// Runs only once; groups and products load inside one serialized action, so the product
        /// query starts after the group query finishes.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                await LoadDataWithLoadingAsync(async () =>
                {
                    // Grupları yükle
                    // Groups are fetched in SortOrder order, and the select lists them in that
                    // order.
                    ProductGroups = await DbContext.ProductGroups.OrderBy(x => x.SortOrder).ToListAsync();
                    await LoadProductsCore();
                });
            }
        }

        private async Task LoadProducts()
        {
            await LoadDataWithLoadingAsync(LoadProductsCore);
        }

        /// <summary>
        /// Races the load against a 250 ms timer. Load done in 100 ms: WhenAny returns the load
        /// task and one StateHasChanged shows the data. Load takes 800 ms: at 250 ms the overlay is
        /// shown, the load is awaited, and the overlay is hidden at about 800 ms. A request made
        /// during the first 250 ms is not dropped; it waits on the semaphore.
        /// </summary>
        private async Task LoadDataWithLoadingAsync(Func<Task> action)
        {
             // Eğer zaten yükleme yapılıyorsa, yeni bir yükleme başlatma
             if (_showOverlay) return;

             // Yüklemeyi başlat
             Task loadTask = RunSerializedAsync(action);

             // 250ms bekle
             Task delayTask = Task.Delay(250);

             // İlk hangisi biterse
             var completedTask = await Task.WhenAny(loadTask, delayTask);
             
             // The IsCompleted check covers a load that finishes just as the timer wins, so no
             // overlay flashes up.
             if (completedTask == delayTask && !loadTask.IsCompleted)
             {
                 // 250ms geçti ama yükleme hala sürüyor -> Overlay göster
                 _showOverlay = true;
                 StateHasChanged();
                 
                 try 
                 {
                     // Any exception from the load is swallowed here, so the dialog stays open and
                     // shows whatever data it last had.
                     await loadTask;
                 } 
                 catch 
                 {
                     // Hata yutma (Dialog açılırken sorun yaşamamak için)
                 }
                 finally 
                 {
                     // Always runs, so the overlay cannot stay up after a failed load.
                     _showOverlay = false;
                     StateHasChanged();
                 }
             }
             else
             {
                 // Yükleme 250ms içinde bitti, zaten render edilmesi yeterli
                 StateHasChanged();
             }
        }

        /// <summary>
        /// One slot: queued actions run one at a time in the order they acquire it.
        /// </summary>
        private readonly SemaphoreSlim _loadLock = new(1, 1);

        /// <summary>
        /// Release sits in finally so a failing action does not block every later load.
        /// </summary>
        private async Task RunSerializedAsync(Func<Task> action)
        {
            await _loadLock.WaitAsync();
            try
            {
                await action();
            }
            finally
            {
                _loadLock.Release();
            }
        }

        /// <summary>
        /// Rebuilds the query from the current SearchTerm and SelectedGroupId each time, so the
        /// result reflects the latest filter state.
        /// </summary>
        private async Task LoadProductsCore()
        {
            var query = DbContext.Products.Include(x => x.Group).AsQueryable();

            if (!string.IsNullOrWhiteSpace(SearchTerm))
            {
                // Both the term and the product name are lowered before Contains, making the name
                // match case-insensitive; "SOAP" finds "Soap Bar".
                string term = SearchTerm.ToLower();
                query = query.Where(p => p.Name.ToLower().Contains(term) || (p.Barcode != null && p.Barcode.Contains(term)));
            }

            if (SelectedGroupId.HasValue)
            {
                // Without an OrderBy, which 500 rows Take returns is left to the database.
                query = query.Where(p => p.ProductGroupId == SelectedGroupId.Value);
            }

            // Performans için limit koyalım (örn 500)
            // The result replaces the list rather than merging with it. SelectedProducts is kept,
            // so a selection can hold products that the current filter hides.
            AllProducts = await query.Take(500).ToListAsync();
        }

        /// <summary>
        /// Reloads on Enter, when the term has three or more characters, or when it is empty.
        /// Typing "a", "ab" does nothing; "abc" reloads; deleting back to "" reloads the unfiltered
        /// list.
        /// </summary>
        private async Task OnSearch(KeyboardEventArgs e)
        {
            if (e.Key == "Enter" || SearchTerm.Length > 2 || string.IsNullOrEmpty(SearchTerm)) // Arama yapınca veya 2 harften uzunsa
            {
                await LoadProducts();
            }
        }

        private void ClearSelection()
        {
            // Empties the same set the table holds, so the row checkboxes clear on the next
            // render.
            SelectedProducts.Clear();
        }

        private void Cancel()
        {
            // Closes the dialog with a cancelled result and no data.
            MudDialog?.Cancel();
        }

        private void Submit()
        {
            // Returns a list copy of the set, so later changes to SelectedProducts do not reach
            // the caller.
            MudDialog?.Close(DialogResult.Ok(SelectedProducts.ToList()));
        }
    }
}

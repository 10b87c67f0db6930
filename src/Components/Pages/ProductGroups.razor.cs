/*
 * Lists the product groups as cards, ordered by sort order and then by name, and lets the user
 * add, edit or delete them. LoadAsync fills two fields: the group list and a map of product counts
 * keyed by group Id. It runs on first load and again after every saved dialog or delete attempt,
 * replacing both fields wholesale. Adding and editing go through ProductGroupDialog. Deleting
 * happens here, and only for groups that no product references. The render tree is built by hand,
 * and Button and Chip wrap their frames in regions so the same inner sequence numbers can be
 * reused on every call.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using IxveRo.Components.Pages.InventoryComponents;
using IxveRo.Data;
using IxveRo.Models;
using IxveRo.Services.Shop;

namespace IxveRo.Components.Pages;

/// <summary>
/// Ürün grupları: kartlar, Yeni Grup, düzenleme ve silme (ProductGroupDialog ile).
/// </summary>
[Route("/product-groups")]
public class ProductGroups : ComponentBase
{
    /// <summary>
    /// The component holds one context for its lifetime, so LoadAsync awaits its two queries one
    /// after the other. The cards show AsNoTracking copies, so DeleteAsync looks the entity up
    /// again before removing it.
    /// </summary>
    [Inject] private PelvaZaDbContext DbContext { get; set; } = default!;
    [Inject] private SalesWarmupService SalesWarmup { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    private List<ProductGroup> _groups = new();
    /// <summary>
    /// A group with no products has no key here; the card reads it with GetValueOrDefault and shows
    /// 0.
    /// </summary>
    private Dictionary<int, int> _counts = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Ürün Grupları")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-shell pa-4");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-heading mb-3 d-flex justify-space-between align-center flex-wrap gap-2");
        builder.AddMarkupContent(6, "<div><h5 class=\"mud-typography mud-typography-h5 fw-bold\">Ürün Grupları</h5><p class=\"mud-typography mud-typography-body2 mud-secondary-text\">Satış ekranındaki kategorileri yönetin.</p></div>");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "d-flex gap-2");
        // Button takes a Func<Task>, so this synchronous navigation returns a completed task.
        Button(builder, 9, "Ürünler", Icons.Material.Filled.Inventory, Variant.Outlined, () => { Nav.NavigateTo("/products"); return Task.CompletedTask; });
        Button(builder, 10, "Yeni Grup", Icons.Material.Filled.Add, Variant.Filled, () => OpenDialogAsync(null));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "style", "display: grid; grid-template-columns: repeat(auto-fill, minmax(260px, 1fr)); gap: 12px;");
        // The grid element is still rendered when the list is empty; only this message is added
        // inside it.
        if (_groups.Count == 0)
            builder.AddMarkupContent(13, "<p class=\"mud-typography mud-typography-body1 mud-secondary-text\">Henüz ürün grubu yok.</p>");
        foreach (var group in _groups)
        {
            builder.OpenComponent<MudPaper>(14);
            // Keying each card by group Id keeps every MudPaper matched to its own group when a
            // reload reorders or shrinks the list.
            builder.SetKey(group.Id);
            builder.AddComponentParameter(15, "Class", "pa-3 nx-group-card");
            builder.AddComponentParameter(16, "Outlined", true);
            // The lambda captures the foreach variable, which C# creates fresh for each iteration,
            // so each card renders its own group.
            builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(card => BuildCard(card, group)));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildCard(RenderTreeBuilder builder, ProductGroup group)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h6);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(t => t.AddContent(0, group.Name)));
        builder.CloseComponent();
        builder.OpenComponent<MudText>(3);
        builder.AddComponentParameter(4, "Typo", Typo.body2);
        builder.AddComponentParameter(5, "Color", Color.Secondary);
        // For example, SortOrder 3 and five linked products give "Sıra: 3 · 5 ürün"; a group
        // missing from _counts shows 0 ürün.
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(t => t.AddContent(0, $"Sıra: {group.SortOrder} · {_counts.GetValueOrDefault(group.Id)} ürün")));
        builder.CloseComponent();
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "d-flex flex-wrap gap-1 my-2");
        // Each chip has a fixed sequence number (9, 10, 11), so skipping an optional chip does not
        // shift the others during diffing.
        Chip(builder, 9, group.IsActive ? "Aktif" : "Pasif", group.IsActive ? Color.Success : Color.Default);
        if (group.ShowInQuickMenu)
            Chip(builder, 10, "Satış Ekranında", Color.Secondary);
        if (group.ShowProductImages)
            Chip(builder, 11, "Görselli", Color.Primary);
        builder.CloseElement();
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "d-flex gap-2");
        Button(builder, 14, "Düzenle", Icons.Material.Filled.Edit, Variant.Outlined, () => OpenDialogAsync(group));
        Button(builder, 15, "Sil", Icons.Material.Filled.Delete, Variant.Text, () => DeleteAsync(group));
        builder.CloseElement();
    }

    /// <summary>
    /// The region gives each call its own sequence space for frames 0–6. The colour is chosen from
    /// the label text, so only a button labelled "Sil" is drawn in the error colour.
    /// </summary>
    private void Button(RenderTreeBuilder builder, int seq, string text, string icon, Variant variant, Func<Task> onClick)
    {
        builder.OpenRegion(seq);
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", variant);
        builder.AddComponentParameter(2, "Color", text == "Sil" ? Color.Error : Color.Primary);
        builder.AddComponentParameter(3, "StartIcon", icon);
        builder.AddComponentParameter(4, "Style", "text-transform: none;");
        // Because the callback is created with this component as receiver, the page re-renders
        // after the click handler's task completes.
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(t => t.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Static helper with no state; the MudChip is display-only, with no value or click handler.
    /// </summary>
    private static void Chip(RenderTreeBuilder builder, int seq, string text, Color color)
    {
        builder.OpenRegion(seq);
        builder.OpenComponent<MudChip<string>>(0);
        builder.AddComponentParameter(1, "Size", Size.Small);
        builder.AddComponentParameter(2, "Color", color);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(t => t.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Until the queries finish, the page renders with empty lists and briefly shows the "no
    /// groups" message.
    /// </summary>
    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        _groups = await DbContext.ProductGroups.AsNoTracking().OrderBy(g => g.SortOrder).ThenBy(g => g.Name).ToListAsync();
        // Grouping and counting run in the database. Products with a null group are filtered out
        // first, so the non-null Value access is only applied to rows that have a group.
        _counts = await DbContext.Products.Where(p => p.ProductGroupId != null)
            .GroupBy(p => p.ProductGroupId!.Value)
            .ToDictionaryAsync(g => g.Key, g => g.Count());
    }

    /// <summary>
    /// A new group's sort order is one above the current highest: existing orders 1, 2 and 5 give
    /// 6, and an empty list gives DefaultIfEmpty(0) + 1 = 1. Any result that is neither null nor
    /// cancelled is treated as a save, followed by a reload and a success message.
    /// </summary>
    private async Task OpenDialogAsync(ProductGroup? group)
    {
        // A new group is passed with Id 0, which only seeds the next sort order.
        var parameters = new DialogParameters<ProductGroupDialog>
        {
            { x => x.Group, group ?? new ProductGroup { SortOrder = _groups.Select(g => g.SortOrder).DefaultIfEmpty(0).Max() + 1 } }
        };
        var options = new DialogOptions { CloseOnEscapeKey = true, MaxWidth = MaxWidth.Small, FullWidth = true };
        var dialog = await DialogService.ShowAsync<ProductGroupDialog>(group is null ? "Yeni Grup" : "Grubu Düzenle", parameters, options);
        var result = await dialog.Result;
        if (result is null || result.Canceled)
            return;
        await LoadAsync();
        Snackbar.Add("Grup kaydedildi.", Severity.Success);
    }

    /// <summary>
    /// The product check runs before the confirmation box, so the user is never asked to confirm a
    /// delete that would be refused.
    /// </summary>
    private async Task DeleteAsync(ProductGroup group)
    {
        // Products keep their group; a group that still has products is not deleted, it can be
        // made passive instead.
        if (await DbContext.Products.AnyAsync(p => p.ProductGroupId == group.Id))
        {
            Snackbar.Add("Bu grupta ürün olduğu için silinemez. Grubu pasif yapabilirsiniz.", Severity.Warning);
            return;
        }

        var confirm = await DialogService.ShowMessageBoxAsync("Grubu sil", group.Name + " silinsin mi?", yesText: "Sil", cancelText: "Vazgeç");
        // ShowMessageBoxAsync gives a nullable bool, so both "Vazgeç" (false) and closing the box
        // (null) stop the delete.
        if (confirm != true)
            return;

        // FindAsync returns a tracked entity that Remove can use. If the row is already gone it
        // returns null, nothing is removed, and the list is still reloaded.
        var entity = await DbContext.ProductGroups.FindAsync(group.Id);
        if (entity is not null)
        {
            DbContext.ProductGroups.Remove(entity);
            await DbContext.SaveChangesAsync();
            // The catalog-changed notice is published only after SaveChangesAsync succeeds. Any
            // exception from it is swallowed, so the committed delete is still reported as done.
            try { SalesWarmup.PublishCatalogChanged(false); } catch { }
            Snackbar.Add("Grup silindi.", Severity.Success);
        }
        // Runs on both paths, so a group that has already vanished drops out of the cards.
        await LoadAsync();
    }
}

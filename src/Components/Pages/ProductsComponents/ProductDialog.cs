/*
 * Create-or-edit dialog for a product. On init the form model is either a field-by-field copy of
 * the passed product or a new product with defaults. Save either writes it onto the entity the
 * context tracks or adds it as a new row, then signals a catalog change and closes with Ok(true).
 * Picked images are imported to disk at once. So PickImage, ClearImage, Cancel and Save all
 * compare editModel.ImagePath with _originalImage to delete image files that no saved product will
 * point to. Duplicate product codes are checked before saving, and unique-index errors on product
 * code or barcode become user messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Storage;
using MudBlazor;
using IxveRo.Data;
using IxveRo.Models;
using IxveRo.Services;
using IxveRo.Services.Shop;

namespace IxveRo.Components.Pages.ProductsComponents;

public partial class ProductDialog : ComponentBase
{
    /// <summary>
    /// Cascading dialog instance; Cancel and Save end the dialog through it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Parameter] public Product? Product { get; set; }
    /// <summary>Yeni ürün modunda önceden doldurulacak barkod.</summary>
    [Parameter] public string? InitialBarcode { get; set; }
    /// <summary>
    /// OpenAddGroupDialog appends to this same list instance, so a group created here is also
    /// visible to whoever passed the list in.
    /// </summary>
    [Parameter] public List<ProductGroup> Groups { get; set; } = new();

    [Inject] private PelvaZaDbContext DbContext { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private SalesWarmupService SalesWarmup { get; set; } = default!;

    /// <summary>
    /// In edit mode this is a detached copy, so the caller's Product stays unchanged until Save. In
    /// new mode this object itself is the entity added to the context.
    /// </summary>
    private Product editModel = new();
    private MudForm form = default!;
    private bool isValid;
    private string _previewUrl = "images/no-image-icon-4.png";
    /// <summary>
    /// Image path the product had when the dialog opened. Files equal to it are only deleted after
    /// a successful save; any other path in editModel is a freshly imported file that may be
    /// deleted.
    /// </summary>
    private string? _originalImage;

    private bool isEditMode => Product != null;

    // ------------------------------------------------------------------ init

    protected override void OnInitialized()
    {
        if (isEditMode)
        {
            // Copying every field means Cancel leaves the passed Product untouched.
            editModel = new Product
            {
                Id = Product!.Id,
                Barcode = Product.Barcode,
                Name = Product.Name,
                ProductGroupId = Product.ProductGroupId,
                Unit = Product.Unit,
                SalePrice = Product.SalePrice,
                SalePrice2 = Product.SalePrice2,
                SalePrice3 = Product.SalePrice3,
                PurchasePrice = Product.PurchasePrice,
                VatRate = Product.VatRate,
                StockQuantity = Product.StockQuantity,
                IsWeighted = Product.IsWeighted,
                IsAutoWeighing = Product.IsAutoWeighing,
                IsActive = Product.IsActive,
                ShowInQuickMenu = Product.ShowInQuickMenu,
                ImagePath = Product.ImagePath,
                Description = Product.Description,
                Origin = Product.Origin,
                ProductCode = Product.ProductCode,
                NetQuantity = Product.NetQuantity,
                MeasureUnit = Product.MeasureUnit,
                PriceChangedAt = Product.PriceChangedAt,
                CreatedAt = Product.CreatedAt
            };
        }
        else
        {
            // Defaults for a new product: active, counted in "Adet", VAT rate 20.
            editModel.IsActive = true;
            editModel.Unit = "Adet";
            editModel.VatRate = 20;

            // Verilen barkodu yeni ürün kaydına önceden doldur.
            if (!string.IsNullOrWhiteSpace(InitialBarcode))
            {
                editModel.Barcode = InitialBarcode.Trim();
            }
        }

        // Captured after the model is built. A new product therefore starts with a null original
        // image, and nothing gets deleted for it on save.
        _originalImage = editModel.ImagePath;
        _previewUrl = ProductImageStore.DisplayUrl(editModel.ImagePath);
    }

    // ------------------------------------------------------------------ image

    private async Task PickImage()
    {
        try
        {
            var picked = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Ürün görseli seçin",
                FileTypes = FilePickerFileType.Images
            });
            // A dismissed picker returns null and leaves the current image as it is.
            if (picked == null) return;

            // The file is copied into the image store right away and its relative path returned.
            // The catches below turn failures here into messages.
            var relative = await ProductImageStore.ImportAsync(picked);

            // Önceki seçim henüz kaydedilmemiş geçici bir görselse diskte
            // yetim kalmasın - hemen temizle.
            if (!string.Equals(relative, editModel.ImagePath, StringComparison.Ordinal)
                && !string.Equals(editModel.ImagePath, _originalImage, StringComparison.Ordinal))
            {
                // Deletes the previous pick only if it differs from the new path and is not the
                // original. Example: the original is a.jpg; picking b.jpg keeps a.jpg; then
                // picking c.jpg deletes b.jpg, while a.jpg waits for Save.
                ProductImageStore.TryDelete(editModel.ImagePath);
            }

            editModel.ImagePath = relative;
            _previewUrl = ProductImageStore.DisplayUrl(relative);
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException is reported to the user as the 4 MB size limit.
            Snackbar.Add(
                "Görsel 4 MB sınırını aşıyor. Daha küçük bir dosya seçin.",
                Severity.Warning);
        }
        catch
        {
            // Any other failure shows a generic retry message; the model and the preview are left
            // unchanged.
            Snackbar.Add("Görsel seçilemedi. Yeniden deneyin.", Severity.Error);
        }
    }

    /// <summary>
    /// An unsaved new image is removed at once. The original is only deleted by Save, so Cancel can
    /// still keep it.
    /// </summary>
    private void ClearImage()
    {
        // Henüz kaydedilmemiş yeni bir görselse hemen diski temizle; aksi
        // hâlde (eski kayıtlı görsel) Kaydet'te temizlenir.
        if (!string.Equals(editModel.ImagePath, _originalImage, StringComparison.Ordinal))
        {
            ProductImageStore.TryDelete(editModel.ImagePath);
        }

        editModel.ImagePath = null;
        _previewUrl = ProductImageStore.DisplayUrl(null);
    }

    // ------------------------------------------------------------------ form

    private void OnValidChanged(bool valid) => isValid = valid;

    /// <summary>
    /// Only an image imported during this session is deleted; the original file is never touched on
    /// cancel.
    /// </summary>
    private void Cancel()
    {
        // Kaydedilmemiş değişiklikler geri alınıyor; bu düzenlemede eklenen
        // (daha önce eski görselden farklı seçilmiş) görsel yetim kalmasın.
        if (!string.Equals(editModel.ImagePath, _originalImage, StringComparison.Ordinal))
        {
            ProductImageStore.TryDelete(editModel.ImagePath);
        }

        MudDialog.Cancel();
    }

    private async Task OpenAddGroupDialog()
    {
        var options = new DialogOptions
        {
            CloseButton = true,
            MaxWidth = MaxWidth.Small,
            FullWidth = true
        };

        // Waits for the group dialog to close; the new group arrives as the result data.
        var dialog = await DialogService.ShowAsync<GroupDialog>("Yeni Grup Ekle", options);
        var result = await dialog.Result;

        if (!result.Canceled && result.Data is ProductGroup newGroup)
        {
            // Adding the group before setting the id lets the group select show the new entry and
            // mark it as chosen.
            Groups.Add(newGroup);
            editModel.ProductGroupId = newGroup.Id;
            StateHasChanged();
        }
    }

    private static readonly string[] QuickUnits = { "Adet", "Kg", "Lt" };
    private static readonly string[] OriginSuggestions = { "Türkiye", "Almanya", "İtalya" };

    /// <summary>
    /// Recomputed on every render from the current price, net quantity and measure unit.
    /// </summary>
    private string UnitPriceText
        => ProductPricing.FormatUnitPrice(editModel.SalePrice, editModel.NetQuantity, editModel.MeasureUnit);

    private string PriceDateText
        => ProductPricing.FormatPriceDate(editModel.PriceChangedAt);

    /// <summary>
    /// Blank input returns all suggestions. Otherwise it does a current-culture, case-insensitive
    /// substring match, e.g. "man" matches "Almanya".
    /// </summary>
    private Task<IEnumerable<string>> SearchOrigin(string? value, System.Threading.CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Task.FromResult<IEnumerable<string>>(OriginSuggestions);
        }

        var term = value.Trim();
        return Task.FromResult(OriginSuggestions.Where(item =>
            item.Contains(term, StringComparison.CurrentCultureIgnoreCase)));
    }

    /// <summary>
    /// Blank or null gives null; otherwise the value is trimmed and cut to max characters. Example:
    /// "  ABCDE " with max 3 becomes "ABC".
    /// </summary>
    private static string? Clean(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        var trimmed = value.Trim();
        return trimmed.Length > max ? trimmed[..max] : trimmed;
    }

    private async Task Save()
    {
        // Validate runs the field rules first, so IsValid reflects the current values.
        await form.Validate();
        if (!form.IsValid)
        {
            return;
        }

        try
        {
            var productCode = Clean(editModel.ProductCode, 50);
            // Excludes the product being edited, so keeping its own code is not a conflict. A
            // unique-index violation is still caught below if another save races this check.
            if (productCode != null
                && await DbContext.Products.AnyAsync(p => p.ProductCode == productCode && p.Id != editModel.Id))
            {
                Snackbar.Add("Bu ürün kodu başka bir üründe kayıtlı.", Severity.Error);
                return;
            }

            var description = Clean(editModel.Description, 500);
            var origin = Clean(editModel.Origin, 80);
            var measureUnit = Clean(editModel.MeasureUnit, 10);

            // Checked after cleaning, so surrounding spaces are trimmed before the lookup in the
            // allowed set.
            if (measureUnit != null && !ProductPricing.MeasureUnits.Contains(measureUnit))
            {
                Snackbar.Add("Ölçü birimi GR, KG, ML, LT veya Adet olmalıdır.", Severity.Error);
                return;
            }

            if (isEditMode)
            {
                var tracked = await DbContext.Products.FindAsync(editModel.Id);
                if (tracked != null)
                {
                    // Must be computed before the assignments below overwrite the tracked prices.
                    var salePriceChanged =
                        tracked.SalePrice != editModel.SalePrice
                        || tracked.SalePrice2 != editModel.SalePrice2
                        || tracked.SalePrice3 != editModel.SalePrice3;

                    tracked.Barcode = Clean(editModel.Barcode, 50);
                    tracked.ProductCode = productCode;
                    tracked.Name = editModel.Name;
                    tracked.Description = description;
                    tracked.Origin = origin;
                    tracked.ProductGroupId = editModel.ProductGroupId;
                    tracked.Unit = editModel.Unit;
                    tracked.SalePrice = editModel.SalePrice;
                    tracked.SalePrice2 = editModel.SalePrice2;
                    tracked.SalePrice3 = editModel.SalePrice3;
                    tracked.PurchasePrice = editModel.PurchasePrice;
                    tracked.VatRate = editModel.VatRate;
                    tracked.StockQuantity = editModel.StockQuantity;
                    // A non-positive or null net quantity is stored as null.
                    tracked.NetQuantity = editModel.NetQuantity is > 0 ? editModel.NetQuantity : null;
                    tracked.MeasureUnit = measureUnit;
                    tracked.IsWeighted = editModel.IsWeighted;
                    tracked.IsAutoWeighing = editModel.IsAutoWeighing;
                    tracked.IsActive = editModel.IsActive;
                    tracked.ShowInQuickMenu = editModel.ShowInQuickMenu;
                    tracked.ImagePath = Clean(editModel.ImagePath, 500);
                    // UpdatedAt uses UTC, while PriceChangedAt below uses local time.
                    tracked.UpdatedAt = DateTime.UtcNow;

                    if (salePriceChanged)
                    {
                        tracked.PriceChangedAt = DateTime.Now;
                    }
                }
            }
            else
            {
                // In new mode the cleaned values are written onto editModel itself, because that
                // object is the entity being added.
                editModel.Barcode = Clean(editModel.Barcode, 50);
                editModel.ImagePath = Clean(editModel.ImagePath, 500);
                editModel.ProductCode = productCode;
                editModel.Description = description;
                editModel.Origin = origin;
                editModel.MeasureUnit = measureUnit;
                editModel.NetQuantity = editModel.NetQuantity is > 0 ? editModel.NetQuantity : null;
                editModel.CreatedAt = DateTime.UtcNow;
                editModel.PriceChangedAt = DateTime.Now;
                DbContext.Products.Add(editModel);
            }

            // All changes are sent in one SaveChangesAsync. A failure goes to the catch, the
            // dialog stays open and no files are deleted.
            await DbContext.SaveChangesAsync();

            try
            {
                // Runs only after a successful save. Its exceptions are swallowed so the dialog
                // still closes.
                SalesWarmup.PublishCatalogChanged(false);
            }
            catch
            {
                // Önbellek ısıtmama kayıt akışını engellememeli.
            }

            // Kayıt başarıyla tamamlandı; eğer görsel değiştiyse ve eski bir
            // görsel varsa diskten temizle (yetim dosya kalmasın).
            if (!string.Equals(_originalImage, editModel.ImagePath, StringComparison.Ordinal))
            {
                // Deletes the old file only after the database no longer points to it. This covers
                // both a replaced image and a cleared one.
                ProductImageStore.TryDelete(_originalImage);
            }

            // Ok(true) tells the opener that a save happened.
            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (Exception ex)
        {
            // ToString includes inner exceptions, so the database's unique-index name can be found
            // inside the wrapping update exception.
            var message = ex.ToString();
            if (message.Contains("IX_Products_ProductCode"))
            {
                Snackbar.Add("Bu ürün kodu başka bir üründe kayıtlı.", Severity.Error);
                return;
            }

            if (message.Contains("IX_Products_Barcode"))
            {
                Snackbar.Add("Bu barkod başka bir üründe kayıtlı.", Severity.Error);
                return;
            }

            // Any other failure keeps the dialog open with the user's edits intact.
            Snackbar.Add("Ürün kaydedilemedi.", Severity.Error);
        }
    }
}

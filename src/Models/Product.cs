namespace IxveRo.Models;

/// <summary>
/// Ürün kartı (stok, fiyat, etiket ve bulut eşleme alanları).
/// </summary>
public class Product
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>Benzersiz ana barkod.</summary>
    public string? Barcode { get; set; }

    /// <summary>Ek barkodlar, "|a|b|" biçiminde.</summary>
    public string? AlternativeBarcodes { get; set; }

    public string? ProductCode { get; set; }
    public string? Description { get; set; }
    public string? Origin { get; set; }

    /// <summary>Birim fiyat için ölçü birimi (ProductPricing.MeasureUnits).</summary>
    public string? MeasureUnit { get; set; }

    public string Unit { get; set; } = "Adet";

    /// <summary>Ambalajdaki net miktar; birim fiyat hesabında kullanılır.</summary>
    public decimal? NetQuantity { get; set; }

    public DateTime? PriceChangedAt { get; set; }

    public decimal SalePrice { get; set; }
    public decimal? SalePrice2 { get; set; }
    public decimal? SalePrice3 { get; set; }
    public decimal PurchasePrice { get; set; }
    public decimal StockQuantity { get; set; }

    /// <summary>KDV oranı (%).</summary>
    public decimal VatRate { get; set; } = 20;

    public bool IsActive { get; set; } = true;
    public bool IsWeighted { get; set; }
    public bool IsAutoWeighing { get; set; }
    public bool ShowInQuickMenu { get; set; }

    public string? ImagePath { get; set; }

    public int? ProductGroupId { get; set; }
    public ProductGroup? Group { get; set; }

    public string? CloudProductId { get; set; }

    /// <summary>"Pending", "Synced" veya "Failed".</summary>
    public string? CloudSyncStatus { get; set; }

    public DateTime? CloudSyncedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Son katalog anlık görüntüsünün kuşak numarası.</summary>
    public int CatalogSnapshotGen { get; set; }
}

/*
 * Carries the sales screen's product card fields, filled by a projected query, and can turn them
 * back into a Product entity.
 */
using IxveRo.Models;

namespace IxveRo.Services.Shop;

/// <summary>Satış ekranı ürün kartı — tam <see cref="Product"/> satırı yerine hafif DTO.</summary>
public sealed class SalesProductCardDto
{
    public int Id { get; set; }

    public string Name { get; set; } = "";

    public decimal SalePrice { get; set; }

    public decimal VatRate { get; set; }

    public int? ProductGroupId { get; set; }

    public string? ImagePath { get; set; }

    /// <summary>
    /// Display URL derived from ImagePath; ToProduct does not copy it back.
    /// </summary>
    public string? ResolvedImageUrl { get; set; }

    public bool ShowInQuickMenu { get; set; }

    public string? Barcode { get; set; }

    public string? CloudProductId { get; set; }

    public string Unit { get; set; } = "Adet";

    public bool IsWeighted { get; set; }

    public decimal StockQuantity { get; set; }

    /// <summary>
    /// Per-group image switch applied after loading; when it is false, the loader clears the card's
    /// ImagePath.
    /// </summary>
    public bool ShowProductImages { get; set; } = true;

    public string? CloudSyncStatus { get; set; }

    /// <summary>
    /// Builds a new Product with IsActive forced to true; ResolvedImageUrl and ShowProductImages
    /// are not carried over, and other Product members keep their defaults.
    /// </summary>
    public Product ToProduct() => new()
    {
        Id = Id,
        Name = Name,
        SalePrice = SalePrice,
        VatRate = VatRate,
        ProductGroupId = ProductGroupId,
        ImagePath = ImagePath,
        ShowInQuickMenu = ShowInQuickMenu,
        Barcode = Barcode,
        CloudProductId = CloudProductId,
        Unit = Unit,
        IsWeighted = IsWeighted,
        StockQuantity = StockQuantity,
        CloudSyncStatus = CloudSyncStatus,
        IsActive = true
    };
}

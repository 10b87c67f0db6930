namespace IxveRo.Models;

/// <summary>
/// Satış fişi satırı.
/// </summary>
public class SaleItem
{
    public int Id { get; set; }

    public int SaleId { get; set; }
    public Sale Sale { get; set; } = null!;

    public int? ProductId { get; set; }
    public Product? Product { get; set; }

    public string ProductName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TotalPrice { get; set; }

    /// <summary>Satış anındaki KDV oranı; null ise ürünün oranı kullanılır.</summary>
    public decimal? VatRate { get; set; }

    public decimal DiscountAmount { get; set; }
}

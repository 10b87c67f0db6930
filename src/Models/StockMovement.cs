namespace IxveRo.Models;

/// <summary>
/// Ürün stok hareketi (giriş/çıkış, sayım, iptal, iade).
/// </summary>
public class StockMovement
{
    public int Id { get; set; }

    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;

    public bool IsInbound { get; set; }
    public decimal Quantity { get; set; }
    public decimal StockBefore { get; set; }
    public decimal StockAfter { get; set; }

    public string? Note { get; set; }

    /// <summary>Aynı işlemin iki kez yazılmasını engelleyen benzersiz anahtar.</summary>
    public string OperationKey { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

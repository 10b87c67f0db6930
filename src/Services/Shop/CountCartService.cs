/*
 * Holds the in-memory state of a stock count: counted lines with their system quantities, product
 * choices to pick from, an optional draft id and status text. Listeners are notified through
 * Changed whenever Clear or Touch is called.
 */
namespace IxveRo.Services.Shop;

public sealed class CountLine
{
    public int ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public string Unit { get; set; } = "Adet";
    public decimal SystemQty { get; set; }
    public decimal CountedQty { get; set; }
    /// <summary>
    /// Positive for a surplus and negative for a shortage; counted 12 against system 10 gives 2.
    /// </summary>
    public decimal Difference => CountedQty - SystemQty;
}

public sealed class ProductChoice
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public decimal StockQuantity { get; set; }
    public string Unit { get; set; } = "Adet";
}

public sealed class CountCartService
{
    /// <summary>
    /// Callers mutate this list directly, and changes are announced only when Touch is called.
    /// </summary>
    public List<CountLine> Lines { get; } = [];
    public List<ProductChoice> Choices { get; } = [];
    public string? DraftId { get; set; }
    public string StatusText { get; set; } = "Sayım sepeti boş.";
    public int? CurrentProductId { get; set; }

    /// <summary>Arayüzü güncelleme bildirimi.</summary>
    public event Action? Changed;

    /// <summary>Sepeti temizle — Changed event'ini fırlat.</summary>
    public void Clear()
    {
        Lines.Clear();
        Choices.Clear();
        DraftId = null;
        CurrentProductId = null;
        StatusText = "Sayım sepeti boş.";
        Touch();
    }

    /// <summary>Arayüzü güncel tut — UI tarafından çağrılabilir.</summary>
    public void Touch() => Changed?.Invoke();
}

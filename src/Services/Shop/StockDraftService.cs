/*
 * Keeps the in-memory draft for a stock purchase or sale: a cart of lines keyed by product id,
 * plus a current-product selection mirrored from the last line touched. Every mutating method ends
 * by calling Touch, so any Changed handlers see the draft only after all its fields are updated.
 * AddOrIncrement creates or grows a line and syncs Product, Quantity and Barcode to it. The
 * line-edit methods resync Quantity only when the edited line is the selected product.
 * ProductToken advances whenever the selection is replaced or the cart is cleared.
 */
using IxveRo.Models;

namespace IxveRo.Services.Shop;

/// <summary>Alış/Satış ortak taslak durumu; sepette birden fazla ürün desteği.</summary>
public sealed class StockDraftService
{
    /// <summary>
    /// True means stock comes in; StockCartLine.StockAfter adds the quantity when given true and
    /// subtracts it when given false.
    /// </summary>
    public bool Inbound { get; set; } = true;
    public Product? Product { get; set; }
    public decimal Quantity { get; set; }
    public string Barcode { get; set; } = string.Empty;
    /// <summary>İşlem grubuna ait benzersiz anahtar.</summary>
    public string OperationKey { get; set; } = Guid.NewGuid().ToString("N");
    public string? Note { get; set; }
    public string StatusText { get; set; } = "Ürün seçin.";
    /// <summary>
    /// Advances on every replacement, add and clear and is never reset, so observers compare its
    /// values rather than read meaning from them.
    /// </summary>
    public int ProductToken { get; set; }
    public List<StockCartLine> Lines { get; } = [];

    public event Action? Changed;

    public void Touch() => Changed?.Invoke();
    /// <summary>
    /// Selects a product without touching the cart; the token still advances, so choosing the same
    /// product again is noticed.
    /// </summary>
    public void ReplaceProduct(Product product)
    {
        Product = product;
        ProductToken++;
        Touch();
    }

    /// <summary>
    /// Only the draft-level key is renewed; existing lines keep the keys they were created with.
    /// </summary>
    public void NewOperation() => OperationKey = Guid.NewGuid().ToString("N");

    /// <summary>Ürünün ondalıklı miktarla (ağırlık, hacim) işlenip işlenmediği.</summary>
    public static bool IsDecimalUnit(Product product) =>
        product.IsWeighted ||
        (product.Unit ?? string.Empty).Trim().Equals("Kg", StringComparison.OrdinalIgnoreCase) ||
        (product.Unit ?? string.Empty).Trim().Equals("Kilogram", StringComparison.OrdinalIgnoreCase) ||
        (product.Unit ?? string.Empty).Trim().Equals("Lt", StringComparison.OrdinalIgnoreCase) ||
        (product.Unit ?? string.Empty).Trim().Equals("Litre", StringComparison.OrdinalIgnoreCase) ||
        (product.Unit ?? string.Empty).Trim().Equals("Gr", StringComparison.OrdinalIgnoreCase) ||
        (product.Unit ?? string.Empty).Trim().Equals("Ml", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns 1 for every product, so a bare add puts in 1 of the product's unit whether or not
    /// that unit is decimal.
    /// </summary>
    public static decimal DefaultStep(Product product) => IsDecimalUnit(product) ? 1m : 1m;

    /// <summary>
    /// With 0.1, a 1.5 kg line stepped up becomes 1.6; counted items move by 1.
    /// </summary>
    public static decimal AdjustStep(Product product) => IsDecimalUnit(product) ? 0.1m : 1m;

    /// <summary>Sepete ekler veya aynı ürünü miktar artırır.</summary>
    public StockCartLine AddOrIncrement(Product product, decimal? quantity = null)
    {
        // Only a positive quantity is used; null, zero or negative falls back to DefaultStep, so
        // passing -2 still adds 1.
        var step = quantity is > 0 ? quantity.Value : DefaultStep(product);
        // Matching on product id keeps one line per product here, so a repeat scan grows that line
        // instead of adding a row.
        var line = Lines.FirstOrDefault(l => l.ProductId == product.Id);
        if (line is null)
        {
            // A new line snapshots the product; a blank unit becomes Adet and the line gets its
            // own OperationKey, separate from the draft's.
            line = new StockCartLine
            {
                ProductId = product.Id,
                Name = product.Name,
                Barcode = product.Barcode,
                ProductCode = product.ProductCode,
                Unit = string.IsNullOrWhiteSpace(product.Unit) ? "Adet" : product.Unit,
                ImagePath = product.ImagePath,
                StockQuantity = product.StockQuantity,
                Quantity = step,
                IsWeighted = IsDecimalUnit(product),
                OperationKey = Guid.NewGuid().ToString("N")
            };
            Lines.Add(line);
        }
        else
        {
            // Quantities accumulate, so 2 plus a step of 1.5 gives 3.5; a blank incoming unit
            // keeps the line's previous unit.
            line.Quantity += step;
            line.StockQuantity = product.StockQuantity;
            line.Name = product.Name;
            line.Unit = string.IsNullOrWhiteSpace(product.Unit) ? line.Unit : product.Unit;
            line.ImagePath = product.ImagePath;
        }

        // Quantity mirrors the line's running total, not the step just added; a null barcode
        // becomes empty.
        Product = product;
        Quantity = line.Quantity;
        Barcode = product.Barcode ?? string.Empty;
        ProductToken++;
        StatusText = $"{product.Name} sepete eklendi.";
        Touch();
        return line;
    }

    public void SetLineQuantity(int productId, decimal quantity)
    {
        var line = Lines.FirstOrDefault(l => l.ProductId == productId);
        if (line is null)
            return;

        // Clamped at zero; a line left at 0 stays in the cart until RemoveLine deletes it.
        line.Quantity = Math.Max(0, quantity);
        if (Product?.Id == productId)
            Quantity = line.Quantity;
        Touch();
    }

    public void AdjustLineQuantity(int productId, decimal delta)
    {
        var line = Lines.FirstOrDefault(l => l.ProductId == productId);
        if (line is null)
            return;

        // The same clamp applies after the delta, so 0.3 with a delta of -0.5 ends at 0, not -0.2.
        line.Quantity = Math.Max(0, line.Quantity + delta);
        if (Product?.Id == productId)
            Quantity = line.Quantity;
        Touch();
    }

    public void RemoveLine(int productId)
    {
        // Does nothing when no line matches, though Changed is still raised.
        Lines.RemoveAll(l => l.ProductId == productId);
        if (Product?.Id == productId)
        {
            // Both branches give null, so removing the selected product always clears the
            // selection and its quantity.
            Product = Lines.Count > 0 ? null : null;
            Quantity = 0;
        }

        Touch();
    }

    public void ClearCart()
    {
        // Besides emptying the cart, the draft gets a new OperationKey and the token advances, so
        // observers treat it as a fresh draft.
        Lines.Clear();
        Product = null;
        Quantity = 0;
        Note = null;
        Barcode = string.Empty;
        NewOperation();
        ProductToken++;
        StatusText = "Sepet temizlendi.";
        Touch();
    }

    public void RefreshStockSnapshots(IEnumerable<Product> products)
    {
        // ToDictionary throws if two products share an Id; lines whose product is absent are left
        // unchanged.
        var byId = products.ToDictionary(p => p.Id);
        foreach (var line in Lines)
        {
            if (!byId.TryGetValue(line.ProductId, out var product))
                continue;

            line.StockQuantity = product.StockQuantity;
            line.Name = product.Name;
            line.Unit = string.IsNullOrWhiteSpace(product.Unit) ? line.Unit : product.Unit;
            line.ImagePath = product.ImagePath;
            // Stock, name, image and the decimal flag are all refreshed from the current product.
            line.IsWeighted = IsDecimalUnit(product);
        }

        Touch();
    }
}

/// <summary>Taslak sepet satırı.</summary>
public sealed class StockCartLine
{
    public int ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public string? ProductCode { get; set; }
    public string Unit { get; set; } = "Adet";
    public string? ImagePath { get; set; }
    public decimal StockQuantity { get; set; }
    public decimal Quantity { get; set; }
    public bool IsWeighted { get; set; }
    public string OperationKey { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// With stock 10 and quantity 3, inbound gives 13 and outbound 7; outbound can go below zero
    /// since nothing clamps it.
    /// </summary>
    public decimal StockAfter(bool inbound) =>
        inbound ? StockQuantity + Quantity : StockQuantity - Quantity;
}

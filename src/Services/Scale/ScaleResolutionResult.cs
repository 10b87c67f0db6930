/*
 * Holds a resolved scale barcode: a success flag, optional error text, the matched product,
 * quantity, unit and total price, optional weight and amount, and its parse result.
 */
using IxveRo.Models;

namespace IxveRo.Services.Scale;

public class ScaleResolutionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }

    public Product? Product { get; set; }

    public decimal Quantity { get; set; }

    public decimal UnitPrice { get; set; }

    public decimal TotalPrice { get; set; }

    public decimal? WeightKg { get; set; }

    public decimal? AmountTl { get; set; }

    public ScaleParseResult? ParseResult { get; set; }
}

/*
 * Turns a shelf price and the package's net quantity into a price per kilogram, litre or piece,
 * then formats it as a lira string. FormatUnitPrice runs TryUnitPrice and passes its result to
 * FormatTry, and it returns an empty string when no unit price can be worked out. FormatPriceDate
 * is a separate day.month.year date formatter.
 */
using System.Globalization;

namespace IxveRo.Models;

/// <summary>Ürün birim fiyat hesabı.</summary>
public static class ProductPricing
{
    public static readonly string[] MeasureUnits =
        ["GR", "KG", "ML", "LT", "Adet"];

    /// <summary>
    /// Ağırlık: GR/KG; Hacim: ML/LT; Adet.
    /// Çıktı; 1 kg / 1 lt / 1 Adet başına tutar.
    /// </summary>
    public static bool TryUnitPrice(
        decimal salePrice,
        decimal? netQuantity,
        string? measureUnit,
        out decimal amount,
        out string perUnit)
    {
        amount = 0;
        perUnit = "";
        // A missing, zero or negative quantity is rejected here, before any division, so the later
        // cases can never divide by zero.
        if (!netQuantity.HasValue || netQuantity.Value <= 0 || string.IsNullOrWhiteSpace(measureUnit))
            return false;

        var qty = netQuantity.Value;
        // The match is case-sensitive after trimming, so "gr" or "kg" falls through to default and
        // returns false.
        switch (measureUnit.Trim())
        {
            case "GR":
                // Grams are turned into kilograms first: a price of 25 for 500 GR gives 25 / 0.5 =
                // 50 per KG.
                amount = salePrice / (qty / 1000m);
                perUnit = "KG";
                break;
            case "KG":
                amount = salePrice / qty;
                perUnit = "KG";
                break;
            case "ML":
                amount = salePrice / (qty / 1000m);
                perUnit = "LT";
                break;
            case "LT":
                amount = salePrice / qty;
                perUnit = "LT";
                break;
            case "Adet":
                amount = salePrice / qty;
                perUnit = "Adet";
                break;
            default:
                return false;
        }

        // Rounds to two decimals with halves going up in size, so 12.345 becomes 12.35 and -12.345
        // becomes -12.35.
        amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        return true;
    }

    public static string FormatUnitPrice(decimal salePrice, decimal? netQuantity, string? measureUnit)
    {
        if (!TryUnitPrice(salePrice, netQuantity, measureUnit, out var amount, out var perUnit))
            return "";
        return $"{FormatTry(amount)}/{perUnit}";
    }

    public static string FormatPriceDate(DateTime? value)
    {
        if (!value.HasValue) return "";
        return value.Value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    }

    public static string FormatTry(decimal value)
    {
        // The invariant "0.00" format always has a dot and no thousands separator, so parts[1]
        // always exists and 1234.5 becomes "1234,50 ₺".
        var s = value.ToString("0.00", CultureInfo.InvariantCulture);
        var parts = s.Split('.');
        return $"{parts[0]},{parts[1]} ₺";
    }
}

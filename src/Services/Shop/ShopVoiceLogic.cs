using System.Globalization;

namespace IxveRo.Services.Shop;

/// <summary>Sesli satış / stok girişi için ortak sayı ve birim kuralları.</summary>
public static class ShopVoiceLogic
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Formats with the Turkish decimal comma and up to three decimals, dropping trailing zeros:
    /// 2.5 becomes "2,5" and 3 becomes "3".
    /// </summary>
    public static string Qty(decimal value) => value.ToString("0.###", Tr);

    public static bool TryParseQuantity(string text, out decimal quantity)
    {
        quantity = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Inner spaces are removed so speech output such as "1 500" parses as 1500.
        var normalized = text.Trim().Replace(" ", "");
        // The invariant culture is tried only when the Turkish parse fails or gives a negative
        // value; negatives are rejected either way.
        // Without a decimal comma, a dot is read as the decimal point rather than as grouping.
        var trStyles = normalized.Contains(',')
            ? NumberStyles.Number
            : NumberStyles.Number & ~NumberStyles.AllowThousands;
        if (decimal.TryParse(normalized, trStyles, Tr, out quantity) && quantity >= 0)
            return true;

        return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out quantity)
               && quantity >= 0;
    }

    /// <summary>STT çıktısını ürün birimiyle eşleştirilebilir kısa koda çevirir (ör. "Kilo" → kg).</summary>
    public static string? NormalizeUnit(string? unit)
    {
        if (string.IsNullOrWhiteSpace(unit))
            return null;

        // Turkish letters are folded to ASCII so different spellings reach the same alias below.
        var key = unit.Trim().ToLowerInvariant()
            .Replace("ğ", "g")
            .Replace("ı", "i")
            .Replace("ş", "s")
            .Replace("ü", "u")
            .Replace("ö", "o")
            .Replace("ç", "c");

        return key switch
        {
            "adet" or "tane" or "pcs" => "adet",
            "kilo" or "kg" or "kilogram" => "kg",
            "lt" or "litre" or "liter" or "l" => "lt",
            "gram" or "gr" or "g" => "gr",
            "ml" => "ml",
            _ => key
        };
    }

    public static bool UnitsMatch(string? productUnit, string? spokenUnit)
    {
        var expected = NormalizeUnit(spokenUnit);
        // With no spoken unit there is nothing to contradict the product's unit, so any product
        // matches.
        if (expected is null)
            return true;

        var actual = NormalizeUnit(productUnit ?? string.Empty);
        return actual == expected;
    }
}

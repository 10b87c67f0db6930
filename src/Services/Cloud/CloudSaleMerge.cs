/*
 * Helpers for merging cloud sales into local data. They choose a local sale id, map free-text
 * payment types to PaymentMethod through a canonical name, total sales for reports, and store
 * alternative barcodes as a pipe-delimited string that MatchesBarcode searches.
 */
using IxveRo.Models;

namespace IxveRo.Services.Cloud;

public readonly record struct SaleReportRow(decimal TotalAmount, bool IsCancelled, bool IsReturn);

public static class CloudSaleMerge
{
    /// <summary>
    /// An empty cloud id yields "". Otherwise the cloud's local id is kept unless it is blank or
    /// already used; in that case the result is "cloud-" followed by the 32 hex digits of the guid,
    /// without hyphens.
    /// </summary>
    public static string ResolveLocalSaleId(string? cloudLocalSaleId, Guid cloudSaleId, bool localIdAlreadyUsed)
    {
        if (cloudSaleId == Guid.Empty) return "";
        var id = (cloudLocalSaleId ?? "").Trim();
        return id.Length > 0 && !localIdAlreadyUsed ? id : "cloud-" + cloudSaleId.ToString("N");
    }

    /// <summary>
    /// The text is parsed once, in MapPaymentTypeName; "Cash" and any other name fall through to
    /// Cash.
    /// </summary>
    public static PaymentMethod MapPaymentType(string? paymentType) => MapPaymentTypeName(paymentType) switch
    {
        "Card" => PaymentMethod.CreditCard,
        "Credit" => PaymentMethod.CreditAccount,
        "MealVoucher" => PaymentMethod.MealCard,
        "Mixed" => PaymentMethod.Partial,
        _ => PaymentMethod.Cash,
    };

    /// <summary>
    /// The checks are case-insensitive substring tests and the first hit wins. "Karma Kart"
    /// therefore gives Card, and text containing "Kredi" is taken as Card before the Credit check
    /// is reached.
    /// </summary>
    public static string MapPaymentTypeName(string? paymentType)
    {
        var value = (paymentType ?? "").Trim();
        if (value.Length == 0) return "Cash";
        if (ContainsAny(value, "Kart", "Card", "Kredi")) return "Card";
        if (ContainsAny(value, "Veresiye", "Credit", "Açık")) return "Credit";
        if (ContainsAny(value, "Yemek", "Meal")) return "MealVoucher";
        if (ContainsAny(value, "Karma", "Mixed", "Parçalı", "Partial")) return "Mixed";
        return "Cash";
    }

    /// <summary>
    /// Cancelled rows are skipped, and a return subtracts its absolute amount whatever its stored
    /// sign: a sale of 100 plus a return of 30 or -30 totals 70.
    /// </summary>
    public static decimal NetReportTotal(IEnumerable<SaleReportRow> sales)
    {
        decimal total = 0;
        foreach (var sale in sales)
        {
            if (sale.IsCancelled) continue;
            total += sale.IsReturn ? -Math.Abs(sale.TotalAmount) : sale.TotalAmount;
        }
        return total;
    }

    /// <summary>
    /// Pipes at both ends let MatchesBarcode look for "|code|", so a code cannot match part of a
    /// longer one. For example, ["A1", "a1", " ", "B2"] gives "|A1|B2|".
    /// </summary>
    public static string EncodeAlternativeBarcodes(IEnumerable<string?>? barcodes)
    {
        var distinct = (barcodes ?? [])
            .Select(x => (x ?? "").Trim())
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return distinct.Count == 0
            ? ""
            : "|" + string.Join("|", distinct) + "|";
    }

    public static bool MatchesBarcode(string? barcode, string? alternativeBarcodes, string? code)
    {
        var value = (code ?? "").Trim();
        if (value.Length == 0) return false;
        if (string.Equals((barcode ?? "").Trim(), value, StringComparison.OrdinalIgnoreCase))
            return true;
        return (alternativeBarcodes ?? "").IndexOf("|" + value + "|", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool ContainsAny(string value, params string[] tokens) =>
        tokens.Any(t => value.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
}

namespace IxveRo.Services.Cloud;

/// <summary>
/// Gelen ürünü lokal ürünle eşleştirme kuralı. Gelen kimlik boşsa eşleşme yoktur.
/// Önce kararlı kimliğe (CloudProductId) göre aranır; bulunamazsa barkoda göre,
/// ama yalnızca kimliği henüz bağlanmamış ürünler arasında.
/// </summary>
public static class CloudProductMatch
{
    /// <summary>
    /// Returns default when nothing matches. products is enumerated twice, so it must be a
    /// collection that can be read again.
    /// </summary>
    public static T? Find<T>(
        IEnumerable<T> products,
        Guid incomingCloudId,
        string? incomingBarcode,
        Func<T, string?> cloudIdOf,
        Func<T, string?> barcodeOf)
    {
        if (incomingCloudId == Guid.Empty)
            return default;

        // The "D" form is the hyphenated 36-character text that Replace in the quick-menu store
        // also writes. The comparison ignores case, so stored upper-case ids still match.
        var key = incomingCloudId.ToString("D");
        foreach (var product in products)
        {
            if (string.Equals(cloudIdOf(product), key, StringComparison.OrdinalIgnoreCase))
                return product;
        }

        var barcode = (incomingBarcode ?? "").Trim();
        if (barcode.Length == 0)
            return default;

        foreach (var product in products)
        {
            // Products already bound to some cloud id are skipped. A barcode match can then never
            // take over a product linked to a different cloud record.
            if (!string.IsNullOrWhiteSpace(cloudIdOf(product)))
                continue;
            if (string.Equals((barcodeOf(product) ?? "").Trim(), barcode, StringComparison.OrdinalIgnoreCase))
                return product;
        }

        return default;
    }
}

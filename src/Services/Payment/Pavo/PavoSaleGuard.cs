/*
 * Decides whether a sale already produced a fiscal document and helps block a second submission
 * for it. A stored PavoTransactionRecord is matched to an incoming sale by request id, order
 * number or a SHA-256 fingerprint of the request. Phases are classed as in flight, and operation
 * results as completed or open. A remaining amount up to 0.005 counts as paid.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace IxveRo.Services.Payment.Pavo;

/// <summary>
/// Kayıtlı fiscal transaksiyon ile "bu satış için mali belge kesildi mi?" sorusuna cevap verir
/// ve aynı satış için yeni fiş gönderimini bloklamaya yardımcı olur.
/// </summary>
public static class PavoSaleGuard
{
    /// <summary>
    /// User-facing texts; callers choose which one to show.
    /// </summary>
    public const string AlreadyCompletedMessage =
        "Bu satış için mali belge zaten kesildi. Aynı işlem tekrar gönderilmedi.";

    public const string UnknownMessage =
        "Önceki mali işlemin sonucu belirsiz. Cihaz doğrulanmadan yeni fiş gönderilmedi.";

    public const string InFlightMessage =
        "Mali işlem devam ediyor. Yeni fiş gönderilmedi.";

    /// <summary>
    /// Matches case-insensitively. Any other phase, such as "Success", gives false.
    /// </summary>
    public static bool IsInFlightPhase(string phase) =>
        string.Equals(phase, "Sent", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(phase, "Started", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(phase, "PAYMENT", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(phase, "Ambiguous", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(phase, "UNKNOWN", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any one matching key is enough. Blank inputs are skipped, so two blank values never match.
    /// Ids and order numbers compare case-insensitively. The fingerprint compares ordinally, since
    /// Sha256Hex always yields lowercase hex.
    /// </summary>
    public static bool IsSameSale(PavoTransactionRecord txn, string? fiscalRequestId, string orderNo, string fingerprint)
    {
        if (!string.IsNullOrWhiteSpace(fiscalRequestId) &&
            string.Equals(txn.FiscalRequestId, fiscalRequestId, StringComparison.OrdinalIgnoreCase))
            return true;
        if (!string.IsNullOrWhiteSpace(orderNo) &&
            string.Equals(txn.OrderNo, orderNo, StringComparison.OrdinalIgnoreCase))
            return true;
        if (!string.IsNullOrWhiteSpace(fingerprint) &&
            string.Equals(txn.SaleFingerprint, fingerprint, StringComparison.Ordinal))
            return true;
        return false;
    }

    /// <summary>
    /// Needs a successful result with no error, not suspended, and a receipt or invoice number; the
    /// remaining amount is not checked in this overload.
    /// </summary>
    public static bool IsCompletedSale(PavoOperationResult result)
    {
        if (result.HasError || !result.Success)
            return false;

        if (result.IsSuspendedSale == true)
            return false;

        if (!string.IsNullOrWhiteSpace(result.ReceiptNo) || !string.IsNullOrWhiteSpace(result.InvoiceNo))
            return true;

        return false;
    }

    /// <summary>
    /// A null result gives false. ReceiptNo is passed into the invoiceNo parameter of the overload
    /// below.
    /// </summary>
    public static bool IsCompletedSaleForResultCheck(PavoOperationResult? result)
    {
        if (result == null)
            return false;
        return IsCompletedSale(
            result.HasError,
            result.IsSuspendedSale,
            result.RemainingAmount,
            result.SaleNumber,
            result.ReceiptNo);
    }

    /// <summary>
    /// Checks run in order: error, then open sale, then document number, then remaining amount.
    /// Example: not suspended, no number and remaining 0.004 is not open and passes the last check,
    /// so it is complete. With remaining 12.50 and no number the sale is open, so the result is
    /// false.
    /// </summary>
    public static bool IsCompletedSale(
        bool hasError,
        bool? suspended,
        decimal? remaining,
        string? saleNumber,
        string? invoiceNo)
    {
        if (hasError)
            return false;

        if (IsOpenSale(suspended, remaining, invoiceNo))
            return false;

        if (!string.IsNullOrWhiteSpace(invoiceNo))
            return true;

        return !remaining.HasValue || remaining.Value <= 0.005m;
    }

    /// <summary>
    /// Açık/askıda satış.
    /// </summary>
    public static bool IsOpenSale(PavoOperationResult result) =>
        IsOpenSale(result.IsSuspendedSale, result.RemainingAmount,
            FirstNonEmpty(result.ReceiptNo, result.InvoiceNo));

    /// <summary>
    /// A suspended flag decides alone. Otherwise a sale is open only if more than 0.005 remains and
    /// there is no document number. Example: remaining 5 with number "A1" is not open.
    /// </summary>
    public static bool IsOpenSale(bool? suspended, decimal? remaining, string? invoiceNo)
    {
        var remainingPositive = remaining.HasValue && remaining.Value > 0.005m;
        // A suspended sale counts as open even when remaining is 0.
        if (suspended == true)
            return true;
        return remainingPositive && string.IsNullOrWhiteSpace(invoiceNo);
    }

    /// <summary>
    /// Returns the trimmed value, or an empty string when all are blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
                return v!.Trim();
        }
        return string.Empty;
    }

    /// <summary>
    /// Satış tutarları, ödeme tipi ve kalemlerinden SHA-256 parmak izi üretir.
    /// </summary>
    public static string FingerprintFromRequest(PavoReceiptRequest request)
    {
        // Builds "T=total|O=method|", then "name#qty#total;" per item, then "|C=..;K=..;Y=..".
        // Amounts use two invariant decimals. Quantity drops trailing zeros, so 2.500 becomes
        // "2.5". Item order changes the hash.
        var sb = new StringBuilder();
        sb.Append("T=").Append(request.TotalAmount.ToString("0.00", CultureInfo.InvariantCulture)).Append('|');
        sb.Append("O=").Append(request.PaymentMethod ?? "").Append('|');
        foreach (var item in request.Items)
        {
            sb.Append(item.Name ?? "").Append('#');
            sb.Append(item.Quantity.ToString("0.###", CultureInfo.InvariantCulture)).Append('#');
            sb.Append(item.TotalPrice.ToString("0.00", CultureInfo.InvariantCulture)).Append(';');
        }
        sb.Append('|');
        sb.Append("C=").Append(request.CashAmount.ToString("0.00", CultureInfo.InvariantCulture)).Append(';');
        sb.Append("K=").Append(request.CardAmount.ToString("0.00", CultureInfo.InvariantCulture)).Append(';');
        sb.Append("Y=").Append(request.MealAmount.ToString("0.00", CultureInfo.InvariantCulture));
        return Sha256Hex(sb.ToString());
    }

    /// <summary>
    /// Only a stored record in the "Success" phase, matched case-insensitively, is updated. No
    /// record or any other phase leaves the file untouched.
    /// </summary>
    public static void MarkLocalSaveConsumed()
    {
        var txn = PavoRestTransactionStore.Load();
        if (txn == null)
            return;
        if (!string.Equals(txn.Phase, "Success", StringComparison.OrdinalIgnoreCase))
            return;
        txn.LocalSaveConsumed = true;
        PavoRestTransactionStore.Save(txn);
    }

    private static string Sha256Hex(string value)
    {
        // The 32 hash bytes become 64 lowercase hex characters.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        var sb = new StringBuilder(bytes.Length * 2);
        foreach (var b in bytes)
            sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        return sb.ToString();
    }
}

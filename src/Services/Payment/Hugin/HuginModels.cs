/*
 * Data models for exchanges with a fiscal receipt device. HuginReceiptRequest carries the sale's
 * lines and per-tender totals. HuginDeviceStatus and HuginCompleteResult hold what comes back from
 * the device. HuginTransactionRecord tracks one sale's phase and captured payments. Most members
 * are plain settable properties; the only derived members are the status checks on
 * HuginDeviceStatus and the card-payment checks on HuginTransactionRecord.
 */
using System;
using System.Collections.Generic;

namespace IxveRo.Services.Payment.Hugin;

/// <summary>
/// One receipt line. A fresh instance defaults to the name "Ürün", quantity 1, unit "AD" and an
/// integer VAT rate of 20.
/// </summary>
public class HuginReceiptLine
{
    public string Name { get; set; } = "Ürün";
    public decimal Quantity { get; set; } = 1m;
    public string Unit { get; set; } = "AD";
    public int VatRate { get; set; } = 20;
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// LineTotal is stored on its own and is not computed from Quantity and UnitPrice here, so
    /// callers must keep the two consistent.
    /// </summary>
    public decimal LineTotal { get; set; }
}

/// <summary>
/// Sale request sent for a fiscal receipt. OdemeTipi defaults to "NAKIT". NakitToplam, KartToplam
/// and YemekToplam sit beside ToplamTutar and AlinanTutar, and nothing in this class checks that
/// they add up.
/// </summary>
public class HuginReceiptRequest
{
    public string? FiscalRequestId { get; set; }
    public string? SiparisId { get; set; }
    public string OdemeTipi { get; set; } = "NAKIT";
    public decimal NakitToplam { get; set; }
    public decimal KartToplam { get; set; }
    public decimal YemekToplam { get; set; }
    public decimal ToplamTutar { get; set; }
    public decimal AlinanTutar { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new request has zero lines rather than a null list.
    /// </summary>
    public List<HuginReceiptLine> Lines { get; set; } = new();
}

/// <summary>
/// Snapshot of the device state. IsReachable and ActiveDocumentHasEft are false unless set.
/// </summary>
public class HuginDeviceStatus
{
    public string? State { get; set; }
    public string? ActiveDocumentId { get; set; }
    public string? DocumentStatus { get; set; }
    public string? ReceiptNo { get; set; }
    public string? RawJson { get; set; }
    public bool IsReachable { get; set; }
    public bool ActiveDocumentHasEft { get; set; }

    /// <summary>
    /// State DOC veya DocumentStatus DOC / OPEN
    /// </summary>
    public bool IsDoc =>
        string.Equals(State, "DOC", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(DocumentStatus, "DOC", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(DocumentStatus, "OPEN", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A document counts as open if it has a non-blank id or IsDoc holds. Example: ActiveDocumentId
    /// null, State "IDLE" and DocumentStatus "open" make IsDoc true through the case-insensitive
    /// "OPEN" match, so this returns true.
    /// </summary>
    public bool HasOpenDocument =>
        !string.IsNullOrWhiteSpace(ActiveDocumentId) || IsDoc;
}

/// <summary>
/// Outcome of completing a document. The boolean flags are set independently, so several can be
/// true at once. Totals and amounts are kept as nullable strings, not parsed numbers.
/// </summary>
public class HuginCompleteResult
{
    public bool Success { get; set; }
    /// <summary>HTTP/transport statü kodu (200 vb.)</summary>
    public int HttpStatus { get; set; }
    /// <summary>Firmware'den dönen durum (SUCCESS/FAILED/PAYMENT/PARTIAL/RECOVERY)</summary>
    public string? HuginStatus { get; set; }
    public string? DocumentId { get; set; }
    public string? ReceiptNo { get; set; }
    public string? DocumentTotal { get; set; }
    public string? VatTotal { get; set; }
    public string? CashReturn { get; set; }
    public string? EftTransactionId { get; set; }
    public string? EftAmount { get; set; }
    public string? Phase { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public string? RedactedRaw { get; set; }
    public bool TimedOut { get; set; }
    public bool Unreachable { get; set; }
    public bool RecoveryRequired { get; set; }
    public bool PartialContent { get; set; }
    public bool NeedsResume { get; set; }
    public bool StillOpen { get; set; }
    public bool Uncertain { get; set; }
    /// <summary>Kart işlemi reddedildi.</summary>
    public bool CardDeclined { get; set; }
    /// <summary>
    /// Set independently of CardDeclined; this class does not tie the two together.
    /// </summary>
    public bool CanRetryCardOnSameDocument { get; set; }
}

/// <summary>
/// Açık hesap (BA). Ödeme ile karışmaz — tahsilat sonradan.
/// </summary>
public class HuginChargeAccountRequest
{
    /// <summary>
    /// Text fields default to empty strings rather than null.
    /// </summary>
    public string CustomerCode { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public DateTime StatementDate { get; set; }
    public decimal Amount { get; set; }
    public string StatementCode { get; set; } = "";
    public string? CollectionId { get; set; }
    /// <summary>Tahsilat makbuzunda nakit tutarı.</summary>
    public decimal CashAmount { get; set; }
    /// <summary>Tahsilat makbuzunda kart (EFT) tutarı.</summary>
    public decimal CardAmount { get; set; }
    /// <summary>Hesap fişi altı notu (müşteri + cari bakiye).</summary>
    public string? FooterNote { get; set; }
}

/// <summary>
/// One payment recorded against a transaction. HuginTransactionRecord compares Type
/// case-insensitively with "EFT_POS" and "VOUCHER_POS" to tell card payments apart.
/// </summary>
public class HuginCapturedPayment
{
    public string Type { get; set; } = "";
    public decimal Amount { get; set; }
    public string? TransactionId { get; set; }
    public string? AuthorizationCode { get; set; }
    public bool Captured { get; set; }
}

public class HuginTransactionRecord
{
    public string? FiscalRequestId { get; set; }
    public string? SiparisId { get; set; }
    public string? DocumentId { get; set; }
    // "IDLE" | "DOC" | "PAYMENT" | "COMPLETED" | "RECOVERY"
    public string Phase { get; set; } = "IDLE";
    /// <summary>
    /// Set to the UTC time at construction.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public List<HuginCapturedPayment> Payments { get; set; } = new();
    public string? LastHuginStatus { get; set; }
    public int LastHttpStatus { get; set; }
    public string? ReceiptNo { get; set; }
    public bool PaymentUncertain { get; set; }
    /// <summary>
    /// Kart (EFT_POS / VOUCHER_POS) ödemesinin captured=true olduğunu doğrular.
    /// </summary>
    public bool HasCapturedCardPayment
    {
        // Null entries and uncaptured payments are skipped. The first captured EFT_POS or
        // VOUCHER_POS entry returns true, and an empty or null list gives false.
        get
        {
            if (Payments == null) return false;
            foreach (var p in Payments)
            {
                if (p is null) continue;
                if (!p.Captured) continue;
                if (string.Equals(p.Type, "EFT_POS", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(p.Type, "VOUCHER_POS", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }

    /// <summary>Kart ödemesi captured ve auth code mevcut.</summary>
    public bool HasSettledCardPayment
    {
        // Stricter than HasCapturedCardPayment because the card payment also needs a non-blank
        // AuthorizationCode. Example: a single captured "EFT_POS" entry with AuthorizationCode ""
        // counts as captured but not settled.
        get
        {
            if (Payments == null) return false;
            foreach (var p in Payments)
            {
                if (p is null) continue;
                if (!p.Captured) continue;
                if (!string.Equals(p.Type, "EFT_POS", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(p.Type, "VOUCHER_POS", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!string.IsNullOrWhiteSpace(p.AuthorizationCode)) return true;
            }
            return false;
        }
    }
}

/*
 * Plain data shapes for the REST terminal: pairing states, payment mediators listed by the device,
 * sale lines, the stored record of the last fiscal transaction, and rows returned by sale queries.
 * Strings default to empty rather than null except where the type is nullable, so readers can test
 * their length without a null check.
 */
namespace IxveRo.Services.Payment.Pavo;

public enum PavoPairingState
{
    Unknown,
    Paired,
    NotPaired,
    Waiting
}

public sealed class PavoMediatorItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string PaymentTypeId { get; set; } = string.Empty;
}

/// <summary>
/// Satış kalemi. TaxGroupCode boşsa VatRate gönderilir.
/// </summary>
public sealed class PavoReceiptLine
{
    public string Name { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal GrossPrice { get; set; }
    public decimal TotalPrice { get; set; }
    public int VatRate { get; set; }
    public string? TaxGroupCode { get; set; }
    public string? UnitCode { get; set; }
    public string? Barcode { get; set; }
}

/// <summary>
/// pavo-txn.json içinde saklanan son mali işlem.
/// </summary>
public sealed class PavoTransactionRecord
{
    public string OrderNo { get; set; } = string.Empty;
    public string FiscalRequestId { get; set; } = string.Empty;
    public string PaymentMethod { get; set; } = string.Empty;
    /// <summary>
    /// TotalAmount sits beside separate cash, card and meal shares, so a split payment keeps each
    /// of its parts.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public decimal CashAmount { get; set; }
    public decimal CardAmount { get; set; }
    public decimal MealAmount { get; set; }
    public string SaleFingerprint { get; set; } = string.Empty;
    /// <summary>
    /// Phase is free text, not an enum, so stored values are compared as strings.
    /// </summary>
    public string Phase { get; set; } = string.Empty;
    public string SaleNumber { get; set; } = string.Empty;
    public string ReceiptNo { get; set; } = string.Empty;
    public string InvoiceNo { get; set; } = string.Empty;
    public string? LastError { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public bool LocalSaveConsumed { get; set; }
}

/// <summary>
/// One row of a sale query, with Source and Status kept as text beside the receipt, invoice, sale
/// and order numbers.
/// </summary>
public sealed class PavoSaleQueryRow
{
    public string Source { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string ReceiptNo { get; set; } = string.Empty;
    public string InvoiceNo { get; set; } = string.Empty;
    public string SaleNumber { get; set; } = string.Empty;
    public string OrderNo { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

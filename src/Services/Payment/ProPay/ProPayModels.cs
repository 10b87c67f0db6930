/*
 * Data carried around a ProPay device call: the receipt request with its line items, the call
 * result, and a transaction record that tracks a sale's phase and receipt numbers.
 */
namespace IxveRo.Services.Payment.ProPay;

public sealed class ProPayCallResult
{
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Defaults to true. Both factories also set it to true, so only code that sets it directly can
    /// mark a result as not definitive.
    /// </summary>
    public bool Definitive { get; set; } = true;

    public bool RecoveryRequired { get; set; }

    public string Status { get; set; } = string.Empty;

    public string DeviceStatus { get; set; } = string.Empty;

    public string DeviceMessage { get; set; } = string.Empty;

    public string ErrorMessage { get; set; } = string.Empty;

    public string RawResponse { get; set; } = string.Empty;

    public string ReceiptNo { get; set; } = string.Empty;

    public string FiscalReceiptNo { get; set; } = string.Empty;

    public string ZNo { get; set; } = string.Empty;

    public string OrderNo { get; set; } = string.Empty;

    /// <summary>
    /// The message goes into ErrorMessage, and Status defaults to "FAIL" unless the caller passes
    /// another value.
    /// </summary>
    public static ProPayCallResult Fail(string message, string status = "FAIL") =>
        new()
        {
            IsSuccess = false,
            Definitive = true,
            Status = status,
            ErrorMessage = message
        };

    /// <summary>
    /// The message goes into DeviceMessage, not ErrorMessage, and Status is "SUCCESS".
    /// </summary>
    public static ProPayCallResult Ok(string message) =>
        new()
        {
            IsSuccess = true,
            Definitive = true,
            Status = "SUCCESS",
            DeviceMessage = message
        };
}

public sealed class ProPayReceiptItem
{
    public string Name { get; set; } = string.Empty;

    public decimal Quantity { get; set; }

    public decimal UnitPrice { get; set; }

    public decimal TotalPrice { get; set; }

    /// <summary>
    /// Defaults to 1 when the caller does not set it.
    /// </summary>
    public int Department { get; set; } = 1;

    public int VatRate { get; set; }
}

public sealed class ProPayReceiptRequest
{
    public string OrderNo { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to "Nakit".
    /// </summary>
    public string PaymentMethod { get; set; } = "Nakit";

    public decimal TotalAmount { get; set; }

    public decimal CashAmount { get; set; }

    public decimal CardAmount { get; set; }

    public List<ProPayReceiptItem> Items { get; set; } = new();
}

public sealed class ProPayTransactionRecord
{
    public string OrderNo { get; set; } = string.Empty;

    public string PaymentMethod { get; set; } = string.Empty;

    public decimal TotalAmount { get; set; }

    public decimal CashAmount { get; set; }

    public decimal CardAmount { get; set; }

    public string ReceiptNo { get; set; } = string.Empty;

    public string FiscalReceiptNo { get; set; } = string.Empty;

    /// <summary>
    /// Every new record starts at "Started".
    /// </summary>
    public string Phase { get; set; } = "Started";

    /// <summary>
    /// Set when the object is created, in UTC.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    public DateTime? CompletedAtUtc { get; set; }

    public string? LastError { get; set; }
}

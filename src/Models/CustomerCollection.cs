/*
 * Entity for one payment taken from a customer against their account. It records the total, how
 * that total splits into cash and credit card, and the payment type, which defaults to "Nakit". It
 * also keeps the receipt document id and number, who collected the payment, and cloud sync fields:
 * remote payment id, document number, status, sync time and the last error text.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace IxveRo.Models;

/// <summary>
/// Müşteriden alınan tahsilat (cari kapatma) kaydı.
/// </summary>
public class CustomerCollection
{
    [Key]
    public int Id { get; set; }

    [Required, StringLength(80)]
    public string CollectionId { get; set; } = string.Empty;

    public int CustomerId { get; set; }
    public Customer Customer { get; set; } = null!;

    /// <summary>
    /// Date defaults to local time, while CreatedAt uses UTC, so the two can differ by the
    /// machine's time zone offset.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Now;

    /// <summary>
    /// All amount columns are decimal(18,2), so values hold at most 16 integer digits and 2
    /// fractional digits.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    public decimal TotalAmount { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal CashAmount { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal CreditCardAmount { get; set; }

    [Required, StringLength(30)]
    public string PaymentType { get; set; } = "Nakit";

    [StringLength(80)]
    public string? HuginDocumentId { get; set; }

    [StringLength(80)]
    public string? HuginReceiptNo { get; set; }

    [StringLength(64)]
    public string? PersonnelCloudId { get; set; }

    [StringLength(100)]
    public string? CollectedBy { get; set; }

    [StringLength(64)]
    public string? CloudPaymentId { get; set; }

    [StringLength(100)]
    public string? CloudDocumentNo { get; set; }

    [StringLength(20)]
    public string? CloudSyncStatus { get; set; }

    public DateTime? CloudSyncedAt { get; set; }

    [StringLength(500)]
    public string? CloudSyncError { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/*
 * Entity for one customer account movement, holding debit, credit and running balance with a date,
 * movement type, document number and description. Source defaults to "Local", and the cloud
 * movement, payment and document fields plus the sync status link the row to its remote copy.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace IxveRo.Models;

/// <summary>
/// Cari hareketi — borç/alacak/bakiye kaydı.
/// </summary>
public class CustomerMovement
{
    [Key]
    public int Id { get; set; }

    public int CustomerId { get; set; }
    public Customer Customer { get; set; } = null!;

    [StringLength(64)]
    public string? CloudMovementId { get; set; }

    [StringLength(64)]
    public string? CloudPaymentId { get; set; }

    [StringLength(100)]
    public string? CloudDocumentNo { get; set; }

    /// <summary>
    /// Date is local time, while CreatedAt is UTC.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Now;

    [Required, StringLength(50)]
    public string MovementType { get; set; } = string.Empty;

    [StringLength(100)]
    public string? DocumentNo { get; set; }

    [StringLength(500)]
    public string? Description { get; set; }

    /// <summary>
    /// Debit, Credit and Balance are stored as given; nothing in this class computes Balance from
    /// the other two.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    public decimal Debit { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal Credit { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal Balance { get; set; }

    [StringLength(30)]
    public string Source { get; set; } = "Local";

    [StringLength(20)]
    public string? CloudSyncStatus { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

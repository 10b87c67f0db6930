/*
 * Records one finished sale as a persisted entity: totals, tax and discount, payment method with
 * cash and card amounts, cashier and shift, optional customer, cancel and return flags, and its
 * line items. Separate field groups track the sale's cloud sync and a return's cloud sync, each
 * with its own id and status.
 */
using System.ComponentModel.DataAnnotations;

namespace IxveRo.Models;

/// <summary>
/// Kesinleşmiş satış/fiş kaydı.
/// </summary>
public class Sale
{
    public int Id { get; set; }

    /// <summary>Cloud'dan dönen Id.</summary>
    public string? CloudSaleId { get; set; }

    public string? CloudDocumentNo { get; set; }

    public string? CloudSyncStatus { get; set; }

    public DateTime? CloudSyncedAt { get; set; }

    public string? CloudSyncError { get; set; }

    [StringLength(80)]
    public string? LocalSaleId { get; set; }

    [StringLength(80)]
    public string? TenantFirmaId { get; set; }

    public string? HuginDocumentId { get; set; }

    public string? HuginReceiptNo { get; set; }

    /// <summary>Satıcı adı.</summary>
    public string? CashierName { get; set; }

    /// <summary>Personel cloud Id (Kullanicilar[*].Id).</summary>
    public string? PersonnelCloudId { get; set; }

    public DateTime Date { get; set; }

    /// <summary>Vardiya Id'si (Shifts.Id).</summary>
    public int? ShiftId { get; set; }

    /// <summary>Satış toplamı</summary>
    public decimal TotalAmount { get; set; }

    /// <summary>Toplam KDV</summary>
    public decimal TaxAmount { get; set; }

    /// <summary>İndirim toplamı</summary>
    public decimal DiscountTotal { get; set; }

    public PaymentMethod PaymentMethod { get; set; }

    /// <summary>Banka Id'si</summary>
    public int? BankId { get; set; }

    /// <summary>
    /// Nullable, and kept apart from PaymentMethod and TotalAmount; nothing in this class checks
    /// that the cash and card amounts add up to the total.
    /// </summary>
    public decimal? CashAmount { get; set; }

    public decimal? CreditCardAmount { get; set; }

    /// <summary>Müşteri atandıysa</summary>
    public int? CustomerId { get; set; }

    /// <summary>
    /// Navigation to the customer whose key is in CustomerId; both stay null when no customer is
    /// assigned.
    /// </summary>
    public Customer? Customer { get; set; }

    /// <summary>Bu satış iptal edildi mi?</summary>
    public bool IsCancelled { get; set; }

    /// <summary>
    /// Set apart from IsCancelled, so a sale can be flagged as a return without being flagged as
    /// cancelled.
    /// </summary>
    public bool IsReturn { get; set; }

    /// <summary>
    /// Holds the return's cloud id, which is kept apart from CloudSaleId so a return syncs on its
    /// own.
    /// </summary>
    [StringLength(64)]
    public string? CloudReturnId { get; set; }

    [StringLength(20)]
    public string? CloudReturnStatus { get; set; }

    /// <summary>
    /// Starts as an empty list, so line items can be added to a new sale without a null check.
    /// </summary>
    public ICollection<SaleItem> SaleItems { get; set; } = new List<SaleItem>();
}

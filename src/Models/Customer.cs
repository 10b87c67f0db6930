/*
 * Carries a customer account's contact and tax details, balance and credit limit, plus the cloud
 * link and sync fields that CloudSyncSchema adds to the Customers table for older databases.
 */
namespace IxveRo.Models;

/// <summary>
/// Cari (müşteri) kartı.
/// </summary>
public class Customer
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? TaxOffice { get; set; }
    public string? TaxNumber { get; set; }
    public string? CariKodu { get; set; }

    public string? CloudCariId { get; set; }

    public bool IsActive { get; set; } = true;

    /// <summary>Pozitif bakiye: müşteri borçlu.</summary>
    public decimal CurrentBalance { get; set; }

    public decimal CreditLimit { get; set; }

    public string? CloudSyncStatus { get; set; }
    public DateTime? CloudSyncedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

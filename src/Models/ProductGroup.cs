/*
 * Holds one product group as a persisted entity: a key, a required name of at most 100 characters,
 * sort and display flags, and the cloud category id with its sync status and time. A new instance
 * starts active, with product images shown and out of the quick menu.
 */
using System.ComponentModel.DataAnnotations;

namespace IxveRo.Models;

/// <summary>
/// Cloud urun grubu (InvCategory) yerel cache kaydı.
/// </summary>
public class ProductGroup
{
    [System.ComponentModel.DataAnnotations.Key]
    public int Id { get; set; }

    [System.ComponentModel.DataAnnotations.Required]
    [System.ComponentModel.DataAnnotations.StringLength(100)]
    public string Name { get; set; } = string.Empty;

    public int SortOrder { get; set; } = 0;

    public bool IsActive { get; set; } = true;

    /// <summary>Bu grup ürünlerinde resim gösterilsin mi?</summary>
    public bool ShowProductImages { get; set; } = true;

    public bool ShowInQuickMenu { get; set; }

    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Defaults to the UTC time when the object is constructed, unless a value is assigned.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [System.ComponentModel.DataAnnotations.StringLength(64)]
    public string? CloudCategoryId { get; set; }

    [System.ComponentModel.DataAnnotations.StringLength(20)]
    public string? CloudSyncStatus { get; set; }

    public DateTime? CloudSyncedAt { get; set; }
}

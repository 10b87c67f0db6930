using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace IxveRo.Models;

/// <summary>
/// Market tartı (terazi) barkod marka profili. Sadece bu PC'ye aittir.
/// </summary>
public class ScaleBrandSetting
{
    [System.ComponentModel.DataAnnotations.Key]
    public int Id { get; set; }

    /// <summary>Kullanıcıya görünen marka ismi.</summary>
    [System.ComponentModel.DataAnnotations.Required]
    [System.ComponentModel.DataAnnotations.StringLength(100)]
    public string BrandName { get; set; } = string.Empty;

    /// <summary>EAN-13/EAN-8/UPC-A.</summary>
    [System.ComponentModel.DataAnnotations.StringLength(20)]
    public string BarcodeType { get; set; } = "EAN-13";

    /// <summary>Barkodun başlangıcı (terazi etiketinde sabit "29" gibi).</summary>
    [System.ComponentModel.DataAnnotations.Required]
    [System.ComponentModel.DataAnnotations.StringLength(10)]
    public string Prefix { get; set; } = "29";

    /// <summary>Ürün kodu başlangıç indeksi (0-tabanlı).</summary>
    public int ProductCodeStart { get; set; } = 3;

    /// <summary>Ürün kodu uzunluğu (karakter).</summary>
    public int ProductCodeLength { get; set; } = 5;

    /// <summary>Değer (ağırlık/tutar) başlangıç indeksi (0-tabanlı).</summary>
    public int ValueStart { get; set; } = 8;

    /// <summary>Değer uzunluğu (karakter).</summary>
    public int ValueLength { get; set; } = 5;

    /// <summary>Okunan değerin bölüneceği sayı.</summary>
    [Column(TypeName = "decimal(18,4)")]
    public decimal Divisor { get; set; } = 1000m;

    /// <summary>Ağırlık (Weight) mı yoksa tutar (Amount) mı?</summary>
    public ScaleValueType ValueType { get; set; }

    /// <summary>Barkoddaki kontrol basamağı doğrulansın mı?</summary>
    public bool CheckDigitEnabled { get; set; } = true;

    /// <summary>Örnek barkod (marka test için).</summary>
    [System.ComponentModel.DataAnnotations.StringLength(50)]
    public string? SampleBarcode { get; set; }

    /// <summary>
    /// Defaults to false, so a new profile is not applied to scanned barcodes until it is switched
    /// on.
    /// </summary>
    public bool IsActive { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? UpdatedAt { get; set; }
}

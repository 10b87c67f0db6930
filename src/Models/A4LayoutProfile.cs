using System.ComponentModel.DataAnnotations.Schema;

namespace IxveRo.Models;

/// <summary>
/// Etiket baskısı için bir A4 yerleşim şablonu.
///
/// Bilinen ilk şablon: Matbaa A4 Yatay — 80x38 — 15'li (3 sütun × 5
/// satır, etiket 80x38mm, sol kenar 25.5mm, üst 8mm, hücre aralığı
/// yatay 3mm + dikey 1mm).
/// </summary>
public class A4LayoutProfile
{
    /// <summary>
    /// Every value here is fixed by the getters, so only Id and Name can change.
    /// </summary>
    public bool IsLandscape => true;

    public string Id { get; set; } = "shelf-a4-landscape-15";
    public string Name { get; set; } = "Matbaa A4 Yatay — 80x38 — 15'li";

    /// <summary>A4 yatay standart: 3 sütun × 5 satır = 15 etiket/sayfa.</summary>
    public int Columns => ShelfLabelSheet.Columns;
    /// <summary>
    /// Check: 25.5 + 3·80 + 2·3 = 271.5mm, which fits in a page width of 297.
    /// </summary>
    public int Rows => ShelfLabelSheet.Rows;

    /// <summary>Sol kenar boşluğu (mm).</summary>
    public double MarginLeft => ShelfLabelSheet.MarginLeftMm;

    /// <summary>Üst kenar boşluğu (mm).</summary>
    public double MarginTop => ShelfLabelSheet.MarginTopMm;

    /// <summary>Sütun aralığı (mm) — yatay gap, iki etiket arası.</summary>
    public double HorizontalGap => ShelfLabelSheet.HorizontalGapMm;

    /// <summary>Satır aralığı (mm) — dikey gap, iki etiket arası.</summary>
    public double VerticalGap => ShelfLabelSheet.VerticalGapMm;

    /// <summary>Sayfa üzerindeki etiket ebatı. ShelfLabelSheet sabitleriyle
    /// uyumludur (80x38mm).</summary>
    public double LabelWidth => ShelfLabelSheet.LabelWidthMm;
    /// <summary>
    /// Check: 8 + 5·38 + 4·1 = 202mm, which fits in a page height of 210.
    /// </summary>
    public double LabelHeight => ShelfLabelSheet.LabelHeightMm;
}

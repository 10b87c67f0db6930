/*
 * Holds the fixed millimetre geometry of a landscape A4 shelf-label sheet and turns it into length
 * strings ending in "mm". Slot positions come from the margin plus the column or row index times
 * label size plus gap. Inner card sizes subtract the content insets from the label.
 */
using System.Globalization;

namespace IxveRo.Models;

/// <summary>
/// A4 yatay, 15 hücreli (3 sütun x 5 satır), etiket başına 80x38mm raf
/// fişi. Sol kenar boşluğu 25.5mm, üst kenar 8mm, hücreler arası yatay
/// aralık 3mm, dikey aralık 1mm.
/// </summary>
public static class ShelfLabelSheet
{
    public const double PageWidthMm = 297;
    public const double PageHeightMm = 210;
    public const double LabelWidthMm = 80;
    public const double LabelHeightMm = 38;
    public const int Columns = 3;
    public const int Rows = 5;
    public const double HorizontalGapMm = 3;
    public const double VerticalGapMm = 1;
    public const double MarginLeftMm = 25.5;
    public const double MarginTopMm = 8;
    public const double ContentInsetLeftMm = 2;
    public const double ContentInsetRightMm = 2;
    public const double ContentInsetTopMm = 3;
    public const double ContentInsetBottomMm = 3;
    /// <summary>
    /// 80 - 2 - 2 = 76mm wide and 38 - 3 - 3 = 32mm high.
    /// </summary>
    public static double InnerCardWidthMm => LabelWidthMm - ContentInsetLeftMm - ContentInsetRightMm;
    public static double InnerCardHeightMm => LabelHeightMm - ContentInsetTopMm - ContentInsetBottomMm;

    /// <summary>
    /// Scales inset content down to the inner card: 76 / 80 = 0.95 across and 32 / 38 ≈ 0.842 down.
    /// </summary>
    public static double InnerContentScaleX => InnerCardWidthMm / LabelWidthMm;
    public static double InnerContentScaleY => InnerCardHeightMm / LabelHeightMm;

    public static string PageWidth => Mm(PageWidthMm);
    public static string PageHeight => Mm(PageHeightMm);
    public static string LabelWidth => Mm(LabelWidthMm);
    public static string LabelHeight => Mm(LabelHeightMm);

    /// <summary>
    /// Indexes are zero-based: column 2 starts at 25.5 + 2 × 83 = 191.5mm, and SlotTop for row 4
    /// gives 8 + 4 × 39 = 164mm.
    /// </summary>
    public static string SlotLeft(int column) => Mm(MarginLeftMm + column * (LabelWidthMm + HorizontalGapMm));
    public static string SlotTop(int row) => Mm(MarginTopMm + row * (LabelHeightMm + VerticalGapMm));

    /// <summary>
    /// Invariant culture keeps a dot as the decimal mark on any locale; at most three decimals,
    /// with trailing zeros dropped, so 25.5 gives "25.5mm" and 8 gives "8mm".
    /// </summary>
    public static string Mm(double value) => value.ToString("0.###", CultureInfo.InvariantCulture) + "mm";

    /// <summary>
    /// Null is false; otherwise width and height must each be within 0.05 of 80 and 38.
    /// </summary>
    public static bool Matches(LabelTemplate? template)
    {
        return template != null
            && Math.Abs(template.Width - LabelWidthMm) < 0.05
            && Math.Abs(template.Height - LabelHeightMm) < 0.05;
    }
}

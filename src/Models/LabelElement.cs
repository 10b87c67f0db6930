namespace IxveRo.Models;

/// <summary>
/// Etiket şablonundaki tek öğe. Konum ve boyutlar etiket mm'si cinsindendir.
/// </summary>
public class LabelElement
{
    public LabelElementType Type { get; set; }

    /// <summary>Ürün alanı adı; boşsa StaticText sabit yazı olarak basılır.</summary>
    public string FieldName { get; set; } = string.Empty;

    public string StaticText { get; set; } = string.Empty;

    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }

    public string FontFamily { get; set; } = "Arial";
    public double FontSize { get; set; } = 10;

    /// <summary>Fiyatın kuruş kısmının boyutu; 0 ise ayrı boyut yok.</summary>
    public double FractionFontSize { get; set; }

    public bool IsBold { get; set; }
    public bool IsItalic { get; set; }
    public string TextAlign { get; set; } = "left";
    public string Color { get; set; } = "#000000";
    public string BackgroundColor { get; set; } = "transparent";
    public int ZIndex { get; set; }
    public double BorderWidth { get; set; }
    public double BorderRadius { get; set; }
    public string BorderColor { get; set; } = "#000000";

    /// <summary>Derece cinsinden döndürme.</summary>
    public double Rotation { get; set; }

    public string? ImageUrl { get; set; }
}

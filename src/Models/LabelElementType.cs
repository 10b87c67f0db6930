namespace IxveRo.Models;

/// <summary>
/// Etiket öğesi türü. Kayıtlı şablonlarda sayı olarak tutulur; sıra değişmemeli.
/// </summary>
public enum LabelElementType
{
    Text,
    Price,
    Barcode,
    CampaignIcon,
    Image
}

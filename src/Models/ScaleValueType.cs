namespace IxveRo.Models;

/// <summary>
/// Terazi barkodundaki değer: ağırlık ya da tutar.
/// </summary>
public enum ScaleValueType
{
    Weight,
    Amount
}

namespace IxveRo.Models;

/// <summary>
/// POS / banka tanımı.
/// </summary>
public class Bank
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
}

namespace IxveRo.Models;

/// <summary>
/// Yazarkasa markası; adıyla saklanır.
/// </summary>
public enum CashRegisterBrand
{
    Hugin,
    Pavo,
    ProPay,
    Odeal
}

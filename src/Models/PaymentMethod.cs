namespace IxveRo.Models;

/// <summary>
/// Ödeme tipi: Nakit, Kredi Kartı, Parçalı, Veresiye, Yemek Kartı.
/// </summary>
public enum PaymentMethod
{
    Cash,
    CreditCard,
    Partial,
    CreditAccount,
    MealCard
}

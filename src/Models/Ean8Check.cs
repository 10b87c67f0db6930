using System.Text.RegularExpressions;

namespace IxveRo.Models;

/// <summary>
/// EAN-8: ilk 7 hanenin ağırlıklı toplamından mod-10 kontrol hanesi.
/// Ağırlıklar sağdan sola 3,1,3,1…'dir (EAN-13'ün tersi 1,3 ile başlar).
/// </summary>
public static class Ean8Check
{
    public static bool IsValid(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var d = Regex.Replace(value, @"[^\d]", "");
        if (d.Length != 8) return false;
        int sum = 0;
        for (int i = 0; i < 7; i++)
        {
            int n = d[i] - '0';
            // Here even indices carry weight 3, which is the reverse of EAN-13 because the code
            // has 8 digits.
            sum += (i % 2 == 0) ? n * 3 : n;
        }
        // Example: 9638507 gives sum 3·9+6+3·3+8+3·5+0+3·7=86, so the check digit is 4.
        var check = (10 - sum % 10) % 10;
        return check == d[7] - '0';
    }
}

/*
 * Checks an EAN-13 code after removing every non-digit character.
 */
using System.Text.RegularExpressions;

namespace IxveRo.Models;

/// <summary>EAN-13: ilk 12 hanenin ağırlıklı toplamından mod-10 kontrol hanesi.</summary>
public static class Ean13Check
{
    public static bool IsValid(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var d = Regex.Replace(value, @"[^\d]", "");
        if (d.Length != 13) return false;
        int sum = 0;
        for (int i = 0; i < 12; i++)
        {
            int n = d[i] - '0';
            sum += (i % 2 == 0) ? n : n * 3;
        }
        // Example: a weighted sum of 89 gives (10 - 9) % 10 = 1; the outer mod turns a sum ending
        // in 0 into check digit 0 rather than 10.
        var check = (10 - sum % 10) % 10;
        return check == d[12] - '0';
    }
}

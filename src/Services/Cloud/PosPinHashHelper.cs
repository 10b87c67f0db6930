/*
 * Hashes a PIN as the Base64 text of the SHA-256 of its trimmed UTF-8 bytes and checks a PIN
 * against a stored hash, so " 1234 " and "1234" match; blank input gives null or false.
 */
using System.Security.Cryptography;
using System.Text;

namespace IxveRo.Services.Cloud;

/// <summary>SHA256 + Base64.</summary>
public static class PosPinHashHelper
{
    public static string? ComputeHash(string? pin)
    {
        if (string.IsNullOrWhiteSpace(pin))
            return null;
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(pin.Trim()));
        return Convert.ToBase64String(bytes);
    }

    public static bool VerifyPin(string? pin, string? storedHash)
    {
        if (string.IsNullOrWhiteSpace(pin) || string.IsNullOrWhiteSpace(storedHash))
            return false;
        var computed = ComputeHash(pin);
        return string.Equals(computed, storedHash.Trim(), StringComparison.Ordinal);
    }
}

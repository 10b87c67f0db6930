/*
 * Checks and normalizes the administrator e-mail entered during activation, and holds the related
 * limits, default cashier name and PIN, and user-facing messages. Normalize trims, lower-cases and
 * caps the value. IsValid and TryNormalize both validate that normalized form.
 */
using System.Net.Mail;

namespace IxveRo.Services.Activation;

public static class ActivationAdminEmail
{
    public const int MaxLength = 100;
    public const string DisplayName = "Kasiyer 1";
    public const string DefaultPin = "1234";
    public const string DuplicateMessage =
        "Bu e-posta adresi sistemde zaten kayıtlı. Lütfen farklı bir e-posta adresi kullanın.";
    public const string InvalidMessage =
        "Lütfen geçerli bir yönetici e-posta adresi girin. Örn: yonetici@isletme.com";

    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var trimmed = value.Trim().ToLowerInvariant();
        return trimmed.Length <= MaxLength ? trimmed : trimmed[..MaxLength];
    }

    /// <summary>RFC 5321 sınırlarında geçerli e-posta doğrular (API ile uyumlu, maks 100 karakter).</summary>
    public static bool IsValid(string? value)
    {
        var normalized = Normalize(value);
        if (string.IsNullOrWhiteSpace(normalized) || normalized.Contains(' ', StringComparison.Ordinal))
            return false;

        try
        {
            var address = new MailAddress(normalized);
            // Requiring the parsed Address to equal the input rejects forms that MailAddress
            // accepts but that are not a bare address, such as a display name with angle brackets.
            // The extra checks require at least one dot anywhere in the value and forbid a dot at
            // either end.
            return address.Address == normalized
                && normalized.Contains('.', StringComparison.Ordinal)
                && !normalized.StartsWith('.')
                && !normalized.EndsWith('.');
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static bool TryNormalize(string? value, out string email)
    {
        // Normalize is idempotent, so validating the already-normalized value gives the same
        // answer as validating the raw input.
        email = Normalize(value);
        if (!IsValid(email))
        {
            email = string.Empty;
            return false;
        }

        return true;
    }
}

/*
 * Defines the JSON shapes exchanged with the cloud license API, plus the phone-number helpers used
 * by the activation form. The response classes are read with System.Text.Json. Numeric identifiers
 * that the server may send as strings get number handling or a converter. ActivationPhoneDigits
 * reduces any typed phone to an 11-digit form starting with 0. Its formatting, validation and
 * local-part helpers all build on that one normalization.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using IxveRo.Services.Cloud;

namespace IxveRo.Services.Activation;

public class CloudActivationResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string LicenseKey { get; set; } = string.Empty;
    public string LicenseToken { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string DeviceSerial { get; set; } = string.Empty;
    public DateTime StartDateUtc { get; set; }
    public DateTime ValidUntilUtc { get; set; }
    public string? Code { get; set; }
    public AddonFlags? Addons { get; set; }
    public int? MusteriId { get; set; }
    /// <summary>
    /// AllowReadingFromString lets the firm id arrive either as a JSON number or as a quoted number
    /// such as "42".
    /// </summary>
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int? OmniMarketFirmaId { get; set; }
    /// <summary>
    /// The tenant id is kept as a string and read through OmniCloudBinding.StringOrNumberConverter
    /// rather than the default string handling.
    /// </summary>
    [JsonConverter(typeof(OmniCloudBinding.StringOrNumberConverter))]
    public string? OmniMarketTenantId { get; set; }
    public string? OmniMarketApiUrl { get; set; }
    public string? OmniMarketPanelUrl { get; set; }
    public string? OmniMarketApiKey { get; set; }
    public string? OmniMarketDeviceCode { get; set; }
    public string? CloudAdminUsername { get; set; }
    public string? DefaultCashierUsername { get; set; }
    public string? DefaultCashierPin { get; set; }
    public string? Asama { get; set; }
}

public class CloudVerifyLicenseRequest
{
    public string CihazSeriNo { get; set; } = string.Empty;
    public string? DonanimSeriNo { get; set; }
    public string LicenseKey { get; set; } = string.Empty;
    public string? LicenseToken { get; set; }
    public string? AppVersion { get; set; }
    public int? AppVersionCode { get; set; }
}

public class CloudVerifyLicenseResponse
{
    public bool Success { get; set; }
    public bool IsValid { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime ValidUntilUtc { get; set; }
    public DateTime ServerTimeUtc { get; set; }
    public string LicenseKey { get; set; } = string.Empty;
    public string LicenseToken { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string? DeviceSerial { get; set; }
    public string? Code { get; set; }
    public AddonFlags? Addons { get; set; }
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int? OmniMarketFirmaId { get; set; }
    [JsonConverter(typeof(OmniCloudBinding.StringOrNumberConverter))]
    public string? OmniMarketTenantId { get; set; }
    public string? OmniMarketApiUrl { get; set; }
    public string? OmniMarketPanelUrl { get; set; }
    public string? OmniMarketApiKey { get; set; }
    public string? OmniMarketDeviceCode { get; set; }
}

public static class ActivationPhoneDigits
{
    public const string DefaultPlaceholder = "0 555 1234567";
    public const string LocalPlaceholder = "0 555 1234567";
    public const string PrefixDisplay = "+90";
    public const int LocalLength = 10;

    public static string NormalizeDigits(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        // A country-prefixed number is rewritten to the leading-zero form, and a bare 10-digit
        // mobile number starting with 5 gets a leading 0. For example, "+90 555 123 45 67" yields
        // digits "905551234567" (12 digits), which becomes "05551234567". "5551234567" becomes the
        // same value.
        if (digits.StartsWith("90", StringComparison.Ordinal) && digits.Length >= 12)
            digits = "0" + digits[2..];
        else if (digits.Length == LocalLength && digits.StartsWith("5", StringComparison.Ordinal))
            digits = "0" + digits;
        // The result is capped at 11 digits, so extra typed digits are dropped from the end.
        if (digits.Length > 11) digits = digits[..11];
        return digits;
    }

    /// <summary>
    /// Groups the digits as 4-3-2-rest and tolerates partial input while the user types.
    /// "05551234567" becomes "0555 123 45 67", and "055512" becomes "0555 12".
    /// </summary>
    public static string FormatTurkishPhone(string? phone)
    {
        var normalized = NormalizeDigits(phone);
        if (string.IsNullOrEmpty(normalized))
            return string.Empty;
        if (normalized.Length <= 4)
            return normalized;
        if (normalized.Length <= 7)
            return normalized[..4] + " " + normalized[4..];
        if (normalized.Length <= 9)
            return $"{normalized[..4]} {normalized[4..7]} {normalized[7..]}";
        return $"{normalized[..4]} {normalized[4..7]} {normalized[7..9]} {normalized[9..]}";
    }

    /// <summary>
    /// The API receives the same spaced grouping shown on screen, not bare digits.
    /// </summary>
    public static string ComposeApiPhone(string? phone) => FormatTurkishPhone(phone);

    /// <summary>
    /// A number is valid only when normalization produces exactly 11 digits starting with 0, so
    /// "5551234567" and "+905551234567" are both valid.
    /// </summary>
    public static bool IsValidTurkishPhone(string? phone)
    {
        var digits = NormalizeDigits(phone);
        return digits.Length == 11 && digits.StartsWith("0", StringComparison.Ordinal);
    }

    /// <summary>
    /// Drops the leading 0 from the normalized form, so "0555 123 45 67" becomes "5551234567"; a
    /// value without that 0 is returned as normalized.
    /// </summary>
    public static string ExtractLocal10(string? raw)
    {
        var digits = NormalizeDigits(raw);
        if (digits.StartsWith("0", StringComparison.Ordinal) && digits.Length >= 1)
            return digits[1..];
        return digits;
    }

    public static string FormatLocalDisplay(string? phone) => FormatTurkishPhone(phone);
}

/// <summary>
/// DeviceAddonService reads only Success and Addons from this response.
/// </summary>
public class DeviceAddonSyncResponse
{
    public bool Success { get; set; }
    public string? DeviceId { get; set; }
    public string? CustomerName { get; set; }
    public bool LicenseValid { get; set; }
    public AddonFlags? Addons { get; set; }
    public bool TrialActive { get; set; }
    public DateTime? TrialExpiresUtc { get; set; }
    public double RemainingHours { get; set; }
    public int TokenBalance { get; set; }
}

public class AddonFlags
{
    public bool MelvotroAi { get; set; }
    public bool WhatsApp { get; set; }
}

/*
 * Holds the data contracts of the license service: activation outcomes, validation status, the
 * startup route and the service interface. ResolveStartupUiGateAsync and RecheckAuthoritativeAsync
 * return a LicenseStartupDecision that pairs a route with the validation status. The interface
 * also exposes the stored customer and license data that other services read, such as
 * DeviceAddonService reading the serial, key and cloud URL.
 */
namespace IxveRo.Services.Activation;

public class ActivationResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string LicenseKey { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string DeviceSerial { get; set; } = string.Empty;
    public string DeviceCode { get; set; } = string.Empty;
    public DateTime? ValidUntilUtc { get; set; }
    public int? MusteriId { get; set; }
    public int? OmniMarketFirmaId { get; set; }
    public int? OmniMarketTenantId { get; set; }
    public string? OmniMarketApiUrl { get; set; }
    public string? OmniMarketPanelUrl { get; set; }
    public string? OmniMarketApiKey { get; set; }
    /// <summary>
    /// The cashier name and PIN default to the ActivationAdminEmail constants, so a result that
    /// never sets them still carries usable login defaults.
    /// </summary>
    public string DefaultCashierUsername { get; set; } = ActivationAdminEmail.DisplayName;
    public string DefaultCashierPin { get; set; } = ActivationAdminEmail.DefaultPin;
    public string? CloudAdminUsername { get; set; }
    public bool CloudConnected { get; set; }
    public string CloudConnectionStatus { get; set; } = "Bağlandı";
    public string CloudPanelUrl { get; set; } = string.Empty;
    public int HttpStatus { get; set; }
    public string? ServerCode { get; set; }
    /// <summary>
    /// These flags separate "the server says the record does not exist" from connection failures
    /// and timeouts. This matches the distinction LicenseGatePolicy draws when it picks between
    /// re-activation and offline handling.
    /// </summary>
    public bool RecordNotFound { get; set; }
    public bool ConnectionFailed { get; set; }
    public bool TimedOut { get; set; }
}

public class LicenseValidationResult
{
    public bool IsValid { get; set; }
    public string Status { get; set; } = "Bilinmiyor";
    public string Message { get; set; } = string.Empty;
    public DateTime? ValidUntilUtc { get; set; }
    public bool IsOfflineGrace { get; set; }
    public bool IsClockTampered { get; set; }
    public bool RecordNotFound { get; set; }
    public bool ConnectionFailed { get; set; }
    public bool TimedOut { get; set; }
    public string? ServerCode { get; set; }
}

/// <summary>
/// LicenseGatePolicy's routing methods return these screens: the activation form, the cashier login
/// or the expired-license screen.
/// </summary>
public enum LicenseStartupRoute
{
    Activation,
    CashierLogin,
    LicenseExpired
}

public class LicenseStartupDecision
{
    public LicenseStartupRoute Route { get; set; }
    public LicenseValidationResult Status { get; set; } = new();
    public string Message { get; set; } = string.Empty;
    public bool UsedOfflineGrace { get; set; }
}

/// <summary>
/// Callers must check IsActivatedAsync before relying on GetLicenseKey or GetCustomerName, which
/// return nullable values; DeviceAddonService also treats a blank serial or key as not usable.
/// </summary>
public interface ILicenseService
{
    Task<LicenseStartupDecision> ResolveStartupUiGateAsync();
    Task<LicenseStartupDecision> RecheckAuthoritativeAsync();
    Task<ActivationResult> ActivateAsync(string customerName, string companyName, string email, string phone, string address);
    Task<(ActivationResult Result, LicenseStartupRoute Route)> RestoreAsync();
    string GetCloudUrl();
    Task<string> GetDeviceSerialAsync();
    Task<bool> IsActivatedAsync();
    string? GetLicenseKey();
    string? GetCustomerName();
    string GetCompanyName();
    string GetCustomerEmail();
    string GetCustomerPhone();
    string GetCustomerAddress();
    DateTime? GetLicenseExpirationDate();
    void ApplyServerValidUntil(DateTime utc);
}

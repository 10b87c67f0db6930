/*
 * Stores the global on/off flag and the active brand, plus one configuration per brand. A
 * sensitive secret is saved beside a config but read back separately by brand.
 */
using IxveRo.Models;

namespace IxveRo.Services.Payment;

public interface ICashRegisterService
{
    Task<CashRegisterMasterSettings> GetMasterSettingsAsync();
    Task SaveMasterSettingsAsync(bool isEnabled, CashRegisterBrand activeBrand);
    Task<bool> SetEnabledAsync(bool enabled);
    Task<bool> SetActiveBrandAsync(CashRegisterBrand brand);
    Task<CashRegisterConfig> GetConfigAsync(CashRegisterBrand brand);
    Task SaveConfigAsync(CashRegisterConfig config, string? sensitiveSecret = null);
    Task<string?> GetSensitiveSecretAsync(CashRegisterBrand brand);
}

/*
 * Manages scale barcode settings per brand, with one marked active, and turns a scale barcode into
 * parsed values or a matched product through a setting, which is optional when resolving. EAN-13
 * helpers check the check digit, compute it from twelve digits, and draw the code as SVG, 240 by
 * 70 by default.
 */
using IxveRo.Models;

namespace IxveRo.Services.Scale;

public interface IScaleBarcodeService
{
    Task<List<ScaleBrandSetting>> GetAllSettingsAsync(CancellationToken ct = default);
    Task<ScaleBrandSetting?> GetActiveSettingAsync(CancellationToken ct = default);
    Task<ScaleBrandSetting?> GetByIdAsync(int id, CancellationToken ct = default);
    Task SaveSettingAsync(ScaleBrandSetting setting, CancellationToken ct = default);
    Task DeleteSettingAsync(int id, CancellationToken ct = default);
    Task SetActiveBrandAsync(int id, CancellationToken ct = default);
    ScaleParseResult ParseBarcode(string? barcode, ScaleBrandSetting setting);
    Task<ScaleResolutionResult> ResolveProductAsync(string? barcode, ScaleBrandSetting? setting = null, CancellationToken ct = default);
    bool ValidateEan13CheckDigit(string? barcode);
    char CalculateEan13CheckDigit(string? barcode12);
    string GenerateEan13Svg(string? barcode, int width = 240, int height = 70);
}

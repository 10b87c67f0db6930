/*
 * Keeps scale brand settings in the database, parses weighed-goods barcodes with them, matches the
 * result to a product and draws EAN-13 barcodes as SVG. Each database method opens its own service
 * scope and context, so no tracked entity outlives a call. Only the active setting is cached, in
 * instance fields loaded under a semaphore and cleared after each successful save, delete or
 * activation. ResolveProductAsync runs the chain: it takes the given or active setting, calls
 * ParseBarcode for the field positions and check digit, then queries active products and turns the
 * parsed value into quantity and price.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using IxveRo.Data;
using IxveRo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxveRo.Services.Scale
{
    public class ScaleBarcodeService : IScaleBarcodeService
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<ScaleBarcodeService> _logger;

        // EAN-13 L-code (Odd parity) / G-code (Even parity) / R-code character mapping
        private static readonly string[] LeftA = new[] { "0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011" };
        private static readonly string[] LeftB = new[] { "0100111", "0110011", "0011011", "0100001", "0011101", "0111001", "0000101", "0010001", "0001001", "0010111" };
        private static readonly string[] RightC = new[] { "1110010", "1100110", "1101100", "1000010", "1011100", "1001110", "1010000", "1000100", "1001000", "1110100" };
        /// <summary>
        /// Indexed by the first digit, which gets no bars of its own. For each of the six left
        /// digits, 'A' takes LeftA and 'B' takes LeftB, so the first digit is carried only by that
        /// mix.
        /// </summary>
        private static readonly string[] Parity = new[] { "AAAAAA", "AABABB", "AABBAB", "AABBBA", "ABAABB", "ABBAAB", "ABBBAA", "ABABAB", "ABABBA", "ABBABA" };

        public ScaleBarcodeService(
            IServiceScopeFactory scopeFactory,
            ILogger<ScaleBarcodeService> logger)
        {
            _scopeFactory = scopeFactory;
            _logger = logger;
        }

        // ─── CRUD & CACHING ───
        public async Task<List<ScaleBrandSetting>> GetAllSettingsAsync(CancellationToken ct = default)
        {
            // Descending order on a bool puts active settings first, then ties sort by name.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
            return await db.ScaleBrandSettings.AsNoTracking()
                .OrderByDescending(s => s.IsActive)
                .ThenBy(s => s.BrandName)
                .ToListAsync(ct);
        }

        /// <summary>
        /// The fast path needs a non-null setting as well as _cacheLoaded. When no setting is
        /// active, the database is therefore queried on every call.
        /// </summary>
        private ScaleBrandSetting? _cachedActiveSetting;
        private bool _cacheLoaded;
        private readonly SemaphoreSlim _cacheLock = new(1, 1);

        public async Task<ScaleBrandSetting?> GetActiveSettingAsync(CancellationToken ct = default)
        {
            if (_cacheLoaded && _cachedActiveSetting != null)
                return _cachedActiveSetting;

            // The check is repeated under the lock because another caller may have filled the
            // cache while this one waited.
            await _cacheLock.WaitAsync(ct);
            try
            {
                if (_cacheLoaded && _cachedActiveSetting != null)
                    return _cachedActiveSetting;

                using var scope = _scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
                var active = await db.ScaleBrandSettings.AsNoTracking()
                    .FirstOrDefaultAsync(s => s.IsActive, ct);

                _cachedActiveSetting = active;
                _cacheLoaded = true;
                return active;
            }
            finally
            {
                _cacheLock.Release();
            }
        }

        public async Task<ScaleBrandSetting?> GetByIdAsync(int id, CancellationToken ct = default)
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
            return await db.ScaleBrandSettings.AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id == id, ct);
        }

        public async Task SaveSettingAsync(ScaleBrandSetting setting, CancellationToken ct = default)
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();

            // Other active rows are deactivated in the same context, so the single
            // SaveChangesAsync leaves only this brand active.
            if (setting.IsActive)
            {
                var otherSettings = await db.ScaleBrandSettings
                    .Where(s => s.Id != setting.Id && s.IsActive)
                    .ToListAsync(ct);
                foreach (var other in otherSettings)
                {
                    other.IsActive = false;
                    other.UpdatedAt = DateTime.UtcNow;
                }
            }

            // A new row (Id 0) is added exactly as given. Only the update branch trims the text
            // fields and replaces a Divisor of zero or less with 1000.
            if (setting.Id == 0)
            {
                setting.CreatedAt = DateTime.UtcNow;
                setting.UpdatedAt = DateTime.UtcNow;
                db.ScaleBrandSettings.Add(setting);
            }
            else
            {
                var existing = await db.ScaleBrandSettings.FirstOrDefaultAsync(s => s.Id == setting.Id, ct);
                // If the row has gone, nothing is updated, but the deactivations above are still
                // saved.
                if (existing != null)
                {
                    existing.BrandName = setting.BrandName.Trim();
                    existing.BarcodeType = setting.BarcodeType.Trim();
                    existing.Prefix = setting.Prefix.Trim();
                    existing.ProductCodeStart = setting.ProductCodeStart;
                    existing.ProductCodeLength = setting.ProductCodeLength;
                    existing.ValueStart = setting.ValueStart;
                    existing.ValueLength = setting.ValueLength;
                    existing.ValueType = setting.ValueType;
                    existing.Divisor = setting.Divisor <= 0 ? 1000m : setting.Divisor;
                    existing.CheckDigitEnabled = setting.CheckDigitEnabled;
                    existing.IsActive = setting.IsActive;
                    existing.SampleBarcode = setting.SampleBarcode?.Trim();
                    existing.UpdatedAt = DateTime.UtcNow;
                }
            }

            await db.SaveChangesAsync(ct);
            // The cache is cleared only after a successful save; if SaveChangesAsync throws, it is
            // left as it was.
            InvalidateCache();
        }

        public async Task DeleteSettingAsync(int id, CancellationToken ct = default)
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
            var setting = await db.ScaleBrandSettings.FirstOrDefaultAsync(s => s.Id == id, ct);
            if (setting != null)
            {
                db.ScaleBrandSettings.Remove(setting);
                await db.SaveChangesAsync(ct);
                InvalidateCache();
            }
        }

        public async Task SetActiveBrandAsync(int id, CancellationToken ct = default)
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
            // Every row is rewritten: the matching Id becomes active and all others inactive, so
            // an unknown id leaves no active brand.
            var all = await db.ScaleBrandSettings.ToListAsync(ct);
            foreach (var s in all)
            {
                s.IsActive = (s.Id == id);
                s.UpdatedAt = DateTime.UtcNow;
            }
            await db.SaveChangesAsync(ct);
            InvalidateCache();
        }

        private void InvalidateCache()
        {
            _cachedActiveSetting = null;
            _cacheLoaded = false;
        }

        // ─── PARSING ───
        public ScaleParseResult ParseBarcode(string? barcode, ScaleBrandSetting setting)
        {
            // Returns at the first failing rule. Barcode, Prefix and check digits set before that
            // point stay on the result for display.
            var result = new ScaleParseResult { Barcode = barcode?.Trim() ?? string.Empty };

            if (string.IsNullOrWhiteSpace(result.Barcode))
            {
                result.Success = false;
                result.ErrorMessage = "Barkod boş olamaz.";
                return result;
            }

            // Keep only digits
            var digits = new string(result.Barcode.Where(char.IsDigit).ToArray());
            // Non-digits are removed before the length test, so separators don't count, and the
            // stored Barcode is the digit-only form.
            result.Barcode = digits;

            if (digits.Length != 13)
            {
                result.Success = false;
                result.ErrorMessage = "Barkod uzunluğu hatalı (13 hane olmalı).";
                return result;
            }

            // Prefix check
            var prefix = (setting.Prefix ?? string.Empty).Trim();
            result.Prefix = prefix;

            // An empty prefix accepts any barcode.
            if (!string.IsNullOrEmpty(prefix) && !digits.StartsWith(prefix, StringComparison.Ordinal))
            {
                result.Success = false;
                result.ErrorMessage = "Barkod başlangıcı uyuşmuyor (Beklenen: " + prefix + ").";
                return result;
            }

            // EAN-13 Check Digit validation
            char actualCheck = digits[12];
            // Both check digits are recorded even when checking is off, so a mismatch is visible
            // without rejecting the barcode.
            char expectedCheck = CalculateEan13CheckDigit(digits.Substring(0, 12));
            result.ActualCheckDigit = actualCheck;
            result.ExpectedCheckDigit = expectedCheck;

            if (setting.CheckDigitEnabled && actualCheck != expectedCheck)
            {
                result.Success = false;
                result.ErrorMessage = $"EAN-13 kontrol hanesi hatalı (Okunan: {actualCheck}, Beklenen: {expectedCheck}).";
                return result;
            }

            // 2. Parse Product Code
            int pOffset = setting.ProductCodeStart - 1;
            // Starts are 1-based, and a field must end within the first 12 digits so the check
            // digit is never read as data. For example, start 3 with length 5 reads digits[2..7].
            int pLen = setting.ProductCodeLength;
            if (pOffset < 0 || pLen <= 0 || pOffset + pLen > 12)
            {
                result.Success = false;
                result.ErrorMessage = "Ürün kodu başlangıç veya uzunluk ayarı geçersiz.";
                return result;
            }

            result.ProductCode = digits.Substring(pOffset, pLen);
            if (string.IsNullOrWhiteSpace(result.ProductCode))
            {
                result.Success = false;
                result.ErrorMessage = "Ürün kodu ayrıştırılamadı.";
                return result;
            }

            // 3. Parse Value (Weight / Amount)
            int vOffset = setting.ValueStart - 1;
            // For example, start 8 with length 5 reads "01250", giving raw 1250, which a divisor
            // of 1000 turns into 1.25.
            int vLen = setting.ValueLength;
            if (vOffset < 0 || vLen <= 0 || vOffset + vLen > 12)
            {
                result.Success = false;
                result.ErrorMessage = "Değer başlangıç veya uzunluk ayarı geçersiz.";
                return result;
            }

            string valStr = digits.Substring(vOffset, vLen);
            if (!decimal.TryParse(valStr, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out decimal raw))
            {
                result.Success = false;
                result.ErrorMessage = "Ağırlık veya tutar değeri sayısal değil.";
                return result;
            }

            result.RawValue = raw;
            result.ValueType = setting.ValueType;
            // The same fallback to 1000 as in SaveSettingAsync, so the division never divides by
            // zero.
            result.Divisor = setting.Divisor <= 0 ? 1000m : setting.Divisor;
            result.CalculatedValue = raw / result.Divisor;

            // An all-zero value field yields 0 and is rejected.
            if (result.CalculatedValue <= 0)
            {
                result.Success = false;
                result.ErrorMessage = "Ağırlık/tutar değeri sıfırdan büyük olmalıdır.";
                return result;
            }

            result.Success = true;
            return result;
        }

        // ─── RESOLUTION TO PRODUCT ───
        public async Task<ScaleResolutionResult> ResolveProductAsync(string? barcode, ScaleBrandSetting? setting = null, CancellationToken ct = default)
        {
            var res = new ScaleResolutionResult();

            // A setting passed in is used directly, even one that has not been saved; otherwise
            // the cached active setting is used.
            var brand = setting ?? await GetActiveSettingAsync(ct);
            if (brand == null)
            {
                res.Success = false;
                res.ErrorMessage = "Aktif terazi marka ayarı bulunamadı.";
                return res;
            }

            var parseResult = ParseBarcode(barcode, brand);
            res.ParseResult = parseResult;

            if (!parseResult.Success)
            {
                res.Success = false;
                res.ErrorMessage = parseResult.ErrorMessage;
                return res;
            }

            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();

            // Find product by prefixed barcode/code or naked parsed code
            string prodCode = parseResult.ProductCode;
            // Code "00123" with prefix "29" tries "00123", "123", "2900123" and barcodes starting
            // with "2900123". An all-zero code trims to empty, and the Length guard stops it
            // matching empty values.
            string trimmedCode = prodCode.TrimStart('0');
            string fullPrefixCode = parseResult.Prefix + prodCode;

            // No ordering is applied, so when several active products match, the database decides
            // which one is returned.
            var product = await db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.IsActive && (
                p.Barcode == prodCode ||
                p.ProductCode == prodCode ||
                p.Barcode == fullPrefixCode ||
                p.ProductCode == fullPrefixCode ||
                (trimmedCode.Length > 0 && (p.Barcode == trimmedCode || p.ProductCode == trimmedCode)) ||
                (p.Barcode != null && p.Barcode.StartsWith(fullPrefixCode))
            ), ct);

            if (product == null)
            {
                res.Success = false;
                res.ErrorMessage = "Ürün bulunamadı (Ayrıştırılan Kod: " + prodCode + ").";
                return res;
            }

            // Product is set before the weighted check, so that failure still reports which
            // product was found.
            res.Product = product;

            if (!product.IsWeighted)
            {
                res.Success = false;
                res.ErrorMessage = "Ürün (" + product.Name + ") tartılı ürün değil.";
                return res;
            }

            res.UnitPrice = product.SalePrice;

            // Resolve quantity & amounts
            if (parseResult.ValueType == ScaleValueType.Weight)
            {
                // Weight mode: 1.250 kg at a unit price of 80.00 gives a total of 100.00, with
                // quantity rounded to 3 places and the total to 2.
                res.Quantity = Math.Round(parseResult.CalculatedValue, 3);
                res.WeightKg = res.Quantity;
                res.TotalPrice = Math.Round(res.Quantity * res.UnitPrice, 2);
                res.AmountTl = res.TotalPrice;
            }
            else
            {
                // Amount mode: the barcode holds the price and quantity is derived from it, so
                // 45.00 at 90.00 gives 0.500. Without a positive unit price, quantity falls back
                // to 1.
                res.TotalPrice = Math.Round(parseResult.CalculatedValue, 2);
                res.AmountTl = res.TotalPrice;

                if (res.UnitPrice > 0)
                {
                    res.Quantity = Math.Round(res.TotalPrice / res.UnitPrice, 3);
                    res.WeightKg = res.Quantity;
                }
                else
                {
                    res.Quantity = 1.000m;
                    res.WeightKg = 1.000m;
                }
            }

            res.Success = true;
            return res;
        }

        // ─── EAN-13 TOOLS ───
        public bool ValidateEan13CheckDigit(string? barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode)) return false;
            var digits = new string(barcode.Where(char.IsDigit).ToArray());
            if (digits.Length != 13) return false;

            char expected = CalculateEan13CheckDigit(digits.Substring(0, 12));
            return digits[12] == expected;
        }

        public char CalculateEan13CheckDigit(string? barcode12)
        {
            // Short or empty input returns '0' rather than throwing, and '0' is also a real check
            // digit. Only the first 12 characters count.
            if (string.IsNullOrWhiteSpace(barcode12) || barcode12.Length < 12)
                return '0';

            int sum = 0;
            for (int i = 0; i < 12; i++)
            {
                int digit = barcode12[i] - '0';
                // Even indexes weigh 1 and odd indexes weigh 3. For 123456789012 the sum is 26 + 3
                // × 22 = 92, so the check digit is (10 − 2) % 10 = 8.
                sum += (i % 2 == 0) ? digit : digit * 3;
            }

            int modulo = sum % 10;
            int check = (10 - modulo) % 10;
            return (char)('0' + check);
        }

        // ─── VECTOR GENERATOR ───
        public string GenerateEan13Svg(string? barcode, int width = 240, int height = 70)
        {
            var digits = new string((barcode ?? "").Where(char.IsDigit).ToArray());
            // Input that is not 13 digits is replaced by a fixed sample, so a barcode is always
            // drawn; the check digit is not validated.
            if (digits.Length != 13)
                digits = "2901001002001";

            int first = digits[0] - '0';
            string parityPattern = Parity[Math.Clamp(first, 0, 9)];

            // Builds 95 modules, where '1' is a bar: 3 start, 42 left, 5 center, 42 right and 3
            // end.
            StringBuilder pattern = new StringBuilder();
            pattern.Append("101"); // Start Guard

            for (int i = 0; i < 6; i++)
            {
                int d = digits[i + 1] - '0';
                d = Math.Clamp(d, 0, 9);
                pattern.Append(parityPattern[i] == 'A' ? LeftA[d] : LeftB[d]);
            }

            pattern.Append("01010"); // Center Guard

            for (int i = 0; i < 6; i++)
            {
                int d = digits[i + 7] - '0';
                d = Math.Clamp(d, 0, 9);
                pattern.Append(RightC[d]);
            }

            pattern.Append("101"); // End Guard

            string bits = pattern.ToString();

            // Ölçüler
            int moduleWidth = 2;
            int quietZone = 14;
            // 95 modules of 2 units plus a 14-unit quiet zone on each side give a 218-unit
            // viewBox. It stretches to the container width while the height stays fixed.
            int totalWidth = (95 * moduleWidth) + (quietZone * 2);
            int barTop = 2;
            int barBottomNormal = 48;
            int barBottomGuard = 54;

            StringBuilder svg = new StringBuilder();
            svg.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {totalWidth} {height}\" width=\"100%\" height=\"{height}\" shape-rendering=\"crispEdges\">");
            svg.Append("<rect width=\"100%\" height=\"100%\" fill=\"#ffffff\" />");

            int x = quietZone;
            for (int i = 0; i < bits.Length; i++)
            {
                if (bits[i] == '1')
                {
                    // These ranges are the start, center and end guard modules; their bars run to
                    // 54 instead of 48.
                    bool isGuardOrMarker = (i < 3) || (i >= 45 && i < 50) || (i >= 92);
                    int bh = isGuardOrMarker ? barBottomGuard : barBottomNormal;
                    svg.Append($"<rect x=\"{x}\" y=\"{barTop}\" width=\"{moduleWidth}\" height=\"{bh}\" fill=\"#000000\" />");
                }
                x += moduleWidth;
            }

            // Rakamlar
            string first_digit = digits[0].ToString();
            string left6 = digits.Substring(1, 6);
            string right6 = digits.Substring(7, 6);

            // The first digit sits in the left quiet zone. The left group starts at x 22 and the
            // right group at 118, just past the center guard that ends at 114.
            svg.Append($"<text x=\"5\" y=\"{height - 6}\" font-family=\"monospace, monospace\" font-size=\"12\" font-weight=\"700\" fill=\"#000000\">{first_digit}</text>");
            svg.Append($"<text x=\"{quietZone + 8}\" y=\"{height - 4}\" font-family=\"monospace, monospace\" font-size=\"11\" letter-spacing=\"1.5\" fill=\"#000000\">{left6}</text>");
            svg.Append($"<text x=\"{quietZone + 104}\" y=\"{height - 4}\" font-family=\"monospace, monospace\" font-size=\"11\" letter-spacing=\"1.5\" fill=\"#000000\">{right6}</text>");

            svg.Append("</svg>");
            return svg.ToString();
        }
    }
}

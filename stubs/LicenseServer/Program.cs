// Stand-in for the licence cloud that the app reaches at ILicenseService.GetCloudUrl() (Preferences
// "melvotro.license.cloud_url"): licence verify / activate / restore, add-on sync, the price catalogue and the PayTR
// billing endpoints. It holds no licence and issues none, so every licence call answers that no such licence exists
// (code license_not_found, which LicenseGatePolicy reads as a definite "record missing"). Purchases are kept in memory
// and stay unpaid until PayTR's notification (POST /api/v1/payment/paytr-callback) marks one paid or failed; only a
// test makes that call. A paid purchase still waits for activation, which needs a licence record.
// App updates: a release published here (POST /api/app-updates/releases, a form with the file, appCode, versionName,
// versionCode, releaseNotes, isMandatory) is what both version endpoints the app asks answer for its appCode (the highest
// versionCode, with the file's SHA-256); the file is served from memory. Publishing a version again replaces its file.
// Start: dotnet run --project stubs/LicenseServer -- --urls http://127.0.0.2:5290
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;

namespace LicenseServer;

public static class LicenseServerApp
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var purchases = new ConcurrentDictionary<string, Purchase>(StringComparer.OrdinalIgnoreCase);

        app.MapPost("/api/v1/activation/verify", (DeviceRequest r) => NoLicence(r.CihazSeriNo));
        app.MapPost("/api/v1/activation/activate", (DeviceRequest r) => NoLicence(r.CihazSeriNo));
        app.MapPost("/api/v1/activation/restore", (DeviceRequest r) => NoLicence(r.CihazSeriNo));
        app.MapPost("/api/v1/activation/sync-addons", (DeviceRequest r) => NoLicence(r.DeviceSerial));

        app.MapGet("/api/v1/payment/pricing", (string? deviceSerial) => string.IsNullOrWhiteSpace(deviceSerial)
            ? Error(400, "device_serial_required", "Cihaz seri numarası gerekli.")
            : Results.Ok(new { amount = Catalog.Annual.Price, formattedPrice = Catalog.Annual.FormattedPrice,
                annualLicense = Catalog.Annual, melvotroAi = Catalog.Ai, whatsApp = Catalog.WhatsApp }));

        app.MapPost("/api/v1/payment/create-session", (SessionRequest r) =>
        {
            if (string.IsNullOrWhiteSpace(r.DeviceSerial))
                return Error(400, "device_serial_required", "Cihaz seri numarası gerekli.");
            if (purchases.Values.Any(p => p.AwaitsActivation && p.DeviceSerial == r.DeviceSerial))
                return Error(409, "pending_entitlement_exists", "Bu cihaz için ödemesi alınmış, aktivasyon bekleyen bir satın alma var.");
            var ai = Catalog.Ai.Where(p => r.AiPackageIds?.Contains(p.Id) == true).ToArray();
            var wa = Catalog.WhatsApp.Where(p => r.WhatsAppPackageIds?.Contains(p.Id) == true).ToArray();
            if (ai.Length != (r.AiPackageIds?.Distinct().Count() ?? 0) || wa.Length != (r.WhatsAppPackageIds?.Distinct().Count() ?? 0))
                return Error(400, "package_not_found", "Seçilen paketlerden biri katalogda yok.");
            var amount = (r.IncludeAnnualLicense ? Catalog.Annual.Price : 0m) + ai.Sum(p => p.Price) + wa.Sum(p => p.Price);
            if (amount <= 0)
                return Error(400, "empty_order", "Sepette paket yok.");
            var p = new Purchase("IXV" + Guid.NewGuid().ToString("N")[..17].ToUpperInvariant(), r.DeviceSerial, amount,
                string.Join(" + ", (r.IncludeAnnualLicense ? new[] { Catalog.Annual } : []).Concat(ai).Concat(wa).Select(x => x.Name)));
            purchases[p.MerchantOid] = p;
            return Results.Ok(new { success = true, merchantOid = p.MerchantOid, amount, formattedPrice = Tl(amount),
                iframeUrl = "/paytr/odeme/" + p.MerchantOid, email = r.CustomerEmail });
        });

        // The page the app shows in its PayTR iframe. It takes no card and records no payment.
        app.MapGet("/paytr/odeme/{merchantOid}", (string merchantOid) => purchases.TryGetValue(merchantOid, out var p)
            ? Results.Content($"<!DOCTYPE html><html lang=\"tr\"><meta charset=\"utf-8\"><body style=\"font-family:sans-serif;background:#fff\"><h2>PayTR ödeme formu (yerel yedek sunucu)</h2><p>Sipariş: {p.MerchantOid}</p><p>Tutar: {Tl(p.Amount)}</p><p>Bu sunucu kart bilgisi almaz; ödeme alınmadı.</p></body></html>", "text/html; charset=utf-8")
            : Results.NotFound());

        // PayTR's server-to-server notification of the payment's outcome.
        app.MapPost("/api/v1/payment/paytr-callback", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            if (!purchases.TryGetValue(form["merchant_oid"].ToString(), out var p))
                return Results.NotFound();
            lock (p)
            {
                if (p.Status == "pending")
                {
                    p.Status = form["status"] == "success" ? "success" : "failed";
                    p.FailedReason = p.Status == "failed" ? form["failed_reason_msg"].ToString() : null;
                    p.PaidAtUtc = p.Status == "success" ? DateTime.UtcNow : null;
                }
            }
            return Results.Text("OK");
        });

        app.MapGet("/api/v1/payment/check-status/{merchantOid}", (string merchantOid) => purchases.TryGetValue(merchantOid, out var p)
            ? Results.Ok(new { status = p.Status, failedReason = p.FailedReason, formattedPrice = Tl(p.Amount),
                paymentStatus = p.PaymentStatus, activationStatus = p.ActivationStatus, pipelineStatus = p.ActivationStatus ?? p.PaymentStatus,
                entitlementUsed = false })
            : Error(404, "order_not_found", "Sipariş bulunamadı."));

        app.MapGet("/api/v1/payment/pending-entitlement", (string? deviceSerial) =>
            purchases.Values.Where(p => p.AwaitsActivation && p.DeviceSerial == deviceSerial).MaxBy(p => p.PaidAtUtc) is { } p
                ? Results.Ok(new { found = true, merchantOid = p.MerchantOid, packageSummary = p.Summary, formattedPrice = Tl(p.Amount),
                    paidAtUtc = p.PaidAtUtc, deviceSerial = p.DeviceSerial, pipelineStatus = p.ActivationStatus })
                : Results.Ok(new { found = false }));

        // Activating what was bought needs the device's licence record, which this cloud never has.
        app.MapPost("/api/v1/payment/complete-activation", (CompleteRequest r) =>
        {
            if (!purchases.TryGetValue(r.MerchantOid ?? "", out var p) || p.DeviceSerial != r.DeviceSerial)
                return Error(404, "order_not_found", "Sipariş bulunamadı.");
            if (!p.AwaitsActivation)
                return Error(409, "payment_not_confirmed", "Ödeme onaylanmadı.");
            p.ActivationTried = true;
            return NoLicence(r.DeviceSerial);
        });

        var releases = new ConcurrentDictionary<(string AppCode, int VersionCode), Release>();
        app.MapPost("/api/app-updates/releases", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            if (form.Files["file"] is not { Length: > 0 } file || string.IsNullOrWhiteSpace(form["appCode"])
                || !int.TryParse(form["versionCode"], out var code) || code <= 0)
                return Error(400, "release_invalid", "Uygulama kodu, sürüm kodu ve dosya gerekli.");
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var bytes = buffer.ToArray();
            var r = new Release(form["appCode"].ToString(), form["versionName"].ToString(), code, form["releaseNotes"].ToString(),
                form["isMandatory"] == "true", Convert.ToHexStringLower(SHA256.HashData(bytes)), bytes);
            releases[(r.AppCode, code)] = r;
            return Results.Ok(new { success = true, r.AppCode, r.VersionCode, r.Sha256 });
        });
        Func<string?, IResult> latest = appCode => releases.Values.Where(r => r.AppCode == appCode).MaxBy(r => r.VersionCode) is { } r
            ? Results.Ok(new { latestVersion = r.VersionName, versionCode = r.VersionCode, downloadUrl = $"/api/app-updates/files/{r.AppCode}/{r.VersionCode}",
                sha256 = r.Sha256, releaseNotes = r.ReleaseNotes, isMandatory = r.IsMandatory, fileSizeBytes = r.File.LongLength })
            : Error(404, "release_not_found", "Bu uygulama için yayınlanmış sürüm yok.");
        app.MapGet("/api/app-updates/latest", latest);
        app.MapGet("/api/v1/app/version", latest);
        app.MapGet("/api/app-updates/files/{appCode}/{versionCode:int}", (string appCode, int versionCode) =>
            releases.TryGetValue((appCode, versionCode), out var r)
                ? Results.File(r.File, "application/vnd.android.package-archive", $"{r.AppCode}-{r.VersionCode}.apk")
                : Results.NotFound());

        return app;
    }

    static IResult NoLicence(string? deviceSerial) => string.IsNullOrWhiteSpace(deviceSerial)
        ? Error(400, "device_serial_required", "Cihaz seri numarası gerekli.")
        : Results.Json(new { success = false, isValid = false, licenseValid = false, code = "license_not_found",
            message = "Bu cihaz için lisans kaydı bulunamadı.", deviceSerial }, statusCode: 404);

    static IResult Error(int status, string code, string message) =>
        Results.Json(new { success = false, code, message }, statusCode: status);

    static string Tl(decimal amount) => amount.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " TL";

    record DeviceRequest(string? CihazSeriNo, string? DeviceSerial);
    record SessionRequest(string? DeviceSerial, bool IncludeAnnualLicense, int[]? AiPackageIds, int[]? WhatsAppPackageIds, string? CustomerEmail);
    record CompleteRequest(string? MerchantOid, string? DeviceSerial);
    sealed record Release(string AppCode, string VersionName, int VersionCode, string ReleaseNotes, bool IsMandatory, string Sha256, byte[] File);

    sealed record Package(int Id, string Name, decimal Price, string? Description = null, int Tokens = 0, int ValidityDays = 0,
        string? Period = null, int OrderQuota = 0)
    {
        public string FormattedPrice => Tl(Price);
    }

    static class Catalog
    {
        public static readonly Package Annual = new(1, "Yıllık Yazılım Lisansı", 4800m, "Lisans süresini 1 yıl uzatır.");
        public static readonly Package[] Ai = [new(11, "Melvotro AI Başlangıç", 750m, Tokens: 500_000, ValidityDays: 30),
            new(12, "Melvotro AI Pro", 1900m, Tokens: 2_000_000, ValidityDays: 90)];
        public static readonly Package[] WhatsApp = [new(21, "WhatsApp Aylık", 400m, Period: "Aylık", OrderQuota: 500),
            new(22, "WhatsApp Yıllık", 3600m, Period: "Yıllık", OrderQuota: 8000)];
    }

    sealed class Purchase(string merchantOid, string deviceSerial, decimal amount, string summary)
    {
        public string MerchantOid { get; } = merchantOid;
        public string DeviceSerial { get; } = deviceSerial;
        public decimal Amount { get; } = amount;
        public string Summary { get; } = summary;
        public string Status { get; set; } = "pending";
        public string? FailedReason { get; set; }
        public DateTime? PaidAtUtc { get; set; }
        public bool ActivationTried { get; set; }
        public bool AwaitsActivation => Status == "success";
        public string PaymentStatus => Status switch { "success" => "Onaylandı", "failed" => "Başarısız", _ => "Ödeme bekleniyor" };
        public string? ActivationStatus => !AwaitsActivation ? null
            : ActivationTried ? "Aktivasyon başarısız: lisans kaydı bulunamadı" : "Aktivasyon bekliyor";
    }
}

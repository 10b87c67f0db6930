/*
 * Pure, stateless decision rules for the license gate. They classify cloud lookup results as a
 * definitely missing record or a transient failure, and map those results plus the local license
 * state to a startup route. They also do the expiry-day arithmetic and decide when to show the
 * daily expiry warning. For errors, they turn cloud responses into messages safe for users and
 * logs. Every method depends only on its arguments, so callers supply the current time, the stored
 * validity and the server results.
 */
using System.Text.Json;

namespace IxveRo.Services.Activation;

public static class LicenseGatePolicy
{
    public static bool IsDefiniteRecordMissing(int httpStatus, string? code) =>
        IsDefiniteRecordMissing(httpStatus, code, null);

    /// <summary>200 + success=false ve code=*_not_found veya JSON body'de code.</summary>
    public static bool IsDefiniteRecordMissing(int httpStatus, string? code, string? body)
    {
        // An explicit code wins. The body is parsed for a top-level "code" only when no code was
        // given and the body is not HTML or blank. For example, code null with body
        // {"code":"device_not_found"} counts as missing.
        var resolvedCode = code;
        if (string.IsNullOrWhiteSpace(resolvedCode) && !IsHtmlOrEmptyBody(body))
            resolvedCode = ReadJsonField(body, "code");

        return IsRecordMissingCode(resolvedCode);
    }

    public static bool IsRecordMissingCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return false;

        // Only these three codes prove the record is gone, compared case-insensitively. Any other
        // code, including omnimarket_failed, does not count.
        return code.Equals("license_not_found", StringComparison.OrdinalIgnoreCase)
            || code.Equals("device_not_found", StringComparison.OrdinalIgnoreCase)
            || code.Equals("customer_not_found", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Status 0 is grouped with request timeout, rate limiting and the 500/502/503/504 server and
    /// gateway errors as failures worth treating as temporary.
    /// </summary>
    public static bool IsTransientServerFailure(int httpStatus) =>
        httpStatus is 0 or 408 or 429 or 500 or 502 or 503 or 504;

    public static bool IsTransientLookupFailure(int httpStatus, string? code, string? body)
    {
        // A definite missing-record code overrides the status. A 404 carrying license_not_found is
        // therefore not transient, while a 404 with an HTML body is.
        if (IsDefiniteRecordMissing(httpStatus, code, body))
            return false;

        if (IsTransientServerFailure(httpStatus))
            return true;

        // 404 without a structured record-missing code is a wrong endpoint / route, not proof that the record is gone.
        return httpStatus == 404;
    }

    public static string DescribeLicenseLookup(int httpStatus, string? code, string? body)
    {
        // Builds a log summary such as "HttpStatus=404; ServerCode=-; BodyKind=html-or-empty"
        // without including the body itself.
        var kind = IsHtmlOrEmptyBody(body) ? "html-or-empty" : "json";
        var codePart = string.IsNullOrWhiteSpace(code) ? "-" : code.Trim();
        return $"HttpStatus={httpStatus}; ServerCode={codePart}; BodyKind={kind}";
    }

    public static LicenseStartupRoute Resolve(
        bool recordMissing,
        bool transientFailure,
        bool serverSaysValid,
        bool serverSaysExpired,
        bool previouslyVerifiedLocal,
        bool localStillValid,
        bool clockTampered)
    {
        // The checks are ordered. A missing record sends unverified devices to activation, but a
        // device that verified before falls back to its local state. Clock tampering only forces
        // expiry when the server could not be reached. A definite server verdict beats local
        // state. Note that serverSaysValid yields CashierLogin even when clockTampered is true,
        // because the tamper check applies only together with transientFailure.
        if (recordMissing)
        {
            if (!previouslyVerifiedLocal)
                return LicenseStartupRoute.Activation;
            return ResolveOffline(previouslyVerifiedLocal, localStillValid, clockTampered);
        }

        if (clockTampered && transientFailure)
            return LicenseStartupRoute.LicenseExpired;

        if (transientFailure)
            return ResolveOffline(previouslyVerifiedLocal, localStillValid, clockTampered);

        if (serverSaysValid)
            return LicenseStartupRoute.CashierLogin;

        if (serverSaysExpired)
            return LicenseStartupRoute.LicenseExpired;

        if (previouslyVerifiedLocal && localStillValid)
            return LicenseStartupRoute.CashierLogin;

        // If nothing else decides, the device goes to activation, for example when the server gave
        // no verdict and the local license is unverified or past its date.
        return LicenseStartupRoute.Activation;
    }

    /// <summary>Restore credentials flow: prefer network transient detection over HTTP 404.</summary>
    public static LicenseStartupRoute ResolveRestoreOutcome(
        bool found,
        bool licenseExpired,
        bool recordMissing,
        bool transientFailure,
        bool previouslyVerifiedLocal,
        bool localStillValid,
        bool clockTampered)
    {
        // Unlike Resolve, a transient failure is checked before the missing-record flag. A network
        // problem that also produced a 404 therefore falls back to local state instead of forcing
        // re-activation.
        if (found)
            return licenseExpired ? LicenseStartupRoute.LicenseExpired : LicenseStartupRoute.CashierLogin;

        if (transientFailure)
            return ResolveOffline(previouslyVerifiedLocal, localStillValid, clockTampered);

        if (recordMissing)
        {
            if (!previouslyVerifiedLocal)
                return LicenseStartupRoute.Activation;
            return ResolveOffline(previouslyVerifiedLocal, localStillValid, clockTampered);
        }

        // A lookup that is neither found, transient nor missing is treated like a missing record:
        // activation for unverified devices, local state otherwise.
        if (!previouslyVerifiedLocal)
            return LicenseStartupRoute.Activation;

        return ResolveOffline(previouslyVerifiedLocal, localStillValid, clockTampered);
    }

    public static LicenseStartupRoute ResolveOffline(
        bool previouslyVerifiedLocal,
        bool localStillValid,
        bool clockTampered)
    {
        // Tampering is checked first, so a manipulated clock shows the expired screen even for an
        // unverified device.
        if (clockTampered)
            return LicenseStartupRoute.LicenseExpired;

        if (!previouslyVerifiedLocal)
            return LicenseStartupRoute.Activation;

        if (!localStillValid)
            return LicenseStartupRoute.LicenseExpired;

        return LicenseStartupRoute.CashierLogin;
    }

    public static bool LocalLicenseStillValid(DateTime? validUntilUtc, DateTime nowUtc, bool serverInvalidFlag)
    {
        // A server invalid flag wins over any local date. A default DateTime counts as no date,
        // and the comparison is strict, so at the exact expiry instant the license is already
        // invalid.
        if (serverInvalidFlag)
            return false;

        return validUntilUtc is { } until
            && until != default
            && nowUtc < until;
    }

    public static int RemainingDays(DateTime validUntilUtc, DateTime nowUtc)
    {
        var until = NormalizeUtc(validUntilUtc);
        var now = NormalizeUtc(nowUtc);
        // Partial days round up: 1.2 days left gives 2 and 0.5 days gives 1. Just past expiry,
        // -0.5 days gives 0.
        return (int)Math.Ceiling((until - now).TotalDays);
    }

    public static DateTime NormalizeUtc(DateTime value)
    {
        // An Unspecified kind is taken as already UTC rather than converted, while a Local value
        // is shifted to UTC.
        if (value.Kind == DateTimeKind.Unspecified)
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        return value.ToUniversalTime();
    }

    /// <summary>One toast per local calendar day for 1–5 remaining days, or when the countdown changes mid-day.</summary>
    public static bool ShouldShowDailyWarning(
        int remainingDays,
        string? lastShownIsoDate,
        DateTime todayLocal,
        int? lastShownRemainingDays = null)
    {
        // Warnings appear only for 1 to 5 remaining days. A different stored date means no toast
        // yet today. On the same day the toast shows again only if the count changed; for example,
        // last shown with 3 and now 2 gives true. With no stored count it stays false.
        if (remainingDays < 1 || remainingDays > 5)
            return false;

        var today = todayLocal.Date.ToString("yyyy-MM-dd");
        if (!string.Equals(lastShownIsoDate, today, StringComparison.Ordinal))
            return true;

        return lastShownRemainingDays.HasValue
            && remainingDays != lastShownRemainingDays.Value;
    }

    public static DateTime? ResolveAuthoritativeValidUntil(DateTime? serverValidUntilUtc, DateTime? localValidUntilUtc)
    {
        // A non-default server date always beats the local one, and both are normalized to UTC.
        // Null comes back only when neither side has a usable date.
        if (serverValidUntilUtc is { } server && server != default)
            return NormalizeUtc(server);

        if (localValidUntilUtc is { } local && local != default)
            return NormalizeUtc(local);

        return null;
    }

    /// <summary>
    /// Days 1 to 5 have fixed texts. Any other count uses the same sentence with the number filled
    /// in.
    /// </summary>
    public static string DailyWarningText(int remainingDays) =>
        remainingDays switch
        {
            5 => "Lisans sürenizin dolmasına 5 gün kaldı.",
            4 => "Lisans sürenizin dolmasına 4 gün kaldı.",
            3 => "Lisans sürenizin dolmasına 3 gün kaldı.",
            2 => "Lisans sürenizin dolmasına 2 gün kaldı.",
            1 => "Lisans sürenizin dolmasına 1 gün kaldı.",
            _ => $"Lisans sürenizin dolmasına {remainingDays} gün kaldı."
        };

    /// <summary>
    /// Only the exact words "success" and "failed" count, ignoring case. Null or any other status,
    /// such as a pending one, is neither success nor failure.
    /// </summary>
    public static bool IsConfirmedPaymentSuccess(string? checkStatus) =>
        string.Equals(checkStatus, "success", StringComparison.OrdinalIgnoreCase);

    public static bool IsConfirmedPaymentFailure(string? checkStatus) =>
        string.Equals(checkStatus, "failed", StringComparison.OrdinalIgnoreCase);

    public static bool IsHtmlOrEmptyBody(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return true;

        // Leading whitespace is skipped, so a body starting with "  <html" is treated as HTML and
        // never parsed as JSON.
        var trimmed = body.TrimStart();
        return trimmed.StartsWith('<');
    }

    /// <summary>
    /// İstemci sadece bulut JSON yanıtını kullanıcıya gösterir: X-Api-Key, OmniMarket URL/ID, sunucu stack trace göstermez.
    /// Kod: omnimarket_failed için okunabilir mesaj; HTML/boş body için durum bazlı yedek metin.
    /// </summary>
    public static string FormatActivationHttpError(int httpStatus, string? responseBody, string? requestUrl)
    {
        // The message comes from the first usable source in this order. A sanitized server message
        // comes first, with the code appended only for omnimarket_failed. Next is a fixed
        // omnimarket_failed text. Last is a per-status text that names the request URL.
        var isHtml = IsHtmlOrEmptyBody(responseBody);
        var code = isHtml ? null : ReadJsonField(responseBody, "code");
        var apiMsg = isHtml ? null : SanitizeUserFacingError(ReadJsonField(responseBody, "message"));

        if (!string.IsNullOrWhiteSpace(apiMsg))
        {
            return IsOmniMarketFailed(code)
                ? apiMsg + " (Kod: " + code + ")"
                : apiMsg;
        }

        if (IsOmniMarketFailed(code))
        {
            return "İşletme kaydı oluşturulurken bir hata oluştu. Lütfen daha sonra tekrar deneyin. (Kod: omnimarket_failed)";
        }

        return httpStatus switch
        {
            400 => "İstek reddedildi (HTTP 400). Hedef: " + requestUrl,
            401 => "Yetkisiz erişim (HTTP 401). Hedef: " + requestUrl,
            403 => "Erişim reddedildi (HTTP 403). Hedef: " + requestUrl,
            404 => "İstenen adres bulunamadı (HTTP 404). Hedef: " + requestUrl,
            500 => "Sunucu hatası (HTTP 500). Hedef: " + requestUrl,
            502 => "Sunucu geçidi hatası (HTTP 502). Hedef: " + requestUrl,
            503 => "Bulut sunucusu geçici olarak kullanılamıyor (HTTP 503). Hedef: " + requestUrl,
            504 => "Sunucu zaman aşımı (HTTP 504). Hedef: " + requestUrl,
            _ => $"Sunucu hatası: HTTP {httpStatus}. Hedef: {requestUrl}"
        };
    }

    /// <summary>Log için; X-Api-Key tam gövde ve tüm URL satırlarını mümkün olduğunca ortadan kaldırır.</summary>
    public static string DescribeActivationHttpError(int httpStatus, string? responseBody)
    {
        var isHtml = IsHtmlOrEmptyBody(responseBody);
        var code = isHtml ? null : ReadJsonField(responseBody, "code");
        var msg = isHtml ? null : SanitizeUserFacingError(ReadJsonField(responseBody, "message"));
        // Produces log lines such as "HTTP 503; code=-; message=(html/empty)" for an HTML or blank
        // body.
        return $"HTTP {httpStatus}; code={code ?? "-"}; message={msg ?? (isHtml ? "(html/empty)" : "-")}";
    }

    private static bool IsOmniMarketFailed(string? code) =>
        string.Equals(code, "omnimarket_failed", StringComparison.OrdinalIgnoreCase);

    private static string? SanitizeUserFacingError(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return null;

        // Splitting on null separators splits on any whitespace, which collapses newlines and runs
        // of spaces into single spaces. Longer texts are cut to 277 characters plus "...", 280 in
        // total.
        var normalized = string.Join(' ', message.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (normalized.Length > 280)
            normalized = normalized[..277] + "...";

        var lower = normalized.ToLowerInvariant();
        // A message with any of these markers is dropped completely, not redacted. The callers
        // then fall back to their code-based or status-based text.
        if (lower.Contains("password", StringComparison.Ordinal)
            || lower.Contains("pwd=", StringComparison.Ordinal)
            || lower.Contains("connectionstring", StringComparison.Ordinal)
            || lower.Contains("userid=", StringComparison.Ordinal)
            || lower.Contains("user id=", StringComparison.Ordinal)
            || lower.Contains("stack trace", StringComparison.Ordinal)
            || lower.Contains(".cs:line", StringComparison.Ordinal))
            return null;

        return normalized;
    }

    private static string? ReadJsonField(string? json, string name)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Only top-level properties of a JSON object are searched, and the name matches
            // case-insensitively. A non-string value is returned as its raw JSON text, so a
            // numeric code 404 becomes "404". Blank values, non-object roots and unparsable bodies
            // all give null.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (!string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
                    continue;
                var v = prop.Value.ValueKind == JsonValueKind.String
                    ? (prop.Value.GetString() ?? "")
                    : prop.Value.ToString();
                return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
            }
        }
        catch
        {
            return null;
        }

        return null;
    }
}

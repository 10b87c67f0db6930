/*
 * Keeps this device's licence state in Preferences, and the licence token and device serial in
 * SecureStorage, and talks to the licence server through JSON POSTs. ActivateAsync and
 * RestoreAsync request a licence, and on success StoreVerifiedAsync records the key, end date,
 * verified flag and last-seen time. DecideAsync, behind both the startup and the recheck entry
 * points, verifies the stored key and passes the server answer together with local state to
 * LicenseGatePolicy, which picks a route. The stored last-seen time lets IsClockTampered detect a
 * clock that was set back. All server calls go through PostAsync, which reports network failures
 * as status 0 instead of throwing.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace IxveRo.Services.Activation;

/// <summary>
/// Device licence: local state in Preferences (licence token in SecureStorage), checked against the
/// licence server at GetCloudUrl(). Every screen decision comes from LicenseGatePolicy. Without a
/// licence key the device always goes to activation.
/// </summary>
public class LicenseService : ILicenseService
{
    /// <summary>
    /// Used when no URL is stored or the stored value is blank; see GetCloudUrl.
    /// </summary>
    private const string DefaultCloudUrl = "https://license-host.example";
    private const string PrefCloudUrl = "melvotro.license.cloud_url";
    private const string PrefSerial = "melvotro.license.device_serial";
    private const string PrefKey = "melvotro.license.key";
    private const string PrefCustomerName = "melvotro.license.customer_name";
    private const string PrefCompanyName = "melvotro.license.company_name";
    private const string PrefEmail = "melvotro.license.email";
    private const string PrefPhone = "melvotro.license.phone";
    private const string PrefAddress = "melvotro.license.address";
    private const string PrefValidUntil = "melvotro.license.valid_until_utc";
    /// <summary>
    /// Set to true only by StoreVerifiedAsync. IsActivatedAsync requires this flag together with a
    /// non-blank key.
    /// </summary>
    private const string PrefVerified = "melvotro.license.verified";
    /// <summary>
    /// Set by DecideAsync on a definite refusal; cleared by StoreVerifiedAsync and
    /// ApplyServerValidUntil. It is passed to LocalLicenseStillValid.
    /// </summary>
    private const string PrefServerInvalid = "melvotro.license.server_invalid";
    /// <summary>
    /// Latest time this device has seen, stored in round-trip format; IsClockTampered compares the
    /// current time against it.
    /// </summary>
    private const string PrefLastSeen = "melvotro.license.last_seen_utc";
    /// <summary>
    /// The date and day count of the last expiry warning are kept so ShouldShowDailyWarning can
    /// decide whether to warn again.
    /// </summary>
    private const string PrefWarnDate = "melvotro.license.warn_date";
    private const string PrefWarnDays = "melvotro.license.warn_days";
    private const string SecureToken = "melvotro.license.token";
    /// <summary>
    /// Uses the same key string as PrefSerial, but in SecureStorage rather than Preferences.
    /// </summary>
    private const string SecureSerial = "melvotro.license.device_serial";
    private const string AppCode = "IxveRo";

    /// <summary>
    /// A clock more than this far behind the latest time seen counts as set back.
    /// </summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(1);
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly ILogger<LicenseService> _logger;

    public LicenseService(ILogger<LicenseService> logger)
    {
        _logger = logger;
    }

    public string GetCloudUrl()
    {
        var url = Preferences.Default.Get(PrefCloudUrl, DefaultCloudUrl);
        // The trailing slash is removed so that paths starting with "/" join without a double
        // slash. Surrounding spaces are trimmed first.
        return (string.IsNullOrWhiteSpace(url) ? DefaultCloudUrl : url).Trim().TrimEnd('/');
    }

    public async Task<string> GetDeviceSerialAsync()
    {
        // Lookup order is Preferences, then SecureStorage, then a new value. Whatever is found is
        // written back to both stores, so later calls return from Preferences.
        var serial = Preferences.Default.Get(PrefSerial, string.Empty);
        if (!string.IsNullOrWhiteSpace(serial))
            return serial;

        // SecureStorage keeps the serial when only Preferences were cleared.
        serial = await ReadSecureAsync(SecureSerial) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(serial))
            serial = "MELVOTRO-" + Guid.NewGuid().ToString("N")[..16].ToUpperInvariant();
        Preferences.Default.Set(PrefSerial, serial);
        await WriteSecureAsync(SecureSerial, serial);
        return serial;
    }

    /// <summary>
    /// Reads only local state and makes no server call.
    /// </summary>
    public Task<bool> IsActivatedAsync() =>
        Task.FromResult(GetLicenseKey() != null && Preferences.Default.Get(PrefVerified, false));

    public string? GetLicenseKey() => NullIfBlank(Preferences.Default.Get(PrefKey, string.Empty));
    public string? GetCustomerName() => NullIfBlank(Preferences.Default.Get(PrefCustomerName, string.Empty));
    public string GetCompanyName() => Preferences.Default.Get(PrefCompanyName, string.Empty) ?? string.Empty;
    public string GetCustomerEmail() => Preferences.Default.Get(PrefEmail, string.Empty) ?? string.Empty;
    public string GetCustomerPhone() => Preferences.Default.Get(PrefPhone, string.Empty) ?? string.Empty;
    public string GetCustomerAddress() => Preferences.Default.Get(PrefAddress, string.Empty) ?? string.Empty;

    /// <summary>
    /// Stored as UTC and returned in local time; null when no parsable value is stored.
    /// </summary>
    public DateTime? GetLicenseExpirationDate() => ReadUtc(PrefValidUntil)?.ToLocalTime();

    /// <summary>
    /// Called after the server confirmed a payment with a new end date.
    /// </summary>
    public void ApplyServerValidUntil(DateTime utc)
    {
        // default(DateTime) stands for "no date sent", and state is left untouched.
        if (utc == default)
            return;
        WriteUtc(PrefValidUntil, LicenseGatePolicy.NormalizeUtc(utc));
        Preferences.Default.Set(PrefServerInvalid, false);
    }

    /// <summary>
    /// The startup gate uses an 8-second timeout and may show the daily expiry warning; the recheck
    /// uses 15 seconds and never shows it.
    /// </summary>
    public Task<LicenseStartupDecision> ResolveStartupUiGateAsync() => DecideAsync(TimeSpan.FromSeconds(8), startup: true);

    public Task<LicenseStartupDecision> RecheckAuthoritativeAsync() => DecideAsync(TimeSpan.FromSeconds(15), startup: false);

    public async Task<ActivationResult> ActivateAsync(string customerName, string companyName, string email, string phone, string address)
    {
        const string path = "/api/v1/activation/activate";
        var serial = await GetDeviceSerialAsync();
        var normalizedEmail = ActivationAdminEmail.Normalize(email);
        var apiPhone = ActivationPhoneDigits.ComposeApiPhone(phone);
        var reply = await PostAsync<CloudActivationResponse>(path, new
        {
            CihazSeriNo = serial,
            UygulamaKodu = AppCode,
            CustomerName = customerName?.Trim(),
            CompanyName = companyName?.Trim(),
            Email = normalizedEmail,
            Phone = apiPhone,
            Address = address?.Trim(),
            AppVersion = AppInfo.Current.VersionString
        }, TimeSpan.FromSeconds(30));

        // ToResult reports success only for a 2xx status, Success true and a non-blank key, so
        // reply.Body is non-null inside the success branch.
        var result = ToResult(reply, serial, path);
        // Taken from the caller's input, not from the server body.
        result.CompanyName = companyName?.Trim() ?? string.Empty;
        if (result.Success)
        {
            Preferences.Default.Set(PrefCustomerName, customerName?.Trim() ?? string.Empty);
            Preferences.Default.Set(PrefCompanyName, result.CompanyName);
            Preferences.Default.Set(PrefEmail, normalizedEmail);
            Preferences.Default.Set(PrefPhone, apiPhone);
            Preferences.Default.Set(PrefAddress, address?.Trim() ?? string.Empty);
            var b = reply.Body!;
            await StoreVerifiedAsync(b.LicenseKey, b.CustomerName, b.ValidUntilUtc, b.LicenseToken, DateTime.UtcNow);
        }
        return result;
    }

    /// <summary>
    /// Asks the server for the licence already issued to this device serial.
    /// </summary>
    public async Task<(ActivationResult Result, LicenseStartupRoute Route)> RestoreAsync()
    {
        const string path = "/api/v1/activation/restore";
        var serial = await GetDeviceSerialAsync();
        var reply = await PostAsync<CloudActivationResponse>(path, new
        {
            CihazSeriNo = serial,
            UygulamaKodu = AppCode,
            AppVersion = AppInfo.Current.VersionString
        }, TimeSpan.FromSeconds(20));

        var result = ToResult(reply, serial, path);
        var now = DateTime.UtcNow;
        // Without a known future end date a restored licence is treated as expired.
        var expired = result.Success && !(result.ValidUntilUtc > now);
        if (result.Success)
        {
            var b = reply.Body!;
            // Stored even when expired, so the key and verified flag persist and the route chooses
            // between the expired screen and login.
            await StoreVerifiedAsync(b.LicenseKey, b.CustomerName, b.ValidUntilUtc, b.LicenseToken, now);
        }

        // The verified flag and LocalStillValid are read after storing, so a successful restore
        // already counts here.
        var route = LicenseGatePolicy.ResolveRestoreOutcome(
            result.Success,
            expired,
            result.RecordNotFound,
            LicenseGatePolicy.IsTransientLookupFailure(reply.Status, reply.Body?.Code, reply.Raw),
            Preferences.Default.Get(PrefVerified, false),
            LocalStillValid(now),
            IsClockTampered(now));
        return (result, route);
    }

    private async Task<LicenseStartupDecision> DecideAsync(TimeSpan timeout, bool startup)
    {
        var now = DateTime.UtcNow;
        var key = GetLicenseKey();
        var clockTampered = IsClockTampered(now);
        var status = new LicenseValidationResult { IsClockTampered = clockTampered };

        // No key: nothing can be verified, so the device has to be activated.
        if (key == null)
        {
            status.Status = "Etkinleştirilmemiş";
            status.RecordNotFound = true;
            status.Message = "Bu cihaz için lisans bulunamadı. Lütfen cihazı etkinleştirin.";
            return new LicenseStartupDecision { Route = LicenseStartupRoute.Activation, Status = status, Message = status.Message };
        }

        // Read before the verify call, so it reflects the state before this check, even when
        // StoreVerifiedAsync sets it below.
        var verified = Preferences.Default.Get(PrefVerified, false);
        var reply = await PostAsync<CloudVerifyLicenseResponse>("/api/v1/activation/verify", new CloudVerifyLicenseRequest
        {
            CihazSeriNo = await GetDeviceSerialAsync(),
            LicenseKey = key,
            LicenseToken = await ReadSecureAsync(SecureToken),
            AppVersion = AppInfo.Current.VersionString,
            AppVersionCode = int.TryParse(AppInfo.Current.BuildString, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code) ? code : null
        }, timeout);

        var resp = reply.Body;
        var recordMissing = LicenseGatePolicy.IsDefiniteRecordMissing(reply.Status, resp?.Code, reply.Raw);
        var transient = LicenseGatePolicy.IsTransientLookupFailure(reply.Status, resp?.Code, reply.Raw);
        // Counts as a real answer only when the record is not missing, the failure is not
        // transient and the body was parsed.
        var answered = !recordMissing && !transient && resp != null;
        var serverValid = answered && reply.Status is >= 200 and < 300 && resp!.Success && resp.IsValid;
        // Treated as expired when the answer is invalid and either says "expired" in any casing or
        // gives an end date at or before the server's time. Local now is used only when the server
        // sends no time. For example, an end date of yesterday with server time today counts as
        // expired even if the device clock was set back.
        var serverExpired = answered && !resp!.IsValid
            && (string.Equals(resp.Status, "expired", StringComparison.OrdinalIgnoreCase)
                || (resp.ValidUntilUtc != default
                    && LicenseGatePolicy.NormalizeUtc(resp.ValidUntilUtc) <= (resp.ServerTimeUtc != default ? LicenseGatePolicy.NormalizeUtc(resp.ServerTimeUtc) : now)));
        _logger.LogInformation("[LicenseService] verify {Lookup}", LicenseGatePolicy.DescribeLicenseLookup(reply.Status, resp?.Code, reply.Raw));

        if (serverValid)
        {
            // Last-seen takes the server's time when one is sent, so a wrong device clock does not
            // move it.
            await StoreVerifiedAsync(resp!.LicenseKey, resp.CustomerName, resp.ValidUntilUtc, resp.LicenseToken,
                resp.ServerTimeUtc != default ? LicenseGatePolicy.NormalizeUtc(resp.ServerTimeUtc) : now);
        }
        else if (answered && !resp!.IsValid)
        {
            // A definite refusal ends the offline grace of the local end date.
            Preferences.Default.Set(PrefServerInvalid, true);
            // ResolveAuthoritativeValidUntil chooses between the server's date and the stored one;
            // null keeps the stored date.
            if (LicenseGatePolicy.ResolveAuthoritativeValidUntil(resp.ValidUntilUtc, ReadUtc(PrefValidUntil)) is { } until)
                WriteUtc(PrefValidUntil, until);
        }

        // Advances last-seen with local time only when the clock is not tampered and the stored
        // value is not already later, so last-seen never moves backwards here.
        if (!serverValid && !clockTampered && !(ReadUtc(PrefLastSeen) > now))
            WriteUtc(PrefLastSeen, now);

        var route = LicenseGatePolicy.Resolve(recordMissing, transient, serverValid, serverExpired, verified, LocalStillValid(now), clockTampered);

        // Valid only on the login route. Offline grace means valid while the server lookup failed
        // transiently.
        status.IsValid = route == LicenseStartupRoute.CashierLogin;
        status.IsOfflineGrace = status.IsValid && transient;
        status.ValidUntilUtc = ReadUtc(PrefValidUntil);
        status.RecordNotFound = recordMissing;
        // Status 0 without a timeout counts as a connection failure, so ConnectionFailed and
        // TimedOut are never both true.
        status.ConnectionFailed = reply.Status == 0 && !reply.TimedOut;
        status.TimedOut = reply.TimedOut;
        status.ServerCode = resp?.Code;
        status.Status = route switch
        {
            LicenseStartupRoute.CashierLogin => "Geçerli",
            LicenseStartupRoute.LicenseExpired => "Süresi Doldu",
            _ => "Etkinleştirilmemiş"
        };
        status.Message = route switch
        {
            LicenseStartupRoute.CashierLogin when status.IsOfflineGrace => "Lisans sunucusuna ulaşılamadı; yerel lisans ile devam ediliyor.",
            LicenseStartupRoute.CashierLogin => "Lisans geçerli.",
            LicenseStartupRoute.LicenseExpired when clockTampered => "Cihaz saati doğrulanamadı. İnternet bağlantısını açıp lisansı yeniden kontrol edin.",
            LicenseStartupRoute.LicenseExpired => "Lisans süreniz doldu. Devam etmek için lisansınızı yenileyin.",
            _ => "Bu cihaz için lisans bulunamadı. Lütfen cihazı etkinleştirin."
        };

        var message = status.Message;
        // The warning is considered only at startup, on the login route, and when an end date is
        // stored. It replaces the returned message, while status.Message keeps the normal text.
        if (startup && route == LicenseStartupRoute.CashierLogin && status.ValidUntilUtc is { } validUntil)
        {
            var days = LicenseGatePolicy.RemainingDays(validUntil, now);
            // -1 means no warning has been recorded yet and is passed on as null.
            var lastDays = Preferences.Default.Get(PrefWarnDays, -1);
            if (LicenseGatePolicy.ShouldShowDailyWarning(days, Preferences.Default.Get(PrefWarnDate, string.Empty), DateTime.Now, lastDays < 0 ? null : lastDays))
            {
                message = LicenseGatePolicy.DailyWarningText(days);
                // Saved as a local yyyy-MM-dd date for the next day's comparison.
                Preferences.Default.Set(PrefWarnDate, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                Preferences.Default.Set(PrefWarnDays, days);
            }
        }

        return new LicenseStartupDecision
        {
            Route = route,
            Status = status,
            Message = message,
            UsedOfflineGrace = status.IsOfflineGrace
        };
    }

    /// <summary>
    /// Blank key or name values never overwrite stored ones. The token goes to SecureStorage only
    /// when one is present.
    /// </summary>
    private async Task StoreVerifiedAsync(string? licenseKey, string? customerName, DateTime serverValidUntil, string? token, DateTime seenUtc)
    {
        if (!string.IsNullOrWhiteSpace(licenseKey))
            Preferences.Default.Set(PrefKey, licenseKey.Trim());
        if (!string.IsNullOrWhiteSpace(customerName))
            Preferences.Default.Set(PrefCustomerName, customerName.Trim());
        if (LicenseGatePolicy.ResolveAuthoritativeValidUntil(serverValidUntil, ReadUtc(PrefValidUntil)) is { } until)
            WriteUtc(PrefValidUntil, until);
        Preferences.Default.Set(PrefVerified, true);
        Preferences.Default.Set(PrefServerInvalid, false);
        WriteUtc(PrefLastSeen, seenUtc);
        if (!string.IsNullOrWhiteSpace(token))
            await WriteSecureAsync(SecureToken, token);
    }

    private ActivationResult ToResult(HttpReply<CloudActivationResponse> reply, string serial, string path)
    {
        var b = reply.Body;
        var ok = reply.Status is >= 200 and < 300 && b is { Success: true } && !string.IsNullOrWhiteSpace(b.LicenseKey);
        var result = new ActivationResult
        {
            Success = ok,
            Message = ok
                ? b!.Message
                : reply.Status == 0
                    ? (reply.TimedOut ? "Lisans sunucusu yanıt vermedi (zaman aşımı)." : "Lisans sunucusuna bağlanılamadı. İnternet bağlantısını kontrol edin.")
                    : LicenseGatePolicy.FormatActivationHttpError(reply.Status, reply.Raw, GetCloudUrl() + path),
            LicenseKey = b?.LicenseKey ?? string.Empty,
            CustomerName = b?.CustomerName ?? string.Empty,
            DeviceSerial = string.IsNullOrWhiteSpace(b?.DeviceSerial) ? serial : b.DeviceSerial,
            DeviceCode = b?.OmniMarketDeviceCode ?? string.Empty,
            ValidUntilUtc = b != null && b.ValidUntilUtc != default ? LicenseGatePolicy.NormalizeUtc(b.ValidUntilUtc) : null,
            MusteriId = b?.MusteriId,
            OmniMarketFirmaId = b?.OmniMarketFirmaId,
            OmniMarketTenantId = int.TryParse(b?.OmniMarketTenantId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var tenant) ? tenant : null,
            OmniMarketApiUrl = b?.OmniMarketApiUrl,
            OmniMarketPanelUrl = b?.OmniMarketPanelUrl,
            OmniMarketApiKey = b?.OmniMarketApiKey,
            CloudAdminUsername = b?.CloudAdminUsername,
            CloudPanelUrl = b?.OmniMarketPanelUrl ?? string.Empty,
            HttpStatus = reply.Status,
            ServerCode = b?.Code,
            RecordNotFound = LicenseGatePolicy.IsDefiniteRecordMissing(reply.Status, b?.Code, reply.Raw),
            ConnectionFailed = reply.Status == 0 && !reply.TimedOut,
            TimedOut = reply.TimedOut
        };
        // Set only when non-blank, so ActivationResult's own defaults remain otherwise.
        if (!string.IsNullOrWhiteSpace(b?.DefaultCashierUsername))
            result.DefaultCashierUsername = b.DefaultCashierUsername;
        if (!string.IsNullOrWhiteSpace(b?.DefaultCashierPin))
            result.DefaultCashierPin = b.DefaultCashierPin;
        return result;
    }

    /// <summary>
    /// Status 0 means no HTTP answer (connection failure or timeout); LicenseGatePolicy treats it
    /// as transient.
    /// </summary>
    private async Task<HttpReply<T>> PostAsync<T>(string path, object payload, TimeSpan timeout) where T : class
    {
        try
        {
            // A new client is created per call with the given timeout. When the timeout is
            // exceeded, the call throws TaskCanceledException, which is caught below.
            using var client = new HttpClient { Timeout = timeout };
            using var response = await client.PostAsJsonAsync(GetCloudUrl() + path, payload);
            var raw = await response.Content.ReadAsStringAsync();
            T? body = null;
            // HTML or empty bodies are not parsed, and malformed JSON leaves body null. Status and
            // raw text are kept in both cases, so the policy can still classify the reply; non-2xx
            // bodies are parsed as well.
            if (!LicenseGatePolicy.IsHtmlOrEmptyBody(raw))
            {
                try { body = JsonSerializer.Deserialize<T>(raw, JsonOptions); }
                catch (JsonException) { }
            }
            return new HttpReply<T>((int)response.StatusCode, raw, body, false);
        }
        catch (TaskCanceledException)
        {
            // Reported as status 0 with TimedOut set.
            return new HttpReply<T>(0, null, null, true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[LicenseService] Lisans sunucusuna ulasilamadi: {Path}", path);
            // Any other failure is status 0 without TimedOut, which callers report as a connection
            // failure.
            return new HttpReply<T>(0, null, null, false);
        }
    }

    private sealed record HttpReply<T>(int Status, string? Raw, T? Body, bool TimedOut) where T : class;

    private static bool LocalStillValid(DateTime nowUtc) =>
        LicenseGatePolicy.LocalLicenseStillValid(ReadUtc(PrefValidUntil), nowUtc, Preferences.Default.Get(PrefServerInvalid, false));

    private static bool IsClockTampered(DateTime nowUtc) =>
        ReadUtc(PrefLastSeen) is { } lastSeen && nowUtc + ClockTolerance < lastSeen;

    private static DateTime? ReadUtc(string key)
    {
        var stored = Preferences.Default.Get(key, string.Empty);
        // RoundtripKind keeps the Kind written by the "o" format. A blank or unparsable value
        // gives null.
        return DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? LicenseGatePolicy.NormalizeUtc(parsed)
            : null;
    }

    private static void WriteUtc(string key, DateTime utc) =>
        Preferences.Default.Set(key, LicenseGatePolicy.NormalizeUtc(utc).ToString("o", CultureInfo.InvariantCulture));

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Failures are logged and read as null, so GetDeviceSerialAsync creates a serial and the
    /// verify request carries no token.
    /// </summary>
    private async Task<string?> ReadSecureAsync(string key)
    {
        try
        {
            return await SecureStorage.Default.GetAsync(key);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[LicenseService] SecureStorage okunamadi");
            return null;
        }
    }

    /// <summary>
    /// Failures are logged and swallowed; for the serial, the copy in Preferences still remains.
    /// </summary>
    private async Task WriteSecureAsync(string key, string value)
    {
        try
        {
            await SecureStorage.Default.SetAsync(key, value);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[LicenseService] SecureStorage yazilamadi");
        }
    }
}

/*
 * Checks a remote service for a newer app build, then downloads, verifies and hands off the
 * installer package. CheckForUpdateAsync reads the installed version and, within a two-minute
 * window, reuses the last successful result. Otherwise it queries two endpoints through
 * QueryLatestWithRetriesAsync, which parses replies with ParseVersionDto and its Read helpers, and
 * compares versions with IsNewerVersion. The base address comes from the license service unless
 * that address is a local host. DownloadAndInstallAsync takes an AppVersionDto from a check,
 * streams the file into the cache directory, requires a matching SHA-256 and passes the path to
 * the installer.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using IxveRo.Services.Activation;
using IxveRo.Services.Device;
using System.Text.Json.Serialization;

namespace IxveRo.Services.Updates
{
    public class AppUpdateService : IAppUpdateService
    {
        /// <summary>
        /// Number of rounds over the endpoint list; in each round the endpoints are tried in order
        /// until one succeeds or a transient failure ends the round.
        /// </summary>
        private const int MaxQueryAttempts = 3;
        /// <summary>
        /// The base delay is multiplied by the number of the previous round, giving 700 ms before
        /// round 2 and 1400 ms before round 3.
        /// </summary>
        private const int RetryDelayMs = 700;
        /// <summary>
        /// Base address used instead of the configured cloud address when that address is a local
        /// host.
        /// </summary>
        private const string ProductionUpdateBaseUrl = "https://updates.example";

        private readonly ILicenseService _licenseService;
        private readonly IApkInstaller _apkInstaller;
        private readonly ILogger<AppUpdateService> _logger;
        /// <summary>
        /// Last successful check result, reused by CheckForUpdateAsync within MinCheckInterval;
        /// failed checks never replace it.
        /// </summary>
        private UpdateCheckResult? _lastResult;
        /// <summary>
        /// Installed build code at the time _lastResult was stored; if the current code differs,
        /// the cache is bypassed.
        /// </summary>
        private long _lastInstalledCode;
        /// <summary>
        /// Lets only one check run at a time, so a concurrent caller waits and can then be served
        /// from the cache the first call filled.
        /// </summary>
        private readonly SemaphoreSlim _checkGate = new(1, 1);
        private static readonly TimeSpan MinCheckInterval = TimeSpan.FromMinutes(2);
        /// <summary>
        /// MinValue makes the first elapsed-time comparison exceed the interval, so the first call
        /// always queries.
        /// </summary>
        private DateTime _lastCheckUtc = DateTime.MinValue;

        public AppUpdateService(
            ILicenseService licenseService,
            IApkInstaller apkInstaller,
            ILogger<AppUpdateService> logger)
        {
            _licenseService = licenseService;
            _apkInstaller = apkInstaller;
            _logger = logger;
        }

        /// <summary>
        /// A build string that is not a whole number leaves the code at 0, which makes
        /// IsNewerVersion fall back to comparing names.
        /// </summary>
        public static (string VersionName, long VersionCode) GetInstalledAppVersion()
        {
            // AppInfo sınıfından mevcut versiyon bilgilerini okur
            var versionName = AppInfo.Current.VersionString ?? string.Empty;
            long.TryParse(AppInfo.Current.BuildString, out var versionCode);

            return (versionName, versionCode);
        }

        /// <summary>
        /// Sunucudaki sürümün kurulu sürümden daha yeni olup olmadığını belirler.
        /// </summary>
        public static bool IsNewerVersion(
            AppVersionDto serverVersion,
            string installedVersionName,
            long installedVersionCode)
        {
            if (serverVersion == null)
                return false;

            // Iki taraf da versionCode bildiriyorsa karsilastirma versionCode ile yapilir
            if (serverVersion.VersionCode > 0 && installedVersionCode > 0)
            {
                // Example: a server code of 42 against an installed 41 returns true; equal codes
                // return false even if the names differ.
                return serverVersion.VersionCode > installedVersionCode;
            }

            // Servis farkli formatta bosa dustuyse semantik surum yedek olarak kullanilir.
            if (!string.IsNullOrWhiteSpace(serverVersion.LatestVersion) &&
                !string.IsNullOrWhiteSpace(installedVersionName))
            {
                // Both sides are reduced to their numeric core so Version.TryParse can accept
                // them, e.g. "v1.4.0-beta+7" becomes "1.4.0".
                var serverStr = CleanVersionString(serverVersion.LatestVersion);
                var installedStr = CleanVersionString(installedVersionName);

                // Version.TryParse needs two to four numeric parts, so a bare "3" or a non-numeric
                // name fails here and the method returns false.
                if (Version.TryParse(serverStr, out var serverParsed) &&
                    Version.TryParse(installedStr, out var installedParsed))
                {
                    return serverParsed > installedParsed;
                }
            }

            // If either side lacks a code and the names cannot be compared, no update is reported.
            return false;
        }

        /// <summary>
        /// Trims the input, drops one leading v or V, then cuts from the first '-' and then from
        /// the first '+'; blank input becomes "0.0.0".
        /// </summary>
        private static string CleanVersionString(string ver)
        {
            if (string.IsNullOrWhiteSpace(ver)) return "0.0.0";
            ver = ver.Trim();
            if (ver.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                ver = ver.Substring(1);
            var dashIndex = ver.IndexOf('-');
            if (dashIndex >= 0)
                ver = ver.Substring(0, dashIndex);
            var plusIndex = ver.IndexOf('+');
            if (plusIndex >= 0)
                ver = ver.Substring(0, plusIndex);
            return ver;
        }

        /// <summary>
        /// Every path returns a new UpdateCheckResult; exceptions raised inside the gate become a
        /// failed result instead of propagating.
        /// </summary>
        public async Task<UpdateCheckResult> CheckForUpdateAsync(bool forceRefresh = false)
        {
            // Read before waiting on the gate, so the cache test compares against the build that
            // is running now.
            var (installedName, installedCode) = GetInstalledAppVersion();

            await _checkGate.WaitAsync();
            try
            {
                // The cache is used only when the call is not forced, the previous query
                // succeeded, the installed code is unchanged and less than two minutes have
                // passed.
                if (!forceRefresh && _lastResult != null &&
                    _lastResult.IsSuccessfulQuery &&
                    _lastInstalledCode == installedCode &&
                    DateTime.UtcNow - _lastCheckUtc < MinCheckInterval)
                {
                    // The stored server info is compared again with the current version, and
                    // VersionInfo is returned only when it is newer.
                    var cachedHas = _lastResult.VersionInfo != null &&
                                    IsNewerVersion(_lastResult.VersionInfo, installedName, installedCode);
                    LogUpdate($"onbellek kullanildi mevcutVersionCode={installedCode} guncellemeVarMi={cachedHas}");
                    return new UpdateCheckResult
                    {
                        HasUpdate = cachedHas,
                        CurrentVersion = installedName,
                        CurrentVersionCode = installedCode,
                        VersionInfo = cachedHas ? _lastResult.VersionInfo : null
                    };
                }

                LogUpdate($"kontrol basladi mevcut={installedName} versionCode={installedCode} forceRefresh={forceRefresh}");
                var baseUrl = ResolveUpdateBaseUrl();
                // A new client is created for each check; a 12-second timeout surfaces as a
                // cancellation exception, which ClassifyException maps to Timeout.
                using var http = new HttpClient();
                http.Timeout = TimeSpan.FromSeconds(12);
                http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "IxveRo");
                http.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");

                // Both endpoints carry the installed code and are tried in this order in every
                // round.
                var endpoints = new[]
                {
                    $"{baseUrl}/api/app-updates/latest?appCode=IxveRo&versionCode={installedCode}",
                    $"{baseUrl}/api/v1/app/version?appCode=IxveRo&versionCode={installedCode}"
                };

                var (versionDto, lastError, failure) = await QueryLatestWithRetriesAsync(http, endpoints);

                // A reply that has neither a version string nor a positive code counts as a failed
                // query.
                if (versionDto == null || (string.IsNullOrWhiteSpace(versionDto.LatestVersion) && versionDto.VersionCode <= 0))
                {
                    var errorText = string.IsNullOrWhiteSpace(lastError)
                        ? "Güncelleme sunucusuna erişilemedi."
                        : lastError;
                    LogUpdate(errorText, warning: true);
                    return new UpdateCheckResult
                    {
                        HasUpdate = false,
                        CurrentVersion = installedName,
                        CurrentVersionCode = installedCode,
                        ErrorMessage = errorText,
                        Failure = failure == UpdateCheckFailure.None ? UpdateCheckFailure.ApiError : failure
                    };
                }

                var hasUpdate = IsNewerVersion(versionDto, installedName, installedCode);
                LogUpdate($"mevcutVersionCode={installedCode} sunucuVersionCode={versionDto.VersionCode} sunucuVersion={versionDto.LatestVersion} zorunlu={versionDto.IsMandatory} guncellemeVarMi={hasUpdate}");

                _logger.LogInformation("Sürüm kontrolü: Kurulu={Name} (kod:{Code}), Sunucu={ServerName} (kod:{ServerCode}) -> GüncellemeVarMi={HasUpdate}",
                    installedName, installedCode, versionDto.LatestVersion, versionDto.VersionCode, hasUpdate);

                // Only this success result is passed to RememberCheck, so any failure is queried
                // again on the next call.
                var successResult = new UpdateCheckResult
                {
                    HasUpdate = hasUpdate,
                    CurrentVersion = PelvaZaVersion.Normalize(installedName),
                    CurrentVersionCode = installedCode,
                    VersionInfo = versionDto
                };
                RememberCheck(successResult, installedCode);
                return successResult;
            }
            catch (Exception ex)
            {
                // Exceptions thrown outside the per-request handling, such as while resolving the
                // base address, land here, and the result is not cached.
                var failure = ClassifyException(ex);
                LogUpdate($"api baglanti hatasi: {ex.GetType().Name}", warning: true);
                _logger.LogWarning(ex, "Güncelleme kontrolü sırasında hata oluştu");
                return new UpdateCheckResult
                {
                    HasUpdate = false,
                    CurrentVersion = installedName,
                    CurrentVersionCode = installedCode,
                    ErrorMessage = ex.Message,
                    Failure = failure
                };
            }
            finally
            {
                _checkGate.Release();
            }
        }

        /// <summary>
        /// Returns the first reply that has a positive code or a non-blank version, with an empty
        /// error and None; otherwise it returns null with the last error text and classification
        /// seen. Example: if both endpoints answer 404, each round logs two failures, and after
        /// three rounds the second endpoint's 404 is returned as ApiError.
        /// </summary>
        private async Task<(AppVersionDto? Dto, string LastError, UpdateCheckFailure Failure)> QueryLatestWithRetriesAsync(
            HttpClient http,
            string[] endpoints)
        {
            var lastError = string.Empty;
            var failure = UpdateCheckFailure.ApiError;

            for (var attempt = 1; attempt <= MaxQueryAttempts; attempt++)
            {
                if (attempt > 1)
                {
                    LogUpdate($"gecici hata, yeniden deneme {attempt}/{MaxQueryAttempts}");
                    await Task.Delay(RetryDelayMs * (attempt - 1));
                }

                foreach (var url in endpoints)
                {
                    LogUpdate($"api istegi gonderildi: {url}");
                    try
                    {
                        using var response = await http.GetAsync(url);

                        if (!response.IsSuccessStatusCode)
                        {
                            lastError = $"HTTP {(int)response.StatusCode} {url}";
                            failure = UpdateCheckFailure.ApiError;
                            LogUpdate($"api yaniti basarisiz: {lastError}", warning: true);

                            // 404 veya geçersiz istek gibi hatalarda endpoint denemeye devam et.
                            // Sadece geçici sunucu hatalarında (5xx, 408, 429) denemeyi kes.
                            var statusCode = (int)response.StatusCode;
                            // The break leaves the endpoint loop, so the next round starts again
                            // from the first endpoint; a 404 from the first endpoint instead moves
                            // on to the second endpoint in the same round.
                            if (statusCode >= 500 || statusCode == 408 || statusCode == 429)
                            {
                                break;
                            }
                            continue;
                        }

                        var payload = await response.Content.ReadAsStringAsync();
                        var parsed = ParseVersionDto(payload);
                        if (parsed != null)
                        {
                            // A reply that has only a code gets that code, passed through
                            // PelvaZaVersion.Normalize, as its version text.
                            if (string.IsNullOrWhiteSpace(parsed.LatestVersion) && parsed.VersionCode > 0)
                            {
                                parsed.LatestVersion = PelvaZaVersion.Normalize(parsed.VersionCode.ToString());
                            }

                            if (parsed.VersionCode > 0 || !string.IsNullOrWhiteSpace(parsed.LatestVersion))
                            {
                                // The version text is normalized before it leaves this method, so
                                // callers always see the PelvaZaVersion.Normalize form.
                                parsed.LatestVersion = PelvaZaVersion.Normalize(parsed.LatestVersion);
                                return (parsed, string.Empty, UpdateCheckFailure.None);
                            }
                        }

                        // Reached for an unparsable body or one with neither field; the loop then
                        // moves on to the next endpoint.
                        lastError = $"sunucu yaniti surum bilgisi icermiyor: {url}";
                        failure = UpdateCheckFailure.ApiError;
                        LogUpdate(lastError, warning: true);
                    }
                    catch (Exception requestEx)
                    {
                        failure = ClassifyException(requestEx);
                        // No-internet and timeout failures get fixed user-facing text; any other
                        // failure keeps the exception type name and message.
                        lastError = failure switch
                        {
                            UpdateCheckFailure.NoInternet => "İnternet bağlantısı yok.",
                            UpdateCheckFailure.Timeout => "Güncelleme sunucusu zaman aşımına uğradı.",
                            _ => $"{requestEx.GetType().Name} {requestEx.Message}"
                        };
                        LogUpdate($"api baglanti hatasi: {lastError}", warning: true);

                        // Taşıma katmanı hataları (ağ kesildi, timeout) endpoint fark etmeksizin
                        // tekrar denemeye değerdir; sorun yerel ağ katmanındadır.
                        break;
                    }
                }
            }

            return (null, lastError, failure);
        }

        /// <summary>
        /// Maps exceptions to failure kinds by type. An HttpClient timeout arrives as
        /// TaskCanceledException, which is treated as Timeout, as is any other cancellation.
        /// </summary>
        private static UpdateCheckFailure ClassifyException(Exception ex)
        {
            if (ex is TimeoutException)
            {
                return UpdateCheckFailure.Timeout;
            }

            if (ex is TaskCanceledException or OperationCanceledException)
            {
                return UpdateCheckFailure.Timeout;
            }

            if (ex is HttpRequestException httpEx)
            {
                // For request errors, the outer and inner messages are lowercased and searched for
                // network keywords; e.g. a message containing "Connection refused" matches
                // "connection" and yields NoInternet.
                var message = (httpEx.Message + " " + (httpEx.InnerException?.Message ?? string.Empty)).ToLowerInvariant();
                if (message.Contains("network") || message.Contains("name or service")
                    || message.Contains("no address") || message.Contains("unreachable")
                    || message.Contains("connection") || message.Contains("internet"))
                {
                    return UpdateCheckFailure.NoInternet;
                }

                return UpdateCheckFailure.ApiError;
            }

            // Other I/O errors count as lost connectivity, and anything not matched above is
            // ApiError.
            if (ex is IOException)
            {
                return UpdateCheckFailure.NoInternet;
            }

            return UpdateCheckFailure.ApiError;
        }

        /// <summary>
        /// A local-host cloud address is replaced by the production constant; any other value is
        /// trimmed and stripped of trailing slashes so endpoint paths can be appended.
        /// </summary>
        private string ResolveUpdateBaseUrl()
        {
            var cloudUrl = _licenseService.GetCloudUrl();
            if (IsLocalDevelopmentHost(cloudUrl))
            {
                LogUpdate("yerel gelistirme adresi yok sayildi, canli guncelleme servisi kullanilacak");
                return ProductionUpdateBaseUrl;
            }

            return cloudUrl.Trim().TrimEnd('/');
        }

        private static bool IsLocalDevelopmentHost(string url)
        {
            // An address that does not parse as absolute is not treated as local, so the caller
            // uses it as configured.
            if (!Uri.TryCreate((url ?? string.Empty).Trim(), UriKind.Absolute, out var uri))
            {
                return false;
            }

            var host = uri.Host;
            // Host matching is exact, so a local machine reached under any other name or address
            // is not replaced.
            return host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
                || host.Equals("::1", StringComparison.OrdinalIgnoreCase)
                || host.Equals("10.0.2.2", StringComparison.OrdinalIgnoreCase)
                || host.Equals("10.0.3.2", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads fields by hand rather than through the DTO's attributes, so alternate names and
        /// numeric strings are accepted; a body that is blank, malformed or not a JSON object
        /// yields null.
        /// </summary>
        private static AppVersionDto? ParseVersionDto(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;

            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    return null;

                // A reply wrapped as an object under "data" is unwrapped; otherwise the top level
                // is read.
                if (root.TryGetProperty("data", out var dataElement) &&
                    dataElement.ValueKind == JsonValueKind.Object)
                {
                    root = dataElement;
                }

                return new AppVersionDto
                {
                    LatestVersion = ReadString(root, "latestVersion", "versionName", "LatestVersion", "VersionName", "version", "Version"),
                    VersionCode = (int)ReadInt64(root, "versionCode", "VersionCode"),
                    DownloadUrl = ReadString(root, "downloadUrl", "DownloadUrl"),
                    Sha256 = ReadString(root, "sha256", "Sha256"),
                    ReleaseNotes = ReadString(root, "releaseNotes", "ReleaseNotes"),
                    IsMandatory = ReadBool(root, "isMandatory", "IsMandatory"),
                    FileSizeBytes = ReadInt64(root, "fileSizeBytes", "fileSize", "FileSizeBytes", "FileSize")
                };
            }
            catch
            {
                // Parse errors are turned into null, so the caller records a missing-version error
                // and tries the next endpoint.
                return null;
            }
        }

        /// <summary>
        /// A name whose value is not a string, or is blank, is skipped and the next name is tried;
        /// returns "" when none fits.
        /// </summary>
        private static string ReadString(JsonElement root, params string[] names)
        {
            foreach (var name in names)
            {
                if (root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                {
                    var text = value.GetString();
                    if (!string.IsNullOrWhiteSpace(text))
                        return text.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Accepts a JSON integer or a string that holds one; fractional numbers and other kinds
        /// are skipped, and 0 is returned when no name matches.
        /// </summary>
        private static long ReadInt64(JsonElement root, params string[] names)
        {
            foreach (var name in names)
            {
                if (!root.TryGetProperty(name, out var value))
                    continue;

                if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number))
                    return number;

                if (value.ValueKind == JsonValueKind.String &&
                    long.TryParse(value.GetString(), out var parsed))
                {
                    return parsed;
                }
            }

            return 0L;
        }

        /// <summary>
        /// Accepts JSON true/false, or a string that bool.TryParse accepts such as "True"; defaults
        /// to false.
        /// </summary>
        private static bool ReadBool(JsonElement root, params string[] names)
        {
            foreach (var name in names)
            {
                if (!root.TryGetProperty(name, out var value))
                    continue;

                if (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    return value.GetBoolean();

                if (value.ValueKind == JsonValueKind.String &&
                    bool.TryParse(value.GetString(), out var parsed))
                {
                    return parsed;
                }
            }

            return false;
        }

        /// <summary>
        /// Called only after a successful query; the timestamp starts the two-minute cache window.
        /// </summary>
        private void RememberCheck(UpdateCheckResult result, long installedCode)
        {
            _lastResult = result;
            _lastInstalledCode = installedCode;
            _lastCheckUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// All update log lines share one fixed prefix template, so they can be filtered together.
        /// </summary>
        private void LogUpdate(string message, bool warning = false)
        {
            if (warning)
            {
                _logger.LogWarning("MelvotroUpdate {Message}", message);
                return;
            }

            _logger.LogInformation("MelvotroUpdate {Message}", message);
        }


        /// <summary>
        /// Returns true only when the file downloaded, its hash matched and the installer reported
        /// success; every failure is reported through statusCallback and returns false instead of
        /// throwing.
        /// </summary>
        public async Task<bool> DownloadAndInstallAsync(
            AppVersionDto versionInfo,
            IProgress<int>? progress = null,
            Action<string>? statusCallback = null)
        {
            try
            {
                statusCallback?.Invoke("Güncelleme paketi indiriliyor...");

                var baseUrl = ResolveUpdateBaseUrl();

                // İndirme Bağlantısını Çöz
                var apkUrl = versionInfo.DownloadUrl;
                // A download path without an http or https scheme is treated as relative to the
                // update base address and joined to it with exactly one slash.
                if (!apkUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !apkUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    apkUrl = baseUrl.TrimEnd('/') + "/" + apkUrl.TrimStart('/');
                }

                var cacheDir = Path.Combine(FileSystem.CacheDirectory, "updates");
                if (!Directory.Exists(cacheDir))
                    Directory.CreateDirectory(cacheDir);

                // The file name includes LatestVersion; an old copy for the same version is
                // deleted so the download starts from an empty file.
                var localApkPath = Path.Combine(cacheDir, $"pelvaza_{versionInfo.LatestVersion}.apk");
                if (File.Exists(localApkPath))
                    File.Delete(localApkPath);

                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromMinutes(10); // Büyük dosyalar için geniş zaman aşımı

                // ResponseHeadersRead lets the body stream to disk instead of being buffered whole
                // in memory.
                using var response = await httpClient.GetAsync(apkUrl, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                // Falls back to the size from the version reply when no Content-Length is sent;
                // with neither, no progress is reported.
                var totalBytes = response.Content.Headers.ContentLength ?? versionInfo.FileSizeBytes;

                using (var contentStream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new FileStream(localApkPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                {
                    var buffer = new byte[81920];
                    long totalRead = 0;
                    int read;

                    while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer.AsMemory(0, read));
                        totalRead += read;

                        if (totalBytes > 0)
                        {
                            // Example: after 409600 of 819200 bytes the reported value is 50.
                            var progressPercent = (int)((totalRead * 100) / totalBytes);
                            progress?.Report(progressPercent);
                        }
                    }
                }

                // Bütünlük Doğrula (Sha256)
                statusCallback?.Invoke("Dosya bütünlüğü (SHA-256) doğrulanıyor...");
                // A reply without a hash is refused outright, and the downloaded file is removed.
                if (string.IsNullOrWhiteSpace(versionInfo.Sha256))
                {
                    _logger.LogError("Güncelleme bilgisinde SHA-256 değeri bulunamadı, kurulum yapılmadı.");
                    statusCallback?.Invoke("Güvenlik hatası: APK dosyasının bütünlüğü doğrulanamadı.");

                    // Doğrulanamayan dosyayı temizle
                    try { File.Delete(localApkPath); } catch { }
                    return false;
                }

                {
                    // The using block above has closed the write streams, so the file is complete
                    // before it is reopened here for hashing.
                    using var sha256 = SHA256.Create();
                    using var fileStreamForHash = File.OpenRead(localApkPath);
                    var hashBytes = await sha256.ComputeHashAsync(fileStreamForHash);
                    // ToHexString produces uppercase, so both sides are lowercased before they are
                    // compared.
                    var hashHex = Convert.ToHexString(hashBytes).ToLowerInvariant();

                    if (!hashHex.Equals(versionInfo.Sha256.ToLowerInvariant()))
                    {
                        _logger.LogError("Bütünlük doğrulama hatası! Beklenen: {Expected}, Hesaplanan: {Computed}", versionInfo.Sha256, hashHex);
                        statusCallback?.Invoke("Güvenlik hatası: APK dosyasının bütünlüğü doğrulanamadı.");

                        // Hatalı dosyayı temizle
                        try { File.Delete(localApkPath); } catch { }
                        return false;
                    }
                }

                // APK İndirme Başarılı, Kurulumu Başlat
                statusCallback?.Invoke("Kurulum başlatılıyor...");
                _logger.LogInformation("APK doğrulaması başarılı, kuruluma geçiliyor: {Path}", localApkPath);

                var installResult = await _apkInstaller.InstallApkAsync(localApkPath);
                if (!installResult)
                {
                    // The installer's own LastError text is passed on when it has one.
                    statusCallback?.Invoke(string.IsNullOrWhiteSpace(_apkInstaller.LastError)
                        ? "Güncelleme kurulumu başlatılamadı."
                        : _apkInstaller.LastError);
                }

                return installResult;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Güncelleme indirme/kurulum hatası");
                statusCallback?.Invoke($"Hata: {ex.Message}");
                return false;
            }
        }
    }
}

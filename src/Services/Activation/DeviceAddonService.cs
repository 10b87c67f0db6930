/*
 * Keeps the device's add-on permissions in MAUI Preferences and refreshes them from the cloud
 * activation service. The properties read the cached flags, so the last known values keep working
 * offline. SyncAddonsAsync sends device serial, license key and app version to the sync-addons
 * endpoint. On a successful answer it writes the flags through UpdateAddonPermissions, which
 * raises OnAddonsChanged only when a flag really changed. One sync runs automatically a few
 * seconds after construction.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace IxveRo.Services.Activation;

public class DeviceAddonService : IDeviceAddonService
{
    private const string PrefKeyMelvotroAi = "melvotro.addon.melvotro_ai";
    private const string PrefKeyWhatsApp = "melvotro.addon.whatsapp";
    private const string PrefKeyLastSyncUtc = "melvotro.addon.last_sync_utc";

    private readonly ILicenseService _licenseService;
    private readonly ILogger<DeviceAddonService> _logger;
    private readonly Timer _periodicTimer;

    public event Action? OnAddonsChanged;

    /// <summary>
    /// When nothing has been stored yet, the AI add-on reads as enabled and WhatsApp as disabled.
    /// </summary>
    public bool IsMelvotroAiEnabled => Preferences.Default.Get(PrefKeyMelvotroAi, true);

    public bool IsWhatsAppEnabled => Preferences.Default.Get(PrefKeyWhatsApp, false);

    public DateTime? LastSyncedUtc
    {
        get
        {
            var stored = Preferences.Default.Get(PrefKeyLastSyncUtc, string.Empty);
            // The timestamp is written with the round-trip "o" format, and RoundtripKind parses it
            // back with its UTC kind. A missing or unparsable value gives null.
            if (!DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
                return null;
            return parsed;
        }
    }

    public DeviceAddonService(ILicenseService licenseService, ILogger<DeviceAddonService> logger)
    {
        _licenseService = licenseService;
        _logger = logger;
        // The timer fires once, 5 seconds after construction; the infinite period means it never
        // repeats. Any exception from the async callback is caught and logged at debug level,
        // because nothing awaits that callback. The field keeps the timer referenced for the
        // service's lifetime.
        _periodicTimer = new Timer(async _ =>
        {
            try
            {
                await SyncAddonsAsync();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Eklenti ilk esitleme uyarisi");
            }
        }, null, TimeSpan.FromSeconds(5), Timeout.InfiniteTimeSpan);
    }

    public void UpdateAddonPermissions(bool melvotroAi, bool whatsApp)
    {
        // The change check has to run before the writes below, because the properties read the
        // stored values.
        var changed = IsMelvotroAiEnabled != melvotroAi || IsWhatsAppEnabled != whatsApp;
        Preferences.Default.Set(PrefKeyMelvotroAi, melvotroAi);
        Preferences.Default.Set(PrefKeyWhatsApp, whatsApp);
        // The sync time is stamped on every call, even when neither flag changed.
        Preferences.Default.Set(PrefKeyLastSyncUtc, DateTime.UtcNow.ToString("o"));
        if (changed)
        {
            _logger.LogInformation("[DeviceAddonService] Yetkiler guncellendi: MelvotroAI={MelvotroAi}, WhatsApp={WhatsApp}", melvotroAi, whatsApp);
            OnAddonsChanged?.Invoke();
        }
    }

    public async Task<bool> SyncAddonsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Any early return leaves the cached flags untouched, so an unactivated device or one
            // with missing credentials keeps its previous permissions.
            if (!await _licenseService.IsActivatedAsync())
                return false;

            var deviceSerial = await _licenseService.GetDeviceSerialAsync();
            var licenseKey = _licenseService.GetLicenseKey();
            if (string.IsNullOrWhiteSpace(deviceSerial) || string.IsNullOrWhiteSpace(licenseKey))
                return false;

            var cloudUrl = _licenseService.GetCloudUrl();
            var payload = new
            {
                DeviceSerial = deviceSerial,
                LicenseKey = licenseKey,
                AppVersion = AppInfo.Current.VersionString
            };

            // The short 6-second timeout bounds the call. A timeout or connection error lands in
            // the catch below and yields false.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            var response = await client.PostAsJsonAsync(cloudUrl + "/api/v1/activation/sync-addons", payload, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<DeviceAddonSyncResponse>(
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                    cancellationToken);
                // Flags are applied only when the body reports Success and includes Addons. Any
                // other successful-status body returns false without logging.
                if (result is { Success: true, Addons: not null })
                {
                    UpdateAddonPermissions(result.Addons.MelvotroAi, result.Addons.WhatsApp);
                    return true;
                }
            }
            else
            {
                _logger.LogWarning("[DeviceAddonService] Sync-addons HTTP {Status}", response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[DeviceAddonService] Eklenti esitleme baglanti hatasi (Cevrimdisi onbellek kullaniliyor)");
        }

        return false;
    }
}

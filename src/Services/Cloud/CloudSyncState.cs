/*
 * Holds the app-wide cloud connection status, its screen text, the last error and the connected
 * tenant, firm and name. Writes happen under one lock. Changed is raised after the lock is
 * released, and only when a compared value actually differs. Set merges identity values: a null or
 * blank argument keeps the previous one, while Disabled clears all three and also the SignalR
 * flag. LoadPersisted seeds the state from the settings store at startup. MarkSuccess records the
 * success time in memory and in the store without raising Changed.
 */
using IxveRo.Services.Sync;
namespace IxveRo.Services.Cloud;

public sealed class CloudSyncState
{
    /// <summary>
    /// Serializes Set, SetSignalRConnected and MarkSuccess; property getters read without taking
    /// it.
    /// </summary>
    private readonly object _sync = new();

    public CloudConnectionStatus Status { get; private set; } = CloudConnectionStatus.Disabled;
    public string StatusText { get; private set; } = "Bulut Kapalı";
    public string? LastError { get; private set; }
    public DateTime? LastSuccessUtc { get; private set; }

    public int? ConnectedTenantId { get; private set; }
    public int? ConnectedFirmaId { get; private set; }
    public string? FirmaName { get; private set; }
    public bool IsSignalRConnected { get; private set; }

    /// <summary>
    /// True only for Connected and Syncing; Connecting, Offline and Disabled count as not live.
    /// </summary>
    public bool IsLive =>
        Status == CloudConnectionStatus.Connected || Status == CloudConnectionStatus.Syncing;

    /// <summary>
    /// Connected has three outcomes: no LastError gives the fixed online text; an error with a
    /// non-blank StatusText shows StatusText; an error with a blank StatusText gives the
    /// catalog-incomplete text. Disabled has no own case, so it shows StatusText when non-blank and
    /// the fixed disabled text otherwise.
    /// </summary>
    public string MainScreenText =>
        Status switch
        {
            CloudConnectionStatus.Syncing => "Senkronize Ediliyor",
            CloudConnectionStatus.Connected when string.IsNullOrWhiteSpace(LastError) => "Bulut Online",
            CloudConnectionStatus.Connected when !string.IsNullOrWhiteSpace(StatusText) => StatusText!,
            CloudConnectionStatus.Connected => "Katalog senkronu tamamlanmadı",
            CloudConnectionStatus.Connecting => "Bağlanıyor",
            CloudConnectionStatus.Offline => "Çevrimdışı",
            _ when !string.IsNullOrWhiteSpace(StatusText) => StatusText!,
            _ => "Bulut Kapalı",
        };

    /// <summary>
    /// Raised on whichever thread called the mutating method, never while the lock is held.
    /// </summary>
    public event Action? Changed;

    public void LoadPersisted()
    {
        LastSuccessUtc = CloudSyncSettingsStore.GetLastSuccessUtc();
        if (!CloudSyncSettingsStore.IsEnabled)
        {
            // The current ids passed here have no effect, because Set clears identity for
            // Disabled.
            Set(CloudConnectionStatus.Disabled, "Bulut Kapalı", null, ConnectedTenantId, ConnectedFirmaId, FirmaName);
            return;
        }

        // Passing the current ids keeps them, the same result Set gives for null arguments.
        Set(CloudConnectionStatus.Connecting, "Bağlanıyor", null, ConnectedTenantId, ConnectedFirmaId, FirmaName);
    }

    public void Set(CloudConnectionStatus status, string text, string? error = null, int? tenantId = null, int? firmaId = null, string? firmaName = null)
    {
        bool changed;
        lock (_sync)
        {
            // Merge example: with ConnectedTenantId 5, Set(Connected, "x") keeps 5 and Set(...,
            // tenantId: 7) makes it 7; only Disabled can return the ids to null.
            var newTenant = tenantId ?? ConnectedTenantId;
            var newFirma = firmaId ?? ConnectedFirmaId;
            var newName = !string.IsNullOrWhiteSpace(firmaName) ? firmaName : FirmaName;

            if (status == CloudConnectionStatus.Disabled)
            {
                newTenant = null;
                newFirma = null;
                newName = null;
            }

            // Computed against the old values before any assignment, using ordinal string
            // comparison; IsSignalRConnected is not part of this check.
            changed = Status != status
                      || !string.Equals(StatusText, text, StringComparison.Ordinal)
                      || !string.Equals(LastError, error, StringComparison.Ordinal)
                      || ConnectedTenantId != newTenant
                      || ConnectedFirmaId != newFirma
                      || !string.Equals(FirmaName, newName, StringComparison.Ordinal);

            Status = status;
            StatusText = text;
            LastError = error;
            ConnectedTenantId = newTenant;
            ConnectedFirmaId = newFirma;
            FirmaName = newName;

            // The SignalR flag is reset here but is not counted in changed.
            if (status == CloudConnectionStatus.Disabled)
                IsSignalRConnected = false;
        }

        // Invoked outside the lock so handlers that read or set state run without holding it.
        if (changed)
            Changed?.Invoke();
    }

    public void SetSignalRConnected(bool isConnected)
    {
        bool changed;
        lock (_sync)
        {
            changed = IsSignalRConnected != isConnected;
            IsSignalRConnected = isConnected;
        }

        if (changed)
            Changed?.Invoke();
    }

    /// <summary>
    /// Updates only the timestamp and raises no Changed; persisting happens after the lock is
    /// released.
    /// </summary>
    public void MarkSuccess(DateTime utc)
    {
        lock (_sync)
        {
            LastSuccessUtc = utc;
        }

        CloudSyncSettingsStore.SetLastSuccessUtc(utc);
    }
}

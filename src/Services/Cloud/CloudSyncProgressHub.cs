namespace IxveRo.Services.Cloud;

/// <summary>
/// İlk senkron ekranına ilerleme yayını. Servisler yalnızca etkileşimli oturumda rapor verir;
/// ekran oturumu açar, Changed ile <see cref="Snapshot"/> değişimlerini izler.
/// </summary>
public sealed class CloudSyncProgressHub
{
    public bool IsInteractiveSession { get; set; }

    public CloudSyncProgressSnapshot Snapshot { get; private set; } =
        new(false, false, CloudSyncProgressPhase.Idle, "", null, null, null, null, null, false);

    public event Action<CloudSyncProgressSnapshot>? Changed;

    /// <summary>Percent is filled only when both counts are known, e.g. 3 of 12 gives 25.</summary>
    public void Report(CloudSyncProgressPhase phase, string title, int? current = null, int? total = null)
    {
        int? percent = current is { } c && total is > 0 ? Math.Clamp(c * 100 / total.Value, 0, 100) : null;
        var snapshot = new CloudSyncProgressSnapshot(
            true, IsInteractiveSession, phase, title, null, percent, current, total, null, false);
        Snapshot = snapshot;
        Changed?.Invoke(snapshot);
    }
}

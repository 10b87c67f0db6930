namespace IxveRo.Services.Device;

/// <summary>
/// Açılışta bağlantıyı kendisi denetler: internet yoksa uyarı görünür; bağlantı gelince gizlenir
/// ve InternetBecameAvailable yayınlanır.
/// </summary>
public sealed class OfflineBootNoticeService : IOfflineBootNoticeService
{
    private bool _online;

    public OfflineBootNoticeService()
    {
        _online = Connectivity.Current.NetworkAccess == NetworkAccess.Internet;
        IsVisible = !_online;
        Connectivity.ConnectivityChanged += OnConnectivityChanged;
    }

    public bool IsVisible { get; private set; }

    public event Action? Changed;

    public event Action? InternetBecameAvailable;

    public void Dismiss() => Hide();

    private void Hide()
    {
        if (!IsVisible) return;
        IsVisible = false;
        Changed?.Invoke();
    }

    private void OnConnectivityChanged(object? sender, ConnectivityChangedEventArgs e)
    {
        var online = e.NetworkAccess == NetworkAccess.Internet;
        // Only the offline-to-online transition counts; repeated change events stay silent.
        if (online == _online) return;
        _online = online;
        if (!online) return;
        Hide();
        InternetBecameAvailable?.Invoke();
    }
}

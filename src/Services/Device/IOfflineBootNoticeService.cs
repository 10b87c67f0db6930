namespace IxveRo.Services.Device;

/// <summary>Açılışta internet yoksa gösterilen uyarı.</summary>
public interface IOfflineBootNoticeService
{
    bool IsVisible { get; }

    event Action? Changed;

    event Action? InternetBecameAvailable;

    void Dismiss();
}

/*
 * Declares per-device add-on flags, a setter, an async sync and an event raised when the flags
 * change.
 */
namespace IxveRo.Services.Activation;

public interface IDeviceAddonService
{
    event Action? OnAddonsChanged;
    bool IsMelvotroAiEnabled { get; }
    bool IsWhatsAppEnabled { get; }
    DateTime? LastSyncedUtc { get; }
    void UpdateAddonPermissions(bool melvotroAi, bool whatsApp);
    Task<bool> SyncAddonsAsync(CancellationToken cancellationToken = default);
}

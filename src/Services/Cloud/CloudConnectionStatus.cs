namespace IxveRo.Services.Cloud;

/// <summary>Bulut bağlantı rozetinin durumları.</summary>
public enum CloudConnectionStatus
{
    Disabled,
    Connecting,
    Connected,
    Syncing,
    Offline
}

namespace IxveRo.Services.Device;

/// <summary>
/// Çıkış akışının durum mesajları; AppExitStatusHost bunları snackbar olarak gösterir.
/// </summary>
public static class AppExitSession
{
    public static event Action<string>? StatusMessage;

    public static void ReportStatus(string message) => StatusMessage?.Invoke(message);
}

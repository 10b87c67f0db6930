namespace IxveRo.Services.Device;

/// <summary>Melvotro AI sesli araçları: cihaz uygulaması başlatma ve web/arama açma.</summary>
public interface IDeviceAppLauncher
{
    Task<(bool Success, bool Installed, string Message)> LaunchAppAsync(string appName, string currentUserName);

    Task<(bool Success, string Message)> OpenWebOrSearchAsync(string target, string query);
}

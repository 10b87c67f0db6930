namespace IxveRo.Services.Device;

/// <summary>
/// Web ve arama tarayıcıda açılır; bu kurulumda cihaz uygulaması başlatılamaz, yüklü değil yanıtı verilir.
/// </summary>
public sealed class DeviceAppLauncher : IDeviceAppLauncher
{
    public Task<(bool Success, bool Installed, string Message)> LaunchAppAsync(string appName, string currentUserName)
    {
        var name = string.IsNullOrWhiteSpace(appName) ? "Uygulama" : appName.Trim();
        return Task.FromResult((false, false, $"{currentUserName}, {name} bu cihazda yüklü değil."));
    }

    public async Task<(bool Success, string Message)> OpenWebOrSearchAsync(string target, string query)
    {
        // target is "google_search" by default; an http(s) address in target or query is opened as is.
        var text = (query ?? "").Trim();
        var url = "https://www.google.com/search?q=" + Uri.EscapeDataString(text);
        foreach (var candidate in new[] { target, text })
        {
            if (Uri.TryCreate((candidate ?? "").Trim(), UriKind.Absolute, out var direct) && (direct.Scheme == Uri.UriSchemeHttp || direct.Scheme == Uri.UriSchemeHttps))
            {
                url = direct.ToString();
                break;
            }
        }

        try
        {
            var opened = await Launcher.Default.OpenAsync(new Uri(url));
            return opened ? (true, "Tarayıcıda açıldı: " + url) : (false, "Tarayıcı açılamadı.");
        }
        catch (Exception ex)
        {
            return (false, "Tarayıcı açılamadı: " + ex.Message);
        }
    }
}

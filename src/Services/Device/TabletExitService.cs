namespace IxveRo.Services.Device;

/// <summary>
/// Kiosk ana ekran (launcher) olmayan kurulumda çıkış, uygulamayı kapatır.
/// </summary>
public sealed class TabletExitService : ITabletExitService
{
    public Task<AppExitResult> ExitAppAsync()
    {
        var app = Microsoft.Maui.Controls.Application.Current;
        if (app is null) return Task.FromResult(AppExitResult.Failed);

        AppExitSession.ReportStatus("Uygulama kapatılıyor...");
        app.Quit();
        return Task.FromResult(AppExitResult.Exited);
    }
}

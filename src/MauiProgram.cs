using System.Globalization;
using Microsoft.EntityFrameworkCore;
using IxveRo.Data;
using IxveRo.Services;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MudBlazor.Services;
using Microsoft.Maui.Storage;
using BarcodeScanning;

namespace IxveRo;

public static class MauiProgram
{
  public static MauiApp CreateMauiApp()
  {
    var builder = MauiApp.CreateBuilder();

    builder
      .UseMauiApp<App>()
      .UseBarcodeScanning()
      .ConfigureFonts(fonts =>
      {
        fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
      });

    builder.Services.AddMauiBlazorWebView();

    builder.Services.AddMudServices(config =>
    {
      // “Kaydedildi” vb. mesajlar: kısa süre sağ üstte; rahatsız etmesin.
      config.SnackbarConfiguration.VisibleStateDuration = 1000;
      config.SnackbarConfiguration.HideTransitionDuration = 200;
      config.SnackbarConfiguration.ShowTransitionDuration = 200;
      config.SnackbarConfiguration.PositionClass = MudBlazor.Defaults.Classes.Position.TopRight;
    });
    builder.Services.AddSingleton<IDatabaseInitializationService, DatabaseInitializationService>();
    builder.Services.AddSingleton<IxveRo.Services.Device.ITabletExitService, IxveRo.Services.Device.TabletExitService>();
    builder.Services.AddSingleton<IxveRo.Services.Device.IOfflineBootNoticeService, IxveRo.Services.Device.OfflineBootNoticeService>();
    builder.Services.AddSingleton<IxveRo.Services.Weather.IWeatherService, IxveRo.Services.Weather.WeatherService>();
    builder.Services.AddSingleton<CartStateService>();
    builder.Services.AddSingleton<SalesSearchBridge>();
    builder.Services.AddSingleton<IxveRo.Services.Shop.SalesWarmupService>();
    builder.Services.AddSingleton<IxveRo.Services.Shop.IDemoCatalogService, IxveRo.Services.Shop.DemoCatalogService>();
    builder.Services.AddSingleton<IxveRo.Services.Shop.CountCartService>();
    builder.Services.AddSingleton<IxveRo.Services.Shop.StockDraftService>();
    builder.Services.AddSingleton<IxveRo.Services.Shop.IBarcodeCamera, IxveRo.Services.Shop.BarcodeCameraService>();
    builder.Services.AddSingleton<IxveRo.Services.Shop.ShopCommandService>();
    builder.Services.AddSingleton<IxveRo.Services.Device.IDeviceAppLauncher, IxveRo.Services.Device.DeviceAppLauncher>();
    builder.Services.AddSingleton<IxveRo.Services.Activation.ILicenseService, IxveRo.Services.Activation.LicenseService>();
    builder.Services.AddSingleton<IxveRo.Services.Activation.IDeviceAddonService, IxveRo.Services.Activation.DeviceAddonService>();
    // IJSRuntime and NavigationManager are per circuit: the UI attaches them (AttachJSRuntime/AttachNavigationManager).
    builder.Services.AddSingleton(sp => new IxveRo.Services.Gemini.GeminiLiveService(null!, sp.GetRequiredService<IxveRo.Services.Shop.ShopCommandService>(),
      sp.GetRequiredService<IxveRo.Services.Device.IDeviceAppLauncher>(), null, sp.GetRequiredService<IxveRo.Services.Activation.IDeviceAddonService>()));
    builder.Services.AddSingleton<IxveRo.Services.Gateway.GatewayCommandDispatcher>();
    builder.Services.AddSingleton<IxveRo.Services.Gateway.GatewayConnectionService>();
    builder.Services.AddHostedService(sp => sp.GetRequiredService<IxveRo.Services.Gateway.GatewayConnectionService>());
    builder.Services.AddSingleton<IxveRo.Services.Cloud.CloudSyncState>();
    builder.Services.AddSingleton<IxveRo.Services.Cloud.CloudSyncProgressHub>();
    builder.Services.AddSingleton<IxveRo.Services.Cloud.OmniMarketApiClient>();
    builder.Services.AddSingleton<IxveRo.Services.Cloud.SupportTicketCloudService>();
    builder.Services.AddSingleton<IxveRo.Services.Cloud.SupportUnreadMonitorService>();
    builder.Services.AddHostedService(sp => sp.GetRequiredService<IxveRo.Services.Cloud.SupportUnreadMonitorService>());
    builder.Services.AddSingleton<IxveRo.Services.Cloud.CloudCatalogSyncService>();
    builder.Services.AddSingleton<IxveRo.Services.Cloud.CloudOutboundSyncService>();
    builder.Services.AddSingleton<IxveRo.Services.Cloud.PosPersonnelSyncService>();
    builder.Services.AddSingleton<IxveRo.Services.Cloud.WorkPermitService>();
    builder.Services.AddSingleton<IxveRo.Services.Cloud.PosSignalRClientService>();
    builder.Services.AddSingleton<IxveRo.Services.Cloud.CloudSyncCoordinator>();
    builder.Services.AddSingleton<IxveRo.Services.Cloud.LocalFirmDataResetService>();
    builder.Services.AddHostedService(sp => sp.GetRequiredService<IxveRo.Services.Cloud.CloudSyncCoordinator>());
    builder.Services.AddSingleton<IxveRo.Services.Device.IApkInstaller, IxveRo.Services.Device.NullApkInstaller>();
    builder.Services.AddSingleton<IxveRo.Services.Updates.IAppUpdateService, IxveRo.Services.Updates.AppUpdateService>();
    builder.Services.AddSingleton<IxveRo.Services.Reports.IReportOutputService, IxveRo.Services.Reports.ReportOutputService>();
    builder.Services.AddSingleton<IxveRo.Services.Payment.ICashRegisterService, IxveRo.Services.Payment.CashRegisterService>();
    builder.Services.AddSingleton<IxveRo.Services.Payment.Hugin.IHuginPcLinkService, IxveRo.Services.Payment.Hugin.HuginPcLinkService>();
    builder.Services.AddSingleton<IxveRo.Services.Payment.Pavo.IPavoRestService, IxveRo.Services.Payment.Pavo.PavoRestService>();
    builder.Services.AddSingleton<IxveRo.Services.Payment.ProPay.IProPayService, IxveRo.Services.Payment.ProPay.ProPayService>();
    builder.Services.AddSingleton<IxveRo.Services.Scale.IScaleBarcodeService, IxveRo.Services.Scale.ScaleBarcodeService>();

    // İş parçacığı kültürünü uygulama genelinde tr-TR olarak sabitliyoruz.
    try
    {
      var tr = new CultureInfo("tr-TR");
      CultureInfo.DefaultThreadCurrentCulture = tr;
      CultureInfo.DefaultThreadCurrentUICulture = tr;
    }
    catch { /* ICU yoksa varsayılan kültür kalsın */ }

    var dbPath = Path.Combine(FileSystem.AppDataDirectory, "PelvaZa.db3");
    builder.Services.AddDbContext<PelvaZaDbContext>(
      options => options.UseSqlite($"Filename={dbPath};Cache=Shared;Default Timeout=15"),
      contextLifetime: ServiceLifetime.Scoped,
      optionsLifetime: ServiceLifetime.Scoped);

#if DEBUG
    builder.Services.AddBlazorWebViewDeveloperTools();
    builder.Logging.AddDebug();
#endif

    var app = builder.Build();
    try { IxveRo.Services.Gemini.GeminiLiveConfig.Load(); } catch { }

    // Veritabanı hazırlığı beklenmeden başlatılır.
    try
    {
      var dbInit = app.Services.GetRequiredService<IDatabaseInitializationService>();
      _ = dbInit.EnsureInitializedAsync();
    }
    catch { }

    // Bulut senkronizasyonu beklenmeden başlatılır.
    try
    {
      var syncCoord = app.Services.GetRequiredService<IxveRo.Services.Cloud.CloudSyncCoordinator>();
      _ = syncCoord.EnsureStartedAsync();
    }
    catch { }

    return app;
  }
}

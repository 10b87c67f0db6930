/*
 * Wipes local sales, catalog, customer, operator and shift data plus the stored sync cursors when
 * the API key changes, then downloads a fresh catalog for the new credentials. The intended
 * sequence is CountUnsyncedSalesAsync to warn, ResetLocalFirmDataAsync to clear, and
 * PullInitialCatalogAsync to repopulate. A Preferences flag set at the end of the reset and
 * cleared only after a successful pull keeps the pending catalog requirement recorded across
 * restarts. The reset only runs local SQL and clears local caches; it sends nothing to the cloud
 * API.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;
using IxveRo.Data;
using IxveRo.Models;
using IxveRo.Services.Shop;
using IxveRo.Services.Sync;

namespace IxveRo.Services.Cloud;

/// <summary>
/// Yerel satış/firma verisini temizler; bulut müşteri, satış ve diğer kayıtlarına DOKUNMAZ.
/// API anahtarı değişince kullanılır.
/// </summary>
public sealed class LocalFirmDataResetService
{
    /// <summary>Anahtar değişiminden sonra tam ürün kataloğu indirilecek bayrak.</summary>
    public const string FirmResetNeedsCatalogKey = "melvotro.omni.firmResetNeedsCatalog";

    private readonly IServiceScopeFactory _scopes;
    private readonly IDatabaseInitializationService _dbInit;
    private readonly CartStateService _carts;
    private readonly CloudCatalogSyncService _catalog;
    private readonly OmniMarketApiClient _api;
    private readonly SalesWarmupService _warmup;
    private readonly CloudSyncState _state;
    private readonly CloudSyncProgressHub _progress;
    private readonly ILogger<LocalFirmDataResetService> _logger;

    public LocalFirmDataResetService(
        IServiceScopeFactory scopes,
        IDatabaseInitializationService dbInit,
        CartStateService carts,
        CloudCatalogSyncService catalog,
        OmniMarketApiClient api,
        SalesWarmupService warmup,
        CloudSyncState state,
        CloudSyncProgressHub progress,
        ILogger<LocalFirmDataResetService> logger)
    {
        _scopes = scopes;
        _dbInit = dbInit;
        _carts = carts;
        _catalog = catalog;
        _api = api;
        _warmup = warmup;
        _state = state;
        _progress = progress;
        _logger = logger;
    }

    /// <summary>
    /// Defaults to false when the key was never written.
    /// </summary>
    public static bool NeedsCatalogAfterReset =>
        Preferences.Get(FirmResetNeedsCatalogKey, false);

    public static void MarkNeedsCatalogAfterReset() =>
        Preferences.Set(FirmResetNeedsCatalogKey, true);

    public static void ClearNeedsCatalogAfterReset() =>
        Preferences.Remove(FirmResetNeedsCatalogKey);

    /// <summary>
    /// The decision is delegated to ApiKeyChangePolicy.
    /// </summary>
    public static bool IsApiKeyChanged(string? previousApiKey, string? newApiKey) =>
        ApiKeyChangePolicy.RequiresLocalFirmReset(previousApiKey, newApiKey);

    /// <summary>Buluta gönderilmemiş (bekleyen/hatalı) satış sayısı; reset öncesi uyarı için.</summary>
    public async Task<int> CountUnsyncedSalesAsync(CancellationToken cancellationToken = default)
    {
        // Counts only rows whose CloudSyncStatus is exactly "Pending" or "Failed"; any other
        // status, including null, is excluded.
        await _dbInit.EnsureInitializedAsync().ConfigureAwait(false);
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
        return await db.Sales.AsNoTracking()
            .CountAsync(s => s.CloudSyncStatus == "Pending" || s.CloudSyncStatus == "Failed", cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task ResetLocalFirmDataAsync(CancellationToken cancellationToken = default)
    {
        await _dbInit.EnsureInitializedAsync().ConfigureAwait(false);
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();

        // Set for the duration of the deletes and restored in finally, even when a delete throws
        // or cancellation is requested.
        db.SuppressCloudPendingStamp = true;
        try
        {
            // Each DELETE runs as its own statement with child rows first (SaleItems before
            // Sales); no transaction is opened here, so an exception leaves the earlier tables
            // already emptied.
            await db.Database.ExecuteSqlRawAsync("DELETE FROM \"SaleItems\";", cancellationToken).ConfigureAwait(false);
            await db.Database.ExecuteSqlRawAsync("DELETE FROM \"Sales\";", cancellationToken).ConfigureAwait(false);
            await db.Database.ExecuteSqlRawAsync("DELETE FROM \"CustomerCollections\";", cancellationToken).ConfigureAwait(false);
            await db.Database.ExecuteSqlRawAsync("DELETE FROM \"StockMovements\";", cancellationToken).ConfigureAwait(false);
            await db.Database.ExecuteSqlRawAsync("DELETE FROM \"Products\";", cancellationToken).ConfigureAwait(false);
            await db.Database.ExecuteSqlRawAsync("DELETE FROM \"ProductGroups\";", cancellationToken).ConfigureAwait(false);
            await db.Database.ExecuteSqlRawAsync("DELETE FROM \"Customers\";", cancellationToken).ConfigureAwait(false);
            await db.Database.ExecuteSqlRawAsync("DELETE FROM \"PosOperators\";", cancellationToken).ConfigureAwait(false);
            await db.Database.ExecuteSqlRawAsync("DELETE FROM \"Shifts\";", cancellationToken).ConfigureAwait(false);

            // A quick-menu clear failure is logged and swallowed, so the remaining reset steps
            // still run.
            try
            {
                CloudQuickMenuStore.Clear(db);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Hızlı menü tabloları temizlenemedi.");
            }
        }
        finally
        {
            db.SuppressCloudPendingStamp = false;
        }

        // These steps are reached only if every table delete succeeded; they drop the in-memory
        // carts, cached cloud images and the pending image queue.
        _carts.ClearAll();
        ProductImageStore.ClearAllCloudImageCaches();
        _catalog.ResetImageQueue();

        // The needs-catalog flag is set after the cursors are cleared, so a throw in any earlier
        // step leaves it unset.
        ClearLocalSyncCursors();
        MarkNeedsCatalogAfterReset();

        CloudSyncSettingsStore.ResetInitialCatalogTransition();
        // A failure to clear the work permit cache is logged only and does not stop the reset.
        try
        {
            await WorkPermitStore.ClearAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Work permit önbelleği temizlenemedi.");
        }

        try
        {
            // Invalidate runs before the publish so subscribers reloading on the event see an
            // emptied cache.
            _warmup.Invalidate();
            _warmup.PublishCatalogChanged(materiallyChanged: false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Yerel firma sıfırlama sonrası satış önbelleği yenilenemedi.");
        }

        _logger.LogInformation("Yerel firma verileri sıfırlandı. Bulut kayıtlarına dokunulmadı.");
    }

    /// <summary>Anahtar/firma değişimi sonrası yeni katalog indir.</summary>
    public async Task<(bool Success, string? Error, int ProductCount)> PullInitialCatalogAsync(
        OmniApiCredentials creds,
        CancellationToken cancellationToken = default)
    {
        await _dbInit.EnsureInitializedAsync().ConfigureAwait(false);
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();

        // On failure the flag stays set and MarkSuccess is not called, so the needs-catalog
        // requirement remains recorded.
        var result = await _catalog.PerformInitialCatalogTransitionAsync(db, creds, cancellationToken).ConfigureAwait(false);
        if (!result.Success)
        {
            // A null result.Error falls back to a fixed message; ids that fail ParseOptionalId
            // pass as null, so Set keeps the previous ids.
            _state.Set(CloudConnectionStatus.Connected, "Katalog senkronu tamamlanmadı", result.Error
                ?? "Yeni firma kataloğu indirilemedi. Eski firma verileri karıştırılmadı.",
                ParseOptionalId(creds.TenantId), ParseOptionalId(creds.FirmaId), null);
            return result;
        }

        // Cleared as soon as the catalog succeeds, before any image work, so image failures do not
        // re-require a catalog pull.
        ClearNeedsCatalogAfterReset();
        if (_progress.IsInteractiveSession)
            _progress.Report(CloudSyncProgressPhase.DownloadingImages, "Ürün görselleri indiriliyor...");

        // Missing images are queued and a background cache is started; only an interactive session
        // waits for them, so a non-interactive call returns while downloads continue.
        await _catalog.EnqueueMissingLocalImagesAsync(db, cancellationToken, _warmup).ConfigureAwait(false);
        _catalog.TryStartBackgroundImageCache(_scopes, creds, _warmup, cancellationToken);
        // İlk kurulum: görsel indirme bitmeden ekranı "senkron tamamlandı" sayma
        if (_progress.IsInteractiveSession)
            await _catalog.WaitForPendingImagesAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            _warmup.Invalidate();
            _warmup.PublishCatalogChanged(materiallyChanged: false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "İlk katalog sonrası Hızlı Satış yenilenemedi.");
        }
        // If the scope response has no Value, FirmaName passes as null and Set keeps the
        // previously stored name.
        var scopeRes = await _api.GetScopeAsync(creds, cancellationToken).ConfigureAwait(false);
        _state.Set(CloudConnectionStatus.Connected, "Bulut Online", null,
            ParseOptionalId(creds.TenantId),
            ParseOptionalId(creds.FirmaId),
            scopeRes.Value?.FirmaName);
        // Recorded only after the state has been set to Connected with no error.
        _state.MarkSuccess(DateTime.UtcNow);
        return result;
    }

    /// <summary>
    /// Resets the product cursor, page resume, snapshot and boundary markers, all since-timestamps
    /// and the collections cursor, and removes several repair markers and the bound identity stored
    /// under raw Preferences keys.
    /// </summary>
    private static void ClearLocalSyncCursors()
    {
        CloudSyncSettingsStore.SetProductsCursor("", "");
        CloudSyncSettingsStore.ClearProductPageResume();
        CloudSyncSettingsStore.ClearCatalogSnapshotStart();
        CloudSyncSettingsStore.ClearCatalogBoundary();
        Preferences.Remove("melvotro.omni.catalogSnapshotGen");
        Preferences.Remove("melvotro.omni.quickMenuGroupsRepaired");
        Preferences.Remove("melvotro.omni.quickMenuRevision");
        Preferences.Remove("melvotro.omni.demoProductImagesVisibilityRepaired.v1");
        Preferences.Remove("melvotro.omni.demoCloudImagesPngRefresh.v1");
        CloudSyncSettingsStore.SetCategoriesSinceUtc("");
        CloudSyncSettingsStore.SetCustomersSinceUtc("");
        CloudSyncSettingsStore.SetSalesSinceUtc("");
        CloudSyncSettingsStore.ClearCollectionsCursor();
        Preferences.Remove("melvotro.omni.collectionsCreatedAtRecovery.v1");
        Preferences.Remove("melvotro.omni.personnelSinceUtc");
        Preferences.Remove("melvotro.omni.boundIdentity");
    }

    /// <summary>
    /// Example: " 42 " gives 42; "0", "-3", "abc" and null give null, which Set treats as "keep the
    /// previous id".
    /// </summary>
    private static int? ParseOptionalId(string? raw) =>
        int.TryParse((raw ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v > 0
            ? v
            : null;
}

/*
 * Runs a background loop that performs a cloud sync cycle roughly every 45 seconds. Each cycle
 * checks settings, credentials, connectivity and firm status, then validates the work permit,
 * syncs personnel, runs the one-time initial catalog transition, pushes local changes, pulls the
 * catalog and queues image work. Each iteration installs a fresh linked CancellationTokenSource in
 * _cycle. RequestSyncNow, which SignalR and connectivity events call, cancels that source to end
 * the wait early. A single-slot semaphore keeps runs from overlapping, and outcomes are written to
 * the shared CloudSyncState, where RunInteractiveCycleAsync reads them back.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using IxveRo.Data;
using IxveRo.Services.Shop;

namespace IxveRo.Services.Cloud;

/// <summary>Bulut senkron döngüsü; bağlantı, katalog ve satış senkronunu periyodik olarak yürütür.</summary>
public sealed class CloudSyncCoordinator : BackgroundService
{
    /// <summary>
    /// Creates one service scope per run for the DbContext; it is also handed to the background
    /// image cache starter.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    private readonly IDatabaseInitializationService _dbInit;
    private readonly OmniMarketApiClient _api;
    private readonly CloudCatalogSyncService _catalog;
    private readonly CloudOutboundSyncService _outbound;
    private readonly PosPersonnelSyncService _personnel;
    private readonly WorkPermitService _workPermit;
    private readonly PosSignalRClientService _signalR;
    private readonly CloudSyncState _state;
    private readonly CloudSyncProgressHub _progress;
    private readonly SalesWarmupService _warmup;
    private readonly ILogger<CloudSyncCoordinator> _logger;
    /// <summary>
    /// Flag passed by reference to HostedServiceStartGate.TryEnter in StartAsync; IsStarted reports
    /// it as non-zero, read with Volatile so other threads see the write.
    /// </summary>
    private int _started;
    public bool IsStarted => Volatile.Read(ref _started) != 0;
    /// <summary>
    /// Guards replacing _cycle in the loop and reading it in RequestSyncNow.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// One slot: at most one RunCycleAsync body runs past the connectivity checks at a time.
    /// </summary>
    private readonly SemaphoreSlim _runGate = new(1, 1);

    /// <summary>SignalR katalog tetikleri; sunucu senkronu bitince açık satış ekranına bildirilir.</summary>
    private int _catalogSignalEpoch;
    /// <summary>
    /// Last epoch for which the open sales screen was notified; Interlocked.Exchange on it makes
    /// each epoch publish at most once.
    /// </summary>
    private int _catalogSignalApplied;
    /// <summary>
    /// Token source of the current loop iteration; it is replaced, and the old one disposed, at the
    /// start of every iteration.
    /// </summary>
    private CancellationTokenSource _cycle = new();

    public CloudSyncCoordinator(
        IServiceScopeFactory scopes,
        IDatabaseInitializationService dbInit,
        OmniMarketApiClient api,
        CloudCatalogSyncService catalog,
        CloudOutboundSyncService outbound,
        PosPersonnelSyncService personnel,
        WorkPermitService workPermit,
        PosSignalRClientService signalR,
        CloudSyncState state,
        CloudSyncProgressHub progress,
        SalesWarmupService warmup,
        ILogger<CloudSyncCoordinator> logger)
    {
        _scopes = scopes;
        _dbInit = dbInit;
        _api = api;
        _catalog = catalog;
        _outbound = outbound;
        _personnel = personnel;
        _workPermit = workPermit;
        _signalR = signalR;
        _state = state;
        _progress = progress;
        _warmup = warmup;
        _logger = logger;
        // Subscribing here rather than in ExecuteAsync means a signal that arrives before the loop
        // runs still reaches RequestSyncNow, which starts the service itself.
        _signalR.SyncRequested += OnSignalRSyncRequested;
    }

    /// <summary>İlk kurulum / ayarlar ekranı senkron denemesi — iptal dışında fırlatmaz, özet mesaj döndürür.</summary>
    public async Task<(bool Ok, string? ErrorMessage)> RunInteractiveCycleAsync(CancellationToken cancellationToken = default)
    {
        // The loop is started and the database initialized before the run, so the interactive
        // caller never runs against an unprepared DbContext.
        await EnsureStartedAsync(cancellationToken).ConfigureAwait(false);
        await _dbInit.EnsureInitializedAsync().ConfigureAwait(false);

        try
        {
            // waitForGate makes this call block behind any background run instead of returning at
            // once, so the state read afterwards comes from this call's own run.
            await RunCycleAsync(cancellationToken, waitForGate: true).ConfigureAwait(false);
            // Images are awaited only in an interactive session, so the progress screen stays open
            // until the downloads finish.
            if (_progress.IsInteractiveSession)
            {
                _progress.Report(CloudSyncProgressPhase.DownloadingImages, "Ürün görselleri indiriliyor...");
                await _catalog.WaitForPendingImagesAsync(cancellationToken).ConfigureAwait(false);
            }

            var lastError = _state.LastError;
            // Success is judged from LastError, which RunCycleAsync sets instead of throwing. The
            // interactive cycle waits for the gate, so it reports the result of its own run.
            return (string.IsNullOrWhiteSpace(lastError), lastError);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown for the caller; any other exception is folded into a
            // (false, message) result.
            throw;
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Every reason triggers a sync. Only reasons accepted by RefreshesOpenSalesCatalog bump the
    /// epoch, for example from 0 to 1, which later lets PublishOpenCatalogIfSignaled notify the
    /// sales screen.
    /// </summary>
    private void OnSignalRSyncRequested(string reason)
    {
        _logger.LogInformation("SignalR canlı bildirim tetiklemesi alındı: {Reason}", reason);

        if (PosSignalRSyncEvents.RefreshesOpenSalesCatalog(reason))
            Interlocked.Increment(ref _catalogSignalEpoch);

        RequestSyncNow();
    }

    public Task EnsureStartedAsync(CancellationToken cancellationToken = default)
        => StartAsync(cancellationToken);

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        // When TryEnter returns false, the base start is skipped and a completed task is returned,
        // so the many EnsureStartedAsync callers go through this same check.
        if (!HostedServiceStartGate.TryEnter(ref _started))
            return Task.CompletedTask;

        _logger.LogInformation("CloudSyncCoordinator senkron döngüsü başlatıldı.");
        return base.StartAsync(cancellationToken);
    }

    /// <summary>
    /// Cancels the current cycle token. That ends the 45-second wait and also cancels a run already
    /// in progress, and the loop then starts a new iteration without delay.
    /// </summary>
    public void RequestSyncNow()
    {
        // Not awaited: the start is fire-and-forget so this method stays synchronous.
        _ = EnsureStartedAsync();
        CancellationTokenSource cycle;
        lock (_sync)
        {
            // The loop may dispose this source right after it is read; the catch below covers that
            // case, because a new cycle is starting anyway.
            cycle = _cycle;
        }

        try
        {
            cycle.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Persisted state is loaded before the first cycle so the UI shows the last known status
        // meanwhile.
        _state.LoadPersisted();
        Connectivity.ConnectivityChanged += OnConnectivityChanged;

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                CancellationToken cycleToken;
                lock (_sync)
                {
                    // The new source is linked to stoppingToken, so host shutdown cancels the
                    // cycle too, and disposing the old one under the lock keeps RequestSyncNow
                    // from grabbing it mid-swap.
                    try { _cycle.Dispose(); } catch (ObjectDisposedException) { }
                    _cycle = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    cycleToken = _cycle.Token;
                }

                // A cancellation while the host is still running comes from RequestSyncNow and is
                // swallowed, so the loop restarts immediately; other exceptions fall through to
                // the logging branch.
                try
                {
                    await RunCycleAsync(cycleToken);
                    // Wait between cycles; RequestSyncNow cuts it short.
                    await Task.Delay(TimeSpan.FromSeconds(45), cycleToken);
                }
                catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    // Exceptions from steps that RunCycleAsync does not wrap end up here; push and
                    // pull errors arrive as messages instead.
                    SalesPerf.LogRaw("syncCycle EXCEPTION: " + ex.GetType().Name + " - " + ex.Message);
                    _logger.LogWarning(ex, "OblaLia senkron döngüsü hata verdi. Yerel satış etkilenmez.");
                    // Tüm turu saran istisna Syncing'te kalsa kullanıcı "çok bekliyor" görür.
                    if (_state.Status == CloudConnectionStatus.Syncing)
                    {
                        _state.Set(CloudConnectionStatus.Connected, "Katalog senkronu tamamlanmadı",
                            ex.Message, _state.ConnectedTenantId, _state.ConnectedFirmaId, _state.FirmaName);
                    }
                    // Hata halinde bekleme zorunludur: DB henüz hazır değilse (başlangıç yarışı)
                    // beklemeden tekrar denemek aynı hatayı sürekli tekrarlatır.
                    try { await Task.Delay(TimeSpan.FromSeconds(8), stoppingToken); }
                    catch (OperationCanceledException) { return; }
                }
            }
        }
        finally
        {
            // Removed in finally so the static event does not keep calling this instance after the
            // loop exits.
            Connectivity.ConnectivityChanged -= OnConnectivityChanged;
        }
    }

    private void OnConnectivityChanged(object? sender, ConnectivityChangedEventArgs e)
    {
        // With cloud sync disabled, connectivity changes neither trigger a sync nor change the
        // status.
        if (!CloudSyncSettingsStore.IsEnabled) return;

        if (e.NetworkAccess == NetworkAccess.Internet)
        {
            // Regaining internet access triggers a cycle at once instead of waiting out the delay.
            RequestSyncNow();
            return;
        }

        // Any access level other than Internet marks the state offline immediately, without
        // waiting for a cycle.
        _state.Set(CloudConnectionStatus.Offline, "Bağlantı Yok",
            "İnternet bağlantısı yok. Satışlar yerel olarak kaydedilmeye devam eder.");
    }

    /// <summary>
    /// Checks run from cheapest to costliest: enabled flag, credentials, connectivity, then the
    /// gate and the network calls. Push and pull failures become state messages, while exceptions
    /// from the other awaited steps propagate to the caller.
    /// </summary>
    private async Task RunCycleAsync(CancellationToken cancellationToken, bool waitForGate = false)
    {
        await _dbInit.EnsureInitializedAsync().ConfigureAwait(false);

        // Credentials are reloaded every cycle, so changes made in settings apply on the next run.
        var creds = await OmniApiCredentials.FromStoreAsync().ConfigureAwait(false);

        // Example: only BaseUrl filled and not valid gives "API Bilgileri Eksik"; all four empty,
        // or all valid, gives "Bulut Kapalı". SignalR is stopped in both cases.
        if (!CloudSyncSettingsStore.IsEnabled)
        {
            // Bilgiler kısmen girilmiş ama geçersizse eksik olduğu söylenir.
            if ((!string.IsNullOrWhiteSpace(creds.BaseUrl) || !string.IsNullOrWhiteSpace(creds.TenantId) ||
                !string.IsNullOrWhiteSpace(creds.FirmaId) || !string.IsNullOrWhiteSpace(creds.ApiKey)) && !creds.IsValid)
            {
                _state.Set(CloudConnectionStatus.Disabled, "API Bilgileri Eksik", "API bağlantı bilgileri eksik.");
            }
            else
            {
                _state.Set(CloudConnectionStatus.Disabled, "Bulut Kapalı");
            }
            await _signalR.StopAsync().ConfigureAwait(false);
            return;
        }

        // Enabled but invalid credentials set the missing-info state without stopping SignalR.
        if (!creds.IsValid)
        {
            _state.Set(CloudConnectionStatus.Disabled, "API Bilgileri Eksik", "API bağlantı bilgileri eksik.");
            return;
        }

        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
        {
            _state.Set(CloudConnectionStatus.Offline, "Bağlantı Yok", "İnternet bağlantısı yok. Satışlar yerel olarak kaydedilmeye devam eder.");
            return;
        }

        // With a zero timeout, a second background caller such as a signal-triggered cycle returns
        // at once instead of queueing, while an interactive run waits for the gate, so push and
        // pull never overlap. The gate is taken only after the cheap offline and credential
        // checks, which keeps those states up to date even while a run is going.
        if (!await _runGate.WaitAsync(waitForGate ? Timeout.Infinite : 0, cancellationToken).ConfigureAwait(false))
            return;

        try
        {
            // A status already Connected or Syncing is kept; any other status shows Connecting
            // while the firm status call runs.
            if (_state.Status is not CloudConnectionStatus.Connected and not CloudConnectionStatus.Syncing)
                _state.Set(CloudConnectionStatus.Connecting, "Bağlanıyor");

            var status = await _api.GetFirmStatusAsync(creds, cancellationToken).ConfigureAwait(false);
            if (!status.Ok || status.Value is null)
            {
                // Failure counts as offline when the API reports it or the device has lost
                // internet; otherwise it is treated as an authorization error, and status.Error
                // takes precedence over the fixed text.
                var networkOffline = status.Offline || Connectivity.Current.NetworkAccess != NetworkAccess.Internet;
                _state.Set(CloudConnectionStatus.Offline,
                    networkOffline ? "Bağlantı Yok" : "Yetkilendirme Hatası",
                    status.Error ?? (networkOffline ? "Bulut sunucusuna ulaşılamıyor." : "API bilgileri doğrulanamadı."));
                return;
            }

            // An inactive firm is shown as connected with the server's message, and no sync step
            // runs.
            if (!status.Value.IsActive)
            {
                _state.Set(CloudConnectionStatus.Connected, "Bulut Online", status.Value.Message ?? "Firma pasife alınmış.",
                    status.Value.TenantId, status.Value.FirmaId);
                return;
            }

            // A failed scope call does not stop the cycle; firmaName simply stays null.
            var scope = await _api.GetScopeAsync(creds, cancellationToken).ConfigureAwait(false);
            var firmaName = scope.Value?.FirmaName;
            var tenantId = status.Value.TenantId;
            var firmaId = status.Value.FirmaId;
            // SignalR start is not awaited, so a slow hub connection does not delay the sync.
            _ = _signalR.EnsureStartedAsync(creds, cancellationToken);
            // Must run before RememberBoundIdentity below, which stores the identity this check
            // compares against.
            var identityChanged = CloudSyncSettingsStore.IdentityChanged(creds.BaseUrl, creds.TenantId, creds.FirmaId);
            if (identityChanged)
            {
                // Farklı firmaya geçildiğinde eski cursor'lar yeni tenant'a taşınmasın diye sıfırlanır.
                CloudSyncSettingsStore.SetProductsCursor("");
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
                // Yeni tenant için ilk katalog geçişi yeniden çalışır.
                CloudSyncSettingsStore.ResetInitialCatalogTransition();
                await WorkPermitStore.ClearAsync().ConfigureAwait(false);
            }

            // Stored after the reset so the next cycle sees the same identity and keeps its
            // cursors.
            CloudSyncSettingsStore.RememberBoundIdentity(creds.BaseUrl, creds.TenantId, creds.FirmaId);

            // Interactive sessions show Connected while the progress hub reports the phases;
            // background runs show Syncing.
            _state.Set(
                _progress.IsInteractiveSession ? CloudConnectionStatus.Connected : CloudConnectionStatus.Syncing,
                _progress.IsInteractiveSession ? "Bulut Online" : "Senkronize Ediliyor",
                tenantId: tenantId,
                firmaId: firmaId,
                firmaName: firmaName);

            if (_progress.IsInteractiveSession)
                _progress.Report(CloudSyncProgressPhase.ValidatingApi, "API bağlantısı doğrulanıyor...");

            // The scope and its DbContext live for this one run and are disposed when the method
            // returns.
            using var appScope = _scopes.CreateScope();
            var db = appScope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();

            // These resets need the DbContext, so they happen here rather than with the preference
            // resets above.
            if (identityChanged)
            {
                CloudQuickMenuStore.Clear(db);
                _catalog.ResetImageQueue();
            }

            // Work permit and personnel come before any catalog step; their exceptions are not
            // caught here.
            await _workPermit.ValidateOnlineAsync(creds, cancellationToken).ConfigureAwait(false);
            await _personnel.SyncAllAsync(db, creds, cancellationToken).ConfigureAwait(false);

            // The transition is tracked per identity. Until it succeeds, each cycle retries it and
            // returns before push and pull, still queueing image work.
            var transitionDone = CloudSyncSettingsStore.IsInitialCatalogTransitionDone(creds.BaseUrl, creds.TenantId, creds.FirmaId);
            string? catalogError = null;
            if (!transitionDone)
            {
                var (transitionOk, transitionMessage, _) = await _catalog.PerformInitialCatalogTransitionAsync(
                    db, creds, cancellationToken).ConfigureAwait(false);
                if (!transitionOk)
                {
                    _state.Set(CloudConnectionStatus.Connected, "Katalog senkronu tamamlanmadı",
                        transitionMessage ?? "İlk katalog senkronu tamamlanmadı.",
                        tenantId, firmaId, firmaName);
                    await _catalog.RepairDemoCatalogImagesAsync(db, _warmup, cancellationToken).ConfigureAwait(false);
                    await _catalog.EnqueueMissingLocalImagesAsync(db, cancellationToken, _warmup).ConfigureAwait(false);
                    _catalog.TryStartBackgroundImageCache(_scopes, creds, _warmup, cancellationToken);
                    return;
                }

                try
                {
                    // Notifies the sales screen once the first full catalog is in place; a failure
                    // is only logged, so push and pull still run.
                    _warmup.PublishCatalogChanged(rebuildCaches: false);
                }
                catch (Exception warmupEx)
                {
                    _logger.LogWarning(warmupEx,
                        "İlk katalog sonrası satış şeridi yenilenemedi. Sonraki artımlı tur sürer.");
                }
            }

            SalesPerf.LogRaw("syncCycle start");
            string? pushError;
            // The push marks what it sent Synced, which the save stamp would otherwise turn back to Pending.
            db.SuppressCloudPendingStamp = true;
            // A push exception becomes a message, and the finally clears the suppression flag even
            // when the push throws.
            try { pushError = await _outbound.PushAsync(db, creds, cancellationToken).ConfigureAwait(false); }
            catch (Exception pushEx)
            {
                pushError = "Push hatası: " + pushEx.Message;
                SalesPerf.LogRaw("syncCycle push exception: " + pushEx.Message);
            }
            finally { db.SuppressCloudPendingStamp = false; }
            // When the cycle was cancelled, for example by RequestSyncNow, the pull is skipped;
            // the finally still releases the gate for the next run.
            if (cancellationToken.IsCancellationRequested) return;
            SalesPerf.LogRaw("syncCycle push done err=" + (pushError ?? "none"));

            // Epoch captured before the pull, so a signal that arrives during the pull is not
            // treated as covered by it.
            var catalogEpochAtPullStart = Volatile.Read(ref _catalogSignalEpoch);
            try { catalogError = await _catalog.PullAsync(db, creds, cancellationToken).ConfigureAwait(false); }
            catch (Exception ex)
            {
                catalogError = "Pull hatası: " + ex.Message;
                SalesPerf.LogRaw("syncCycle pull exception: " + ex.Message);
            }
            // The sales screen is notified only after a pull that succeeded.
            if (catalogError == null)
                PublishOpenCatalogIfSignaled(catalogEpochAtPullStart);
            SalesPerf.LogRaw("syncCycle pull done err=" + (catalogError ?? "none"));

            // When both fail, the push error is the one reported.
            var syncError = pushError ?? catalogError;
            if (syncError != null)
            {
                // A partial failure keeps the Connected status with the error as detail, and image
                // repair and caching still run.
                _state.Set(CloudConnectionStatus.Connected, "Katalog senkronu tamamlanmadı",
                    syncError,
                    tenantId, firmaId, firmaName);
                await _catalog.RepairDemoCatalogImagesAsync(db, _warmup, cancellationToken).ConfigureAwait(false);
                await _catalog.EnqueueMissingLocalImagesAsync(db, cancellationToken, _warmup).ConfigureAwait(false);
                _catalog.TryStartBackgroundImageCache(_scopes, creds, _warmup, cancellationToken);
                return;
            }

            SalesPerf.LogRaw("syncCycle success");
            // A null detail marks a clean run, which RunInteractiveCycleAsync then reports as
            // success.
            _state.Set(CloudConnectionStatus.Connected, "Bulut Online", null, tenantId, firmaId, firmaName);
            _state.MarkSuccess(DateTime.UtcNow);
            await _catalog.RepairDemoCatalogImagesAsync(db, _warmup, cancellationToken).ConfigureAwait(false);
            await _catalog.EnqueueMissingLocalImagesAsync(db, cancellationToken, _warmup).ConfigureAwait(false);
            _catalog.TryStartBackgroundImageCache(_scopes, creds, _warmup, cancellationToken);

            _logger.LogInformation("Ürün görseli HTTP durumları: {Statuses}", _catalog.FormatImageStatusCounts());
        }
        finally
        {
            _runGate.Release();
        }
    }

    /// <summary>
    /// Example: the epoch is 2 when the pull starts and still 2 when it ends, and
    /// _catalogSignalApplied is 1. The exchange returns 1, so the screen is notified and 2 is
    /// recorded. On the next clean pull the exchange returns 2, so nothing is sent. If the epoch
    /// reaches 3 during the pull, this call returns, and the sync requested by that signal handles
    /// it.
    /// </summary>
    private void PublishOpenCatalogIfSignaled(int epochAtPullStart)
    {
        var signalEpoch = Volatile.Read(ref _catalogSignalEpoch);
        // Zero means no catalog signal has been received yet.
        if (signalEpoch == 0 || signalEpoch != epochAtPullStart)
            return;

        if (Interlocked.Exchange(ref _catalogSignalApplied, signalEpoch) == signalEpoch)
            return;

        try
        {
            _warmup.PublishCatalogChanged(rebuildCaches: false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Açık satış ekranı katalog yenilemesi bildirilemedi. Sepet ve senkron döngüsü sürer.");
        }
    }
}

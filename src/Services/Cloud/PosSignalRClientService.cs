/*
 * Keeps one SignalR connection to the catalog hub for the current credentials and turns its change
 * notifications into debounced SyncRequested events, which subscribers answer with REST pulls.
 * EnsureStartedAsync and StopAsync take turns through _gate, and StopInternalAsync expects that
 * gate to be held. Every connect, drop, reconnect and close is mirrored into CloudSyncState and
 * raised through HubStateChanged. SaleAcknowledged messages skip the debounce and mark the
 * matching local Sales row as Synced through a freshly scoped DbContext.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using IxveRo.Data;
using IxveRo.Models;

namespace IxveRo.Services.Cloud;

/// <summary>PelvaZa PosCatalogHub (/hubs/pos-catalog) — bildirim sonrası yoklamalı REST hızlandırıcı.</summary>
public sealed class PosSignalRClientService : IAsyncDisposable
{
    private readonly IServiceScopeFactory _scopes;
    private readonly CloudSyncState _state;
    private readonly ILogger<PosSignalRClientService> _logger;
    /// <summary>
    /// Null while stopped; assigned only after StartAsync succeeds and cleared again by
    /// StopInternalAsync.
    /// </summary>
    private HubConnection? _hub;
    /// <summary>
    /// The credentials of the live connection; a call with equal credentials while connected does
    /// nothing.
    /// </summary>
    private OmniApiCredentials? _lastCreds;
    /// <summary>
    /// The one pending delayed sync; it is replaced or cancelled only while _debounceLock is held.
    /// </summary>
    private CancellationTokenSource? _debounceCts;
    private readonly object _debounceLock = new();
    /// <summary>
    /// Lets only one start or stop run at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _disposed;

    /// <summary>Birleştirilmiş senkronizasyon isteği, tetikleme nedeniyle birlikte bildirilir.</summary>
    public event Action<string>? SyncRequested;

    /// <summary>Hub bağlantı durumu değiştiğinde tetiklenir.</summary>
    public event Action<bool>? HubStateChanged;

    public PosSignalRClientService(
        IServiceScopeFactory scopes,
        CloudSyncState state,
        ILogger<PosSignalRClientService> logger)
    {
        _scopes = scopes;
        _state = state;
        _logger = logger;
    }

    /// <summary>
    /// False when there is no hub and also while it is reconnecting.
    /// </summary>
    public bool IsConnected => _hub?.State == HubConnectionState.Connected;

    /// <summary>
    /// Ayarlarda URL/tenant/firma/api key ile bağlantıyı başlat (zaten bağlıysa atlanır).
    /// </summary>
    public async Task EnsureStartedAsync(OmniApiCredentials creds, CancellationToken cancellationToken = default)
    {
        // Disposal, invalid credentials or cloud sync being switched off end the call before
        // anything is torn down.
        if (_disposed || !creds.IsValid || !CloudSyncSettingsStore.IsEnabled)
            return;

        // Fast check without the gate; it is repeated after the wait because another caller may
        // have connected meanwhile.
        if (_hub is { State: HubConnectionState.Connected } && _lastCreds is not null && _lastCreds.Equals(creds))
            return;

        // Returns without connecting if the gate stays busy for 5 seconds; a cancelled token
        // throws here, outside the try, so the caller sees it.
        if (!await _gate.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken))
            return;
        try
        {
            if (_hub is { State: HubConnectionState.Connected } && _lastCreds is not null && _lastCreds.Equals(creds))
                return;

            // Tears down any earlier hub first, so at most one connection exists.
            await StopInternalAsync();

            var baseUrl = creds.BaseUrl.TrimEnd('/');
            var hubUrl = $"{baseUrl}/hubs/pos-catalog";

            _logger.LogInformation("SignalR /hubs/pos-catalog bağlantısı başlatılıyor: {Url}", hubUrl);

            var builder = new HubConnectionBuilder()
                .WithUrl(hubUrl, options =>
                {
                    options.Headers ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    options.Headers["X-Api-Key"] = creds.ApiKey;
                    options.Headers["X-Tenant-Id"] = creds.TenantId;
                    options.Headers["X-Firma-Id"] = creds.FirmaId;
                    // The device code goes out under two header names, and only when it is
                    // present.
                    if (!string.IsNullOrWhiteSpace(creds.DeviceCode))
                    {
                        options.Headers["X-Device-Code"] = creds.DeviceCode!;
                        options.Headers["X-Pos-Device"] = creds.DeviceCode!;
                    }
                    options.Headers["X-Pos-Key"] = creds.ApiKey;
                })
                .WithAutomaticReconnect(new[]
                {
                    TimeSpan.Zero,
                    TimeSpan.FromSeconds(2),
                    TimeSpan.FromSeconds(5),
                    TimeSpan.FromSeconds(10),
                    TimeSpan.FromSeconds(30)
                });

            var newHub = builder.Build();
            // Handlers are attached before StartAsync so no message sent right after the handshake
            // is lost.
            RegisterHubHandlers(newHub);

            // A 12-second cap linked to the caller's token; either one cancelling ends up in the
            // OperationCanceledException branch.
            using var startCts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                startCts.Token, cancellationToken);

            await newHub.StartAsync(linked.Token);
            _hub = newHub;
            _lastCreds = creds;
            _state.SetSignalRConnected(true);
            HubStateChanged?.Invoke(true);

            _logger.LogInformation("SignalR /hubs/pos-catalog bağlandı.");

            // Bağlantı anında bir kez senkronizasyon tetikle
            TriggerDebouncedSync("hub-connected", 800);
        }
        catch (OperationCanceledException)
        {
            // Failures are logged and not rethrown; the old hub is already stopped, so the service
            // stays disconnected until the next call.
            _logger.LogDebug("SignalR bağlantı denemesi zaman aşımına uğradı veya iptal edildi.");
            _state.SetSignalRConnected(false);
            HubStateChanged?.Invoke(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                "SignalR bağlantısı kurulamadı ({Message}). Periyodik senkronizasyon çalışmaya devam edecek.",
                ex.Message);
            _state.SetSignalRConnected(false);
            HubStateChanged?.Invoke(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Tüm bağlantıyı kapat.</summary>
    public async Task StopAsync()
    {
        // Waits without limit, unlike the 5-second wait in EnsureStartedAsync.
        await _gate.WaitAsync();
        try
        {
            await StopInternalAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Cancels the pending debounce first, so no SyncRequested fires after a stop. Errors from
    /// stopping are logged and errors from disposing are ignored, and the fields are cleared either
    /// way. With no hub, no state change is raised.
    /// </summary>
    private async Task StopInternalAsync()
    {
        lock (_debounceLock)
        {
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = null;
        }

        if (_hub is not null)
        {
            try
            {
                await _hub.StopAsync();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "SignalR StopAsync uyarısı.");
            }

            try
            {
                await _hub.DisposeAsync();
            }
            catch
            {
                // yut
            }

            _hub = null;
            _lastCreds = null;
            _state.SetSignalRConnected(false);
            HubStateChanged?.Invoke(false);
        }
    }

    /// <summary>
    /// Each change notification becomes a reason "signalr:&lt;kind&gt;:&lt;reason&gt;", e.g.
    /// ProductsChanged("price") gives "signalr:products:price" and a null reason gives
    /// "signalr:products:products"; PosSignalRSyncEvents.RefreshesOpenSalesCatalog parses these
    /// strings.
    /// </summary>
    private void RegisterHubHandlers(HubConnection hub)
    {
        hub.On<string>("ProductsChanged", reason =>
        {
            _logger.LogInformation("SignalR bildirimi alındı: ProductsChanged (reason={Reason})", reason);
            TriggerDebouncedSync($"signalr:products:{reason ?? "products"}");
            return Task.CompletedTask;
        });

        hub.On<string>("CatalogChanged", reason =>
        {
            _logger.LogInformation("SignalR bildirimi alındı: CatalogChanged (reason={Reason})", reason);
            TriggerDebouncedSync($"signalr:catalog:{reason ?? "catalog"}");
            return Task.CompletedTask;
        });

        hub.On<string>("CategoriesChanged", reason =>
        {
            _logger.LogInformation("SignalR bildirimi alındı: CategoriesChanged (reason={Reason})", reason);
            TriggerDebouncedSync($"signalr:categories:{reason ?? "categories"}");
            return Task.CompletedTask;
        });

        hub.On<string>("PersonnelChanged", reason =>
        {
            _logger.LogInformation("SignalR bildirimi alındı: PersonnelChanged (reason={Reason})", reason);
            TriggerDebouncedSync($"signalr:personnel:{reason ?? "personnel"}");
            return Task.CompletedTask;
        });

        hub.On<string>("SalesChanged", reason =>
        {
            _logger.LogInformation("SignalR bildirimi alındı: SalesChanged (reason={Reason})", reason);
            TriggerDebouncedSync($"signalr:sales:{reason ?? "sales"}");
            return Task.CompletedTask;
        });

        hub.On<string>("CustomersChanged", reason =>
        {
            _logger.LogInformation("SignalR bildirimi alındı: CustomersChanged (reason={Reason})", reason);
            TriggerDebouncedSync($"signalr:customers:{reason ?? "customers"}");
            return Task.CompletedTask;
        });

        hub.On<string>("CollectionsChanged", reason =>
        {
            _logger.LogInformation("SignalR bildirimi alındı: CollectionsChanged (reason={Reason})", reason);
            TriggerDebouncedSync($"signalr:collections:{reason ?? "collections"}");
            return Task.CompletedTask;
        });

        hub.On<string>("QuickMenuChanged", reason =>
        {
            _logger.LogInformation("SignalR bildirimi alındı: QuickMenuChanged (reason={Reason})", reason);
            TriggerDebouncedSync($"signalr:quick-menu:{reason ?? "quick-menu"}");
            return Task.CompletedTask;
        });

        // API SaleAcknowledged bildirimi (SignalR üzerinden Cloud Sync bilgilendirmesi)
        hub.On<string, string?>("SaleAcknowledged", (localSaleId, cloudDocNo) =>
        {
            // Runs detached, so the hub's message handling is not held up by the database work;
            // that method catches its own errors.
            _logger.LogInformation("SignalR bildirimi alındı: SaleAcknowledged (localSaleId={LocalId}, docNo={DocNo})", localSaleId, cloudDocNo);
            _ = HandleSaleAcknowledgedAsync(localSaleId, cloudDocNo);
            return Task.CompletedTask;
        });

        // Only the flag and event change here; the sync comes from Reconnected, with a 1000 ms
        // delay, to fetch what was missed while offline.
        hub.Reconnecting += ex =>
        {
            _logger.LogWarning("SignalR bağlantısı koptu, yeniden bağlanılıyor: {Message}", ex?.Message ?? "bilinmiyor");
            _state.SetSignalRConnected(false);
            HubStateChanged?.Invoke(false);
            return Task.CompletedTask;
        };

        hub.Reconnected += connectionId =>
        {
            _logger.LogInformation("SignalR yeniden bağlandı (ConnectionId={Id}). Kaçırılan değişiklikler alınıyor.", connectionId);
            _state.SetSignalRConnected(true);
            HubStateChanged?.Invoke(true);
            TriggerDebouncedSync("signalr:reconnected", 1000);
            return Task.CompletedTask;
        };

        hub.Closed += ex =>
        {
            _logger.LogInformation("SignalR bağlantısı kapandı.");
            _state.SetSignalRConnected(false);
            HubStateChanged?.Invoke(false);
            return Task.CompletedTask;
        };
    }

    /// <summary>
    /// Arka arkaya gelen bildirimleri birleştirip tek bir sync tetikler (debounce).
    /// Belirtilen milisaniye boyunca yeni sinyal gelmezse senkronizasyon olayını (SyncRequested) fırlatır.
    /// </summary>
    private void TriggerDebouncedSync(string reason, int delayMs = 500)
    {
        // Each call cancels the previous timer, so only the last call in a burst fires, with its
        // own reason. Example with the 500 ms default: calls at 0, 200 and 400 ms give one
        // SyncRequested at about 900 ms.
        CancellationToken token;
        lock (_debounceLock)
        {
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = new CancellationTokenSource();
            token = _debounceCts.Token;
        }

        // SyncRequested runs on a thread-pool thread, so subscribers that touch the UI must switch
        // threads themselves.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delayMs, token);
                // Checks the token again, since a cancel can land just as the delay ends.
                if (!token.IsCancellationRequested)
                {
                    SyncRequested?.Invoke(reason);
                }
            }
            catch (OperationCanceledException)
            {
                // Beklenen durum: yeni bir sinyal geldiği için önceki tetikleme iptal edildi
            }
        }, token);
    }

    /// <summary>
    /// Sipariş senkronize edildiğini bildiren SignalR alanını işler.
    /// </summary>
    private async Task HandleSaleAcknowledgedAsync(string? localSaleId, string? cloudDocNo)
    {
        // The id can arrive with or without a prefix, so it is matched both ways.
        if (string.IsNullOrWhiteSpace(localSaleId)) return;

        int? saleId = null;
        // "melvotro-42" and "42" both give 42; text that is not a number leaves saleId null, and
        // then only LocalSaleId can match.
        if (localSaleId.StartsWith("melvotro-", StringComparison.OrdinalIgnoreCase))
        {
            var idPart = localSaleId.Substring(9);
            if (int.TryParse(idPart, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                saleId = parsed;
        }
        else
        {
            if (int.TryParse(localSaleId, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                saleId = parsed;
        }

        try
        {
            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
            // Takes the first row whose LocalSaleId equals the sent text or whose Id equals the
            // parsed number.
            var sale = await db.Sales.FirstOrDefaultAsync(s => s.LocalSaleId == localSaleId || s.Id == saleId);
            // A sale that is already Synced is left untouched, so repeated acknowledgements change
            // nothing.
            if (sale is not null && sale.CloudSyncStatus != "Synced")
            {
                sale.CloudSyncStatus = "Synced";
                // A blank document number keeps the one already stored.
                if (!string.IsNullOrWhiteSpace(cloudDocNo))
                {
                    sale.CloudDocumentNo = cloudDocNo;
                }
                sale.CloudSyncedAt = DateTime.UtcNow;
                await db.SaveChangesAsync();
                _logger.LogInformation("Sale #{SaleId} SignalR SaleAcknowledged ile Synced olarak güncellendi.", sale.Id);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SignalR SaleAcknowledged SQLite güncellemesinde hata (SaleId={SaleId})", saleId);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Can be called more than once. _disposed is set before stopping, so EnsureStartedAsync
        // calls made after this point return at once.
        if (_disposed)
            return;
        _disposed = true;
        await StopAsync();
        _gate.Dispose();
    }
}

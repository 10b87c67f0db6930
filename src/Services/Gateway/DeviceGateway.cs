/*
 * Runs device commands received from a cloud SignalR hub against the local commerce database and
 * sends the results back. GatewayConnectionService keeps a reconnect loop running and builds one
 * hub connection per session from the stored URL and token. Each "Execute" message goes through
 * GatewayCommandDispatcher, which runs commands one at a time, each in its own DI scope with its
 * own database context. A failure at any stage becomes a 500 DeviceResponse that carries the
 * request's correlation id. A session restarts after it closes, after it fails, or when
 * RequestReconnect is called.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.SignalR.Client;
using IxveRo.Data;
using IxveRo.Models;
using IxveRo.Models.LocalCommerce;
using IxveRo.Services.Cloud;
using IxveRo.Services.LocalCommerce;

namespace IxveRo.Services.Gateway;

/// <summary>
/// Reply envelope matched to its request by CorrelationId. Body holds an already serialized JSON
/// string and defaults to an empty object.
/// </summary>
public sealed class DeviceResponse
{
    [JsonPropertyName("correlationId")] public Guid CorrelationId { get; set; }
    [JsonPropertyName("statusCode")] public int StatusCode { get; set; }
    [JsonPropertyName("body")] public string Body { get; set; } = "{}";

    /// <summary>
    /// Web defaults make property names camelCase, so Fail's payload becomes
    /// {"error":{"code":...,"message":...}}. CorrelationId is left empty, and callers set it.
    /// </summary>
    public static DeviceResponse Json(int statusCode, object payload) => new()
    {
        StatusCode = statusCode,
        Body = JsonSerializer.Serialize(payload, GatewayJson.Options)
    };
    public static DeviceResponse Fail(int statusCode, string code, string message) =>
        Json(statusCode, new { Error = new { code, message } });
}

public static class GatewayJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}

public sealed class GatewayCommandDispatcher(IServiceScopeFactory scopes, ILogger<GatewayCommandDispatcher> logger)
{
    /// <summary>
    /// With a count of one, only one command uses the database at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<DeviceResponse> ExecuteAsync(DeviceRequest request, CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so a cancelled wait never reaches the finally and never
        // releases a slot it did not take.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            using var scope = scopes.CreateScope();
            var gateway = new LocalCommerceGateway(scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>());
            // Once the slot is held, the command runs without cancellation, so a started command
            // is not abandoned partway through.
            return await gateway.ExecuteAsync(request, CancellationToken.None);
        }
        catch (Exception)
        {
            logger.LogWarning("Yerel gateway komutu tamamlanamadı. Korelasyon {CorrelationId}", request.CorrelationId);
            var response = DeviceResponse.Fail(500, "internal_error", "İşlem tamamlanamadı.");
            response.CorrelationId = request.CorrelationId;
            return response;
        }
        finally
        {
            _gate.Release();
        }
    }
}

public sealed class GatewayConnectionService(GatewayCommandDispatcher dispatcher, ILogger<GatewayConnectionService> logger)
    : BackgroundService
{
    private readonly object _sync = new();
    /// <summary>
    /// Token source for the current session. It is replaced under _sync at the start of each loop
    /// pass and cancelled by RequestReconnect.
    /// </summary>
    private CancellationTokenSource _cycle = new();

    public string Status { get; private set; } = "Başlatılıyor";

    /// <summary>Kimlik bilgileri değişince çalışan oturumu kapatır ve yeni ayarlarla yeniden bağlanır.</summary>
    public void RequestReconnect()
    {
        CancellationTokenSource cycle;
        // Reads the reference under the lock and cancels outside it. If the loop has already
        // disposed that source, the exception is ignored.
        lock (_sync) cycle = _cycle;
        try { cycle.Cancel(); } catch (ObjectDisposedException) { }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            CancellationToken token;
            lock (_sync)
            {
                // Disposes the previous session's source before replacing it. On the first pass
                // this is the unlinked initial source.
                try { _cycle.Dispose(); } catch (ObjectDisposedException) { }
                // Linking to stoppingToken means host shutdown also cancels the session.
                _cycle = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                token = _cycle.Token;
            }
            try
            {
                await RunSessionAsync(token);
            }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
            {
                // Yalnızca kimlik yenilemek için iptal edilen oturumdur; döngü yeniden okur.
            }
            catch (Exception)
            {
                Status = "Bağlantı kurulamadı. Yerel satış çalışmaya devam eder.";
                logger.LogWarning("Bulut bağlantısı kurulamadı. Yerel satış etkilenmez.");
                // Waits 5 seconds before retrying, and shutdown during the wait ends the loop.
                try { await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken); } catch (OperationCanceledException) { break; }
            }
        }
    }

    private async Task RunSessionAsync(CancellationToken cancellationToken)
    {
        // OmniMarket API etkinse eski SignalR gateway otomatik devre dışı kalır
        // ve bağlantı hiç denenmez.
        if (CloudSyncSettingsStore.IsEnabled)
        {
            Status = "OmniMarket API kullanılıyor. Yerel satış çalışmaya devam eder.";
            // Returns after 5 seconds so the loop rechecks the settings while cloud sync stays
            // enabled.
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
            return;
        }

        var url = GatewaySettingsStore.GetUrl();
        var token = GatewaySettingsStore.GetToken();
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(token))
        {
            Status = "Eşleştirme bekleniyor. Yerel satış çalışmaya devam eder.";
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
            return;
        }
        // The token is captured once here, so changed credentials take effect only in a new
        // session.
        var connection = new HubConnectionBuilder()
            .WithUrl($"{url}/hubs/device", options => { options.AccessTokenProvider = () => Task.FromResult<string?>(token); })
            .WithAutomaticReconnect(new ForeverRetry())
            .Build();

        connection.Reconnecting += _ =>
        {
            Status = "Yeniden bağlanıyor. Yerel satış çalışmaya devam eder.";
            return Task.CompletedTask;
        };
        connection.Reconnected += _ =>
        {
            Status = "Çevrimiçi";
            return Task.CompletedTask;
        };
        // Completed by the Closed event. Asynchronous continuations keep the session code from
        // resuming inside the SignalR event handler.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        connection.Closed += _ =>
        {
            Status = "Bağlantı kapandı. Yerel satış çalışmaya devam eder.";
            closed.TrySetResult();
            return Task.CompletedTask;
        };
        // The reply goes back through the hub's "Complete" method, and a failed send is only
        // logged.
        connection.On<DeviceRequest>("Execute", async request =>
        {
            DeviceResponse response;
            try { response = await dispatcher.ExecuteAsync(request, CancellationToken.None); }
            catch (Exception)
            {
                response = DeviceResponse.Fail(500, "internal_error", "İşlem tamamlanamadı.");
                response.CorrelationId = request.CorrelationId;
            }
            try { await connection.InvokeAsync("Complete", response); }
            catch (Exception) { logger.LogWarning("Gateway yanıtı iletilemedi. Korelasyon {CorrelationId}", request.CorrelationId); }
        });

        try
        {
            await connection.StartAsync(cancellationToken);
            Status = "Çevrimiçi";
            // Holds the session open until cancelled or closed; disposal in finally then closes the
            // connection.
            await closed.Task.WaitAsync(cancellationToken);
            // After a close, pauses 5 seconds before the outer loop builds a new connection.
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
        }
        finally { try { await connection.DisposeAsync(); } catch (Exception) { } }
    }

    private sealed class ForeverRetry : IRetryPolicy
    {
        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            // Doubles from 1 second and caps at 30: retry counts 0 to 4 give 1, 2, 4, 8 and 16
            // seconds, and count 5 or more gives min(30, 32) = 30. It never returns null, so
            // automatic reconnect never gives up.
            var delay = Math.Min(30, Math.Pow(2, Math.Min(retryContext.PreviousRetryCount, 5)));
            return TimeSpan.FromSeconds(Math.Max(1, delay));
        }
    }
}

/*
 * Polls the support unread count once a minute while cloud sync is enabled. It raises Changed only
 * when the number differs from the last one. The first poll runs at start, and the wait follows
 * every round, including rounds skipped while sync is off. A failed poll keeps the old count and
 * waits for the next round. Changed handlers run on whatever thread the poll resumed on.
 */
using Microsoft.Extensions.Hosting;

namespace IxveRo.Services.Cloud;

/// <summary>
/// Destek yanıtlarının okunmamış sayısını arka planda yoklar; bulut kapalıyken yoklama yapılmaz.
/// </summary>
public sealed class SupportUnreadMonitorService : BackgroundService
{
    private readonly SupportTicketCloudService _support;

    public SupportUnreadMonitorService(SupportTicketCloudService support) => _support = support;

    public int UnreadCount { get; private set; }

    public event Action? Changed;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            if (CloudSyncSettingsStore.IsEnabled)
            {
                try
                {
                    // Failed polls keep the last count rather than resetting the badge.
                    var result = await _support.UnreadCountAsync(stoppingToken).ConfigureAwait(false);
                    if (result.Ok && result.Value is { Success: true } reply && reply.Count != UnreadCount)
                    {
                        UnreadCount = reply.Count;
                        Changed?.Invoke();
                    }
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // Stop was requested during the call, so the loop ends instead of waiting.
                    return;
                }
                catch (Exception)
                {
                }
            }

            // Cancellation during the wait ends the service.
            try { await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }
}

/*
 * Asks the cloud whether this device may work, sending tenant, firm, device code, machine name and
 * app version. WorkPermitStore keeps the answer in SecureStorage. An offline result keeps the
 * stored permit, and a valid active permit replaces it. Any other answer, including HTTP errors
 * and unreadable replies, is logged and clears the permit.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;

namespace IxveRo.Services.Cloud;

/// <summary>
/// Cihazın çalışma iznini her senkron turunda bulutta doğrular; imzalı izin (payload, nonce,
/// geçerlilik sonu) <see cref="WorkPermitStore"/>'da saklanır.
/// </summary>
public sealed class WorkPermitService
{
    private readonly OmniMarketApiClient _api;
    private readonly CloudSyncProgressHub _progress;
    private readonly ILogger<WorkPermitService> _logger;

    public WorkPermitService(OmniMarketApiClient api, CloudSyncProgressHub progress, ILogger<WorkPermitService> logger)
    {
        _api = api;
        _progress = progress;
        _logger = logger;
    }

    /// <summary>
    /// An unreachable server leaves the stored permit as it is; a definite refusal clears it.
    /// </summary>
    public async Task ValidateOnlineAsync(OmniApiCredentials creds, CancellationToken cancellationToken)
    {
        if (_progress.IsInteractiveSession)
            _progress.Report(CloudSyncProgressPhase.ValidatingWorkPermit, "Çalışma izni doğrulanıyor...");

        var result = await _api.ValidateWorkPermitAsync(creds, new OmniWorkPermitValidateRequest
        {
            TenantId = creds.TenantId,
            FirmaId = creds.FirmaId,
            DeviceCode = creds.DeviceCode,
            MachineName = Environment.MachineName,
            AppVersion = AppInfo.VersionString
        }, cancellationToken).ConfigureAwait(false);

        if (result.Offline)
            return;

        // All four conditions must hold: the call succeeded, the envelope reports Success, and the
        // permit is both Active and Ok.
        if (result.Ok && result.Value is { Success: true, Data: { Active: true, Ok: true } data })
        {
            await WorkPermitStore.SaveAsync(data).ConfigureAwait(false);
            return;
        }

        // Logs the transport error when there is one; otherwise it logs the server's message,
        // which may be null.
        _logger.LogWarning("Çalışma izni doğrulanamadı: {Message}", result.Error ?? result.Value?.Message);
        await WorkPermitStore.ClearAsync().ConfigureAwait(false);
    }
}

/// <summary>Son doğrulanan çalışma izni (SecureStorage).</summary>
public static class WorkPermitStore
{
    private const string Key = "melvotro.omni.workPermit";

    /// <summary>
    /// Stored as JSON with the serializer's default options, so property names keep their .NET
    /// casing rather than the camelCase used on the wire.
    /// </summary>
    public static Task SaveAsync(OmniWorkPermitValidateData permit) =>
        SecureStorage.SetAsync(Key, JsonSerializer.Serialize(permit));

    public static Task ClearAsync()
    {
        // Remove is synchronous; the completed task only keeps the method awaitable like
        // SaveAsync.
        SecureStorage.Remove(Key);
        return Task.CompletedTask;
    }
}

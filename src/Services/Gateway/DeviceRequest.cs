using System.Text.Json.Serialization;

namespace IxveRo.Services.Gateway;

/// <summary>
/// Wire shape of the hub's "Execute" call: one REST-style command against the local store,
/// answered with a <see cref="DeviceResponse"/> carrying the same CorrelationId.
/// </summary>
public sealed class DeviceRequest
{
    [JsonPropertyName("correlationId")] public Guid CorrelationId { get; set; }
    [JsonPropertyName("method")] public string Method { get; set; } = "GET";
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("query")] public string? Query { get; set; }
    [JsonPropertyName("body")] public string? Body { get; set; }
    [JsonPropertyName("idempotencyKey")] public string? IdempotencyKey { get; set; }
}

/*
 * Resolves the cloud connection's API URL, tenant ID, firm ID and API key by preferring server
 * values and falling back to stored ones, and reports which of them are still absent.
 * ReadServerOmniFields pulls the server values out of JSON through ReadId and
 * NormalizePositiveIntId. ResolveVerifiedCredentials then validates each field on its own and
 * collects a label for every empty result. IsComplete and MissingFieldsMessage read that list.
 * StringOrNumberConverter lets ID fields arrive as JSON strings or numbers.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxveRo.Services.Cloud;

public static class OmniCloudBinding
{
    /// <summary>
    /// These labels go into MissingFields in the order URL, tenant, firm, key, and
    /// MissingFieldsMessage joins them with commas.
    /// </summary>
    public const string MissingApiUrl = "API adresi";
    public const string MissingTenantId = "Tenant ID";
    public const string MissingFirmaId = "Firma ID";
    public const string MissingApiKey = "API anahtarı";

    /// <summary>
    /// Only checks that the IDs parse as integers after trimming, so "0" or "-3" pass here even
    /// though NormalizePositiveIntId rejects them. Loopback hosts and an HTTPS-only rule are not
    /// checked here.
    /// </summary>
    public static bool HasCompleteCredentials(string? url, string? tenantId, string? firmaId, string? apiKey) =>
        !string.IsNullOrWhiteSpace(url)
        && !string.IsNullOrWhiteSpace(tenantId)
        && !string.IsNullOrWhiteSpace(firmaId)
        && !string.IsNullOrWhiteSpace(apiKey)
        && int.TryParse(tenantId.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
        && int.TryParse(firmaId.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
        && Uri.TryCreate(url, UriKind.Absolute, out var cloudUri)
        && (cloudUri.Scheme == Uri.UriSchemeHttp || cloudUri.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// Returns "" when the root is not an object, when no property matches, or when the value is
    /// null. Other JSON kinds such as booleans fall through to ToString.
    /// </summary>
    public static string ReadId(JsonElement root, string name)
    {
        if (root.ValueKind != JsonValueKind.Object)
            return string.Empty;

        var found = default(JsonElement);
        var hasProperty = false;
        foreach (var property in root.EnumerateObject())
        {
            // Matching ignores case, so "OmniMarketFirmaId" satisfies "omniMarketFirmaId". The
            // break keeps the first match when names differ only by case.
            if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                continue;
            found = property.Value;
            hasProperty = true;
            break;
        }

        if (!hasProperty)
            return string.Empty;

        return found.ValueKind switch
        {
            JsonValueKind.String => found.GetString()?.Trim() ?? string.Empty,
            JsonValueKind.Number => found.TryGetInt32(out var parsed)
                ? parsed.ToString(CultureInfo.InvariantCulture)
                : found.GetRawText().Trim(),
            JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
            _ => found.ToString().Trim()
        };
    }

    /// <summary>
    /// " 007 " becomes "7". Empty input, "0", negatives, non-numbers and values beyond Int32 all
    /// yield null, which lets callers fall back with ??.
    /// </summary>
    public static string? NormalizePositiveIntId(string? raw)
    {
        var value = (raw ?? string.Empty).Trim();
        if (value.Length == 0)
            return null;

        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0)
            return null;

        return parsed.ToString(CultureInfo.InvariantCulture);
    }

    public static VerifiedCloudCredentials ResolveVerifiedCredentials(
        string? serverUrl,
        string? serverTenantId,
        string? serverFirmaId,
        string? serverApiKey,
        string? storedUrl,
        string? storedTenantId,
        string? storedFirmaId,
        string? storedApiKey,
        bool requireHttps)
    {
        // Each field picks its source independently, so the result can mix a server URL with a
        // stored tenant. For example, server tenant "0" with stored tenant "5" yields "5".
        var url = FirstUsableUrl(serverUrl, storedUrl, requireHttps);
        var tenant = NormalizePositiveIntId(serverTenantId) ?? NormalizePositiveIntId(storedTenantId) ?? "";
        var firma = NormalizePositiveIntId(serverFirmaId) ?? NormalizePositiveIntId(storedFirmaId) ?? "";
        var apiKey = FirstNonEmpty(serverApiKey, storedApiKey);
        var missing = new List<string>(4);
        if (url.Length == 0) missing.Add(MissingApiUrl);
        if (tenant.Length == 0) missing.Add(MissingTenantId);
        if (firma.Length == 0) missing.Add(MissingFirmaId);
        if (apiKey.Length == 0) missing.Add(MissingApiKey);

        return new VerifiedCloudCredentials(url, tenant, firma, apiKey, missing);
    }

    public static bool ShouldEnableSync(bool credentialsComplete, bool apiKeyPersisted)
        => credentialsComplete && apiKeyPersisted;

    /// <summary>
    /// An empty list yields "", so callers can test the message length instead of the count.
    /// </summary>
    public static string MissingFieldsMessage(IReadOnlyList<string> missing)
        => missing.Count == 0
            ? string.Empty
            : $"Bulut bağlantısı kurulamadı. Eksik alanlar: {string.Join(", ", missing)}.";

    /// <summary>Sunucu / önbellek DTO'larındaki Omni-Market kimlikleri (camelCase).</summary>
    public static (string FirmaId, string TenantId, string Url, string ApiKey) ReadServerOmniFields(JsonElement root)
        => (
            FirmaId: NormalizePositiveIntId(ReadId(root, "omniMarketFirmaId")) ?? "",
            TenantId: NormalizePositiveIntId(ReadId(root, "omniMarketTenantId")) ?? "",
            Url: ReadId(root, "omniMarketApiUrl"),
            ApiKey: ReadId(root, "omniMarketApiKey"));

    /// <summary>
    /// The secondary URL is used whenever the primary fails any validation in UsableApiUrl, not
    /// just when it is blank.
    /// </summary>
    private static string FirstUsableUrl(string? primary, string? secondary, bool requireHttps)
    {
        var u = UsableApiUrl(primary, requireHttps);
        return u.Length > 0 ? u : UsableApiUrl(secondary, requireHttps);
    }

    /// <summary>
    /// API URL'ini doğrular; yerel adresleri reddeder, sorgu ve parçayı atar, sondaki /api yolunu kaldırır.
    /// </summary>
    private static string UsableApiUrl(string? raw, bool requireHttps)
    {
        var u = (raw ?? "").Trim();
        if (u.Length == 0)
            return "";

        // Input without a scheme is assumed to be HTTPS, and any leading slashes are dropped
        // before the prefix is added.
        if (!u.Contains("://", StringComparison.Ordinal))
            u = "https://" + u.TrimStart('/');

        if (!Uri.TryCreate(u, UriKind.Absolute, out var uri))
            return "";

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return "";

        if (requireHttps && uri.Scheme != Uri.UriSchemeHttps)
            return "";

        // IsLoopback covers loopback IP literals. The name checks reject "localhost" explicitly.
        if (uri.IsLoopback
            || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase))
            return "";

        // Query and fragment are cleared here, so they never reach the returned string.
        var builder = new UriBuilder(uri) { Query = "", Fragment = "" };
        if (builder.Path.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            builder.Path = builder.Path[..^4];

        var path = string.IsNullOrEmpty(builder.Path) || builder.Path == "/"
            ? ""
            : builder.Path.TrimEnd('/');
        return builder.Uri.GetLeftPart(UriPartial.Authority).TrimEnd('/') + path;
    }

    /// <summary>
    /// A whitespace-only primary counts as empty, and either choice is returned trimmed.
    /// </summary>
    private static string FirstNonEmpty(string? primary, string? secondary)
    {
        var a = (primary ?? "").Trim();
        return a.Length > 0 ? a : (secondary ?? "").Trim();
    }

    public sealed record VerifiedCloudCredentials(
        string Url,
        string TenantId,
        string FirmaId,
        string ApiKey,
        IReadOnlyList<string> MissingFields)
    {
        /// <summary>
        /// Both conditions are checked. An empty MissingFields list alone does not prove the IDs
        /// parse or the URL is absolute HTTP(S).
        /// </summary>
        public bool IsComplete => MissingFields.Count == 0
            && HasCompleteCredentials(Url, TenantId, FirmaId, ApiKey);
    }

    /// <summary>ID alanları sunucudan string, number veya boş gelebilir.</summary>
    public sealed class StringOrNumberConverter : JsonConverter<string?>
    {
        /// <summary>
        /// A non-integer number goes through double, so 1.5 reads as "1.5". Null, booleans and
        /// every other token read as null.
        /// </summary>
        public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return reader.TokenType switch
            {
                JsonTokenType.String => reader.GetString(),
                JsonTokenType.Number when reader.TryGetInt32(out var n) => n.ToString(CultureInfo.InvariantCulture),
                JsonTokenType.Number => reader.GetDouble().ToString(CultureInfo.InvariantCulture),
                JsonTokenType.Null => null,
                _ => null
            };
        }

        /// <summary>
        /// Always writes a JSON string, so an ID that was read from a JSON number is written back
        /// as a string.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
        {
            if (value is null)
                writer.WriteNullValue();
            else
                writer.WriteStringValue(value);
        }
    }
}

/*
 * Client for the cloud POS HTTP API. Each public method picks an HTTP method, a path under
 * {BaseUrl}/api/pos/ and an optional JSON body, and nearly all of them go through SendAsync.
 * SendAsync builds the request with the identity headers, sends it on the one shared HttpClient
 * and turns every outcome into an OmniApiCallResult. Query builds the query strings; it drops
 * empty values and escapes the rest. Image download is the one path that returns raw bytes, and it
 * records each HTTP status in a thread-safe tally that FormatImageStatusCounts prints.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace IxveRo.Services.Cloud;

/// <summary>
/// OmniMarket (OblaLia) bulut POS API istemcisi: {BaseUrl}/api/pos/... Kimlik başlıkları SignalR
/// bağlantısındakilerle aynıdır; JSON camelCase gider, büyük/küçük harf duyarsız okunur.
/// </summary>
public sealed class OmniMarketApiClient
{
    /// <summary>
    /// The web defaults mean camelCase property names, case-insensitive matching when reading, and
    /// numbers accepted when quoted as strings. Body and Deserialize both use these same options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One client is kept per instance and reused for every call. The 60-second limit applies to
    /// each request; when it runs out, the send throws OperationCanceledException even though the
    /// caller's token is not cancelled.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Maps each HTTP status to the number of image downloads that ended with it; key 0 counts
    /// downloads where the server could not be reached. It is concurrent, so parallel downloads can
    /// update it without a lock.
    /// </summary>
    private readonly ConcurrentDictionary<int, int> _imageStatusCounts = new();

    public Task<OmniApiCallResult<OmniFirmStatusDto>> GetFirmStatusAsync(OmniApiCredentials creds, CancellationToken ct) =>
        SendAsync<OmniFirmStatusDto>(creds, HttpMethod.Get, "firm/status", null, ct);

    public Task<OmniApiCallResult<OmniScopeDto>> GetScopeAsync(OmniApiCredentials creds, CancellationToken ct) =>
        SendAsync<OmniScopeDto>(creds, HttpMethod.Get, "scope", null, ct);

    public Task<OmniApiCallResult<OmniCategoryChangesEnvelope>> GetCategoryChangesAsync(OmniApiCredentials creds, string since, CancellationToken ct) =>
        SendAsync<OmniCategoryChangesEnvelope>(creds, HttpMethod.Get, "categories/changes" + Query(("since", since)), null, ct);

    /// <summary>
    /// Query leaves out null optional arguments. boundarySince is sent in round-trip "o" format,
    /// and versions are sent as invariant digits.
    /// </summary>
    public Task<OmniApiCallResult<OmniProductChangesEnvelope>> GetProductChangesAsync(
        OmniApiCredentials creds,
        string since,
        int pageSize,
        Guid? afterId,
        long? sinceVersion,
        CancellationToken ct,
        DateTime? boundarySince,
        long? boundaryVersion) =>
        SendAsync<OmniProductChangesEnvelope>(creds, HttpMethod.Get, "products/changes" + Query(
            ("since", since),
            ("pageSize", pageSize.ToString(CultureInfo.InvariantCulture)),
            ("afterId", afterId?.ToString("D")),
            ("sinceVersion", sinceVersion?.ToString(CultureInfo.InvariantCulture)),
            ("boundarySince", boundarySince?.ToString("o", CultureInfo.InvariantCulture)),
            ("boundaryVersion", boundaryVersion?.ToString(CultureInfo.InvariantCulture))), null, ct);

    /// <summary>
    /// Never reports failure as an exception except cancellation; StatusCode 0 means the server
    /// could not be reached. Every status is tallied for <see cref="FormatImageStatusCounts"/>.
    /// </summary>
    public async Task<OmniImageDownload> DownloadProductImageAsync(OmniApiCredentials creds, Guid productId, CancellationToken ct)
    {
        // Only HttpRequestException is caught here. A timeout of the shared client therefore
        // leaves as OperationCanceledException, the same as cancellation by the caller.
        try
        {
            using var request = CreateRequest(creds, HttpMethod.Get, $"products/{productId:D}/image");
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            // The count is taken as soon as the headers arrive, for error statuses as well as
            // success.
            _imageStatusCounts.AddOrUpdate(status, 1, (_, n) => n + 1);
            return new OmniImageDownload(
                response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false) : null,
                status);
        }
        catch (HttpRequestException)
        {
            // A network failure is tallied under 0 and returned as status 0 with no bytes.
            _imageStatusCounts.AddOrUpdate(0, 1, (_, n) => n + 1);
            return new OmniImageDownload(null, 0);
        }
    }

    public Task<OmniApiCallResult<JsonElement>> UploadProductImageAsync(OmniApiCredentials creds, Guid productId, byte[] bytes, CancellationToken ct)
    {
        // The request built in SendAsync owns this content and disposes it with itself, so the
        // content serves this one call only.
        var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return SendAsync<JsonElement>(creds, HttpMethod.Put, $"products/{productId:D}/image", content, ct);
    }

    /// <summary>Ör. "200=12, 404=3"; henüz görsel istenmediyse "-".</summary>
    public string FormatImageStatusCounts()
    {
        // Entries are sorted by status, ascending. For example, counts {404: 3, 200: 12, 0: 1}
        // print as "0=1, 200=12, 404=3".
        var parts = _imageStatusCounts
            .OrderBy(x => x.Key)
            .Select(x => x.Key.ToString(CultureInfo.InvariantCulture) + "=" + x.Value.ToString(CultureInfo.InvariantCulture))
            .ToList();
        return parts.Count == 0 ? "-" : string.Join(", ", parts);
    }

    public Task<OmniApiCallResult<OmniQuickMenuResponse>> GetQuickMenuAsync(OmniApiCredentials creds, CancellationToken ct) =>
        SendAsync<OmniQuickMenuResponse>(creds, HttpMethod.Get, "quick-menu", null, ct);

    public Task<OmniApiCallResult<OmniCustomerListEnvelope>> GetCustomersAsync(OmniApiCredentials creds, CancellationToken ct) =>
        SendAsync<OmniCustomerListEnvelope>(creds, HttpMethod.Get, "customers", null, ct);

    public Task<OmniApiCallResult<OmniSaleFeedEnvelope>> GetSaleFeedAsync(OmniApiCredentials creds, string since, CancellationToken ct) =>
        SendAsync<OmniSaleFeedEnvelope>(creds, HttpMethod.Get, "sales/feed" + Query(("since", since)), null, ct);

    /// <summary>
    /// Keyset paging: pageSize is always sent, and afterId only when it is given.
    /// </summary>
    public Task<OmniApiCallResult<OmniCollectionChangesEnvelope>> GetCollectionChangesAsync(
        OmniApiCredentials creds,
        string since,
        CancellationToken ct,
        int pageSize,
        Guid? afterId) =>
        SendAsync<OmniCollectionChangesEnvelope>(creds, HttpMethod.Get, "collections/changes" + Query(
            ("since", since),
            ("pageSize", pageSize.ToString(CultureInfo.InvariantCulture)),
            ("afterId", afterId?.ToString("D"))), null, ct);

    public Task<OmniApiCallResult<OmniCustomerMovementChangesEnvelope>> GetCustomerMovementChangesAsync(
        OmniApiCredentials creds,
        string since,
        Guid? afterId,
        CancellationToken ct) =>
        SendAsync<OmniCustomerMovementChangesEnvelope>(creds, HttpMethod.Get, "customer-movements/changes" + Query(
            ("since", since),
            ("afterId", afterId?.ToString("D"))), null, ct);

    public Task<OmniApiCallResult<OmniCategoryUpsertResponse>> UpsertCategoriesAsync(OmniApiCredentials creds, OmniCategoryUpsertRequest request, CancellationToken ct) =>
        SendAsync<OmniCategoryUpsertResponse>(creds, HttpMethod.Post, "categories/upsert", Body(request), ct);

    public Task<OmniApiCallResult<OmniProductUpsertResponse>> UpsertProductsAsync(OmniApiCredentials creds, OmniProductUpsertRequest request, CancellationToken ct) =>
        SendAsync<OmniProductUpsertResponse>(creds, HttpMethod.Post, "products/upsert", Body(request), ct);

    public Task<OmniApiCallResult<OmniSyncWriteResponse>> PostCustomerAsync(OmniApiCredentials creds, OmniCustomerRequest request, CancellationToken ct) =>
        SendAsync<OmniSyncWriteResponse>(creds, HttpMethod.Post, "customers", Body(request), ct);

    public Task<OmniApiCallResult<OmniSyncWriteResponse>> PostSaleAsync(OmniApiCredentials creds, OmniSaleRequest request, CancellationToken ct) =>
        SendAsync<OmniSyncWriteResponse>(creds, HttpMethod.Post, "sales", Body(request), ct);

    public Task<OmniApiCallResult<OmniSyncWriteResponse>> PostReturnAsync(OmniApiCredentials creds, OmniReturnRequest request, CancellationToken ct) =>
        SendAsync<OmniSyncWriteResponse>(creds, HttpMethod.Post, "returns", Body(request), ct);

    public Task<OmniApiCallResult<OmniSyncWriteResponse>> PostCollectionAsync(OmniApiCredentials creds, OmniCollectionRequest request, CancellationToken ct) =>
        SendAsync<OmniSyncWriteResponse>(creds, HttpMethod.Post, "collections", Body(request), ct);

    public Task<OmniApiCallResult<OmniPersonnelEnvelope>> GetPersonnelAsync(OmniApiCredentials creds, string since, CancellationToken ct) =>
        SendAsync<OmniPersonnelEnvelope>(creds, HttpMethod.Get, "personnel" + Query(("since", since)), null, ct);

    public Task<OmniApiCallResult<OmniWorkPermitValidateResponse>> ValidateWorkPermitAsync(OmniApiCredentials creds, OmniWorkPermitValidateRequest request, CancellationToken ct) =>
        SendAsync<OmniWorkPermitValidateResponse>(creds, HttpMethod.Post, "work-permit/validate", Body(request), ct);

    public Task<OmniApiCallResult<SupportTicketListResponse>> GetSupportTicketsAsync(OmniApiCredentials creds, CancellationToken ct) =>
        SendAsync<SupportTicketListResponse>(creds, HttpMethod.Get, "support/tickets", null, ct);

    public Task<OmniApiCallResult<SupportTicketCreateResponse>> CreateSupportTicketAsync(OmniApiCredentials creds, SupportTicketCreateRequestDto request, CancellationToken ct) =>
        SendAsync<SupportTicketCreateResponse>(creds, HttpMethod.Post, "support/tickets", Body(request), ct);

    public Task<OmniApiCallResult<SupportTicketMessagesResponse>> GetSupportMessagesAsync(OmniApiCredentials creds, Guid ticketId, CancellationToken ct) =>
        SendAsync<SupportTicketMessagesResponse>(creds, HttpMethod.Get, $"support/tickets/{ticketId:D}/messages", null, ct);

    public Task<OmniApiCallResult<SupportTicketMessagesResponse>> SendSupportMessageAsync(OmniApiCredentials creds, Guid ticketId, SupportTicketMessageRequestDto request, CancellationToken ct) =>
        SendAsync<SupportTicketMessagesResponse>(creds, HttpMethod.Post, $"support/tickets/{ticketId:D}/messages", Body(request), ct);

    public Task<OmniApiCallResult<SupportUnreadCountResponse>> GetSupportUnreadCountAsync(OmniApiCredentials creds, CancellationToken ct) =>
        SendAsync<SupportUnreadCountResponse>(creds, HttpMethod.Get, "support/unread-count", null, ct);

    /// <summary>
    /// Cancellation by the caller is rethrown. Network errors and timeouts give an Offline result;
    /// HTTP error statuses give a failed result carrying the server's message when it sent one.
    /// </summary>
    private async Task<OmniApiCallResult<T>> SendAsync<T>(
        OmniApiCredentials creds,
        HttpMethod method,
        string path,
        HttpContent? content,
        CancellationToken ct)
    {
        try
        {
            // CreateRequest runs inside the try, but only the exceptions caught below become
            // results. creds must carry an absolute base URL and header values that the header
            // collection accepts.
            using var request = CreateRequest(creds, method, path);
            // Disposing the request at the end of the using also disposes this content, so each
            // body made by Body is used for one call only.
            request.Content = content;
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // The body is read before the status check so that an error response can supply
            // ReadMessage's text.
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var status = (int)response.StatusCode;
                // The status code travels as decimal text in the second argument. For example, a
                // 404 gives "404" together with the server's message or the generic text naming
                // HTTP 404.
                return OmniApiCallResult<T>.Fail(
                    ReadMessage(body) ?? $"Bulut sunucusu hata döndürdü (HTTP {status}).",
                    status.ToString(CultureInfo.InvariantCulture));
            }

            // An empty or whitespace body counts as success with default(T); for the image upload
            // that is an undefined JsonElement.
            return OmniApiCallResult<T>.Success(
                string.IsNullOrWhiteSpace(body) ? default : JsonSerializer.Deserialize<T>(body, Json));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return OmniApiCallResult<T>.Unreachable("Bulut sunucusu zaman aşımına uğradı.");
        }
        catch (HttpRequestException)
        {
            // Covers failures that happen before any HTTP response arrives, such as a name that
            // cannot be resolved or a refused connection.
            return OmniApiCallResult<T>.Unreachable("Bulut sunucusuna ulaşılamıyor.");
        }
        catch (JsonException)
        {
            // A reply that arrived but does not deserialize into T is a failure rather than
            // unreachable, and no status code is attached.
            return OmniApiCallResult<T>.Fail("Bulut yanıtı okunamadı.");
        }
    }

    private static HttpRequestMessage CreateRequest(OmniApiCredentials creds, HttpMethod method, string path)
    {
        // Trailing slashes on the base URL are removed so exactly one slash separates it from the
        // fixed prefix. For example, base "B/" with path "scope" gives "B/api/pos/scope".
        var request = new HttpRequestMessage(method, $"{creds.BaseUrl.TrimEnd('/')}/api/pos/{path}");
        // The API key is sent under two header names: this one and X-Pos-Key below.
        request.Headers.Add("X-Api-Key", creds.ApiKey);
        request.Headers.Add("X-Tenant-Id", creds.TenantId);
        request.Headers.Add("X-Firma-Id", creds.FirmaId);
        // A blank device code sends neither device header, instead of sending empty values.
        if (!string.IsNullOrWhiteSpace(creds.DeviceCode))
        {
            request.Headers.Add("X-Device-Code", creds.DeviceCode);
            request.Headers.Add("X-Pos-Device", creds.DeviceCode);
        }
        request.Headers.Add("X-Pos-Key", creds.ApiKey);
        return request;
    }

    /// <summary>
    /// Uses the same web options as responses, so request properties go out camelCase.
    /// </summary>
    private static HttpContent Body<TRequest>(TRequest value) => JsonContent.Create(value, options: Json);

    /// <summary>Boş değerler atlanır; ör. ("since", "x"), ("afterId", null) → "?since=x".</summary>
    private static string Query(params (string Name, string? Value)[] items)
    {
        // Only null and "" values are dropped; a whitespace value is kept and escaped. Names are
        // not escaped. For example, ("since", "a b") and ("pageSize", "50") give
        // "?since=a%20b&pageSize=50".
        var parts = items
            .Where(x => !string.IsNullOrEmpty(x.Value))
            .Select(x => x.Name + "=" + Uri.EscapeDataString(x.Value!))
            .ToList();
        return parts.Count == 0 ? "" : "?" + string.Join("&", parts);
    }

    private static string? ReadMessage(string body)
    {
        try
        {
            // An empty or non-JSON body makes Parse throw JsonException. That exception is
            // swallowed, so the caller falls back to its generic message.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            // The first property named message, in any casing, that holds a non-blank string wins.
            // Any other shape gives null.
            foreach (var property in doc.RootElement.EnumerateObject())
            {
                if (property.Name.Equals("message", StringComparison.OrdinalIgnoreCase)
                    && property.Value.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(property.Value.GetString()))
                    return property.Value.GetString();
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }
}

/// <summary>Görsel indirme sonucu; Bytes yalnızca başarılı yanıtta dolar (404 = bulutta görsel yok).</summary>
public sealed record OmniImageDownload(byte[]? Bytes, int StatusCode);

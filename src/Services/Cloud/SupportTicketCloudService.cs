/*
 * Wraps the API client's support-ticket calls for the logged-in POS user. Each public call first
 * loads the stored credentials through TryGetCredentialsAsync. When they are invalid or point at a
 * license host, the call returns a failure with code AUTH_HEADERS_MISSING and the user-facing
 * message, and makes no request. The classes below are the request and response shapes, and
 * SupportTicketLabels pairs server values with the Turkish names shown on screen.
 */
namespace IxveRo.Services.Cloud;

/// <summary>POS kullanıcısı üzerinden OblaLia destek çağrıları.</summary>
public sealed class SupportTicketCloudService
{
    private readonly OmniMarketApiClient _api;

    public SupportTicketCloudService(OmniMarketApiClient api) => _api = api;

    /// <summary>
    /// Creds is non-null only when Ok is true; otherwise Error holds a message that can be shown to
    /// the user.
    /// </summary>
    public async Task<(bool Ok, string? Error, OmniApiCredentials? Creds)> TryGetCredentialsAsync()
    {
        var creds = await OmniApiCredentials.FromStoreAsync().ConfigureAwait(false);
        if (!creds.IsValid)
        {
            return (false,
                "Bulut bağlantısı yok. Yönetim → Bulut Bağlantısı üzerinden OblaLia API adresini girin.",
                null);
        }

        if (LooksLikeMelvotroKurumsalLicenseHost(creds.BaseUrl))
        {
            return (false,
                "Destek için MelvotroKurumsal lisans API adresi kullanılamaz. Yönetim → Bulut Bağlantısı'nda OblaLia Cloud API adresini kullanın (ör. https://api.cloudpos.example).",
                null);
        }

        return (true, null, creds);
    }

    /// <summary>
    /// A URL that does not parse as absolute gives false here, and the host is matched by
    /// case-insensitive substring.
    /// </summary>
    private static bool LooksLikeMelvotroKurumsalLicenseHost(string? baseUrl)
    {
        if (!Uri.TryCreate((baseUrl ?? "").Trim(), UriKind.Absolute, out var uri))
            return false;
        var host = uri.Host;
        return host.Contains("license-host.example", StringComparison.OrdinalIgnoreCase)
               || host.Contains("nexakurumsal", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<OmniApiCallResult<SupportTicketListResponse>> ListAsync(CancellationToken ct = default)
    {
        var (ok, err, creds) = await TryGetCredentialsAsync().ConfigureAwait(false);
        if (!ok || creds is null)
            return OmniApiCallResult<SupportTicketListResponse>.Fail(
                err ?? "Bulut bağlantısı yok.",
                "AUTH_HEADERS_MISSING");
        // The token reaches only the API call; loading the credentials cannot be cancelled.
        return await _api.GetSupportTicketsAsync(creds, ct).ConfigureAwait(false);
    }

    public async Task<OmniApiCallResult<SupportTicketCreateResponse>> CreateAsync(
        SupportTicketCreateRequestDto request,
        CancellationToken ct = default)
    {
        var (ok, err, creds) = await TryGetCredentialsAsync().ConfigureAwait(false);
        if (!ok || creds is null)
            return OmniApiCallResult<SupportTicketCreateResponse>.Fail(
                err ?? "Bulut bağlantısı yok.",
                "AUTH_HEADERS_MISSING");
        return await _api.CreateSupportTicketAsync(creds, request, ct).ConfigureAwait(false);
    }

    public async Task<OmniApiCallResult<SupportTicketMessagesResponse>> GetThreadAsync(
        Guid ticketId,
        CancellationToken ct = default)
    {
        var (ok, err, creds) = await TryGetCredentialsAsync().ConfigureAwait(false);
        if (!ok || creds is null)
            return OmniApiCallResult<SupportTicketMessagesResponse>.Fail(
                err ?? "Bulut bağlantısı yok.",
                "AUTH_HEADERS_MISSING");
        return await _api.GetSupportMessagesAsync(creds, ticketId, ct).ConfigureAwait(false);
    }

    public async Task<OmniApiCallResult<SupportTicketMessagesResponse>> SendAsync(
        Guid ticketId,
        string message,
        CancellationToken ct = default)
    {
        var (ok, err, creds) = await TryGetCredentialsAsync().ConfigureAwait(false);
        if (!ok || creds is null)
            return OmniApiCallResult<SupportTicketMessagesResponse>.Fail(
                err ?? "Bulut bağlantısı yok.",
                "AUTH_HEADERS_MISSING");
        // The message text is wrapped into the request DTO unchanged.
        return await _api.SendSupportMessageAsync(
                creds,
                ticketId,
                new SupportTicketMessageRequestDto { Message = message },
                ct)
            .ConfigureAwait(false);
    }

    public async Task<OmniApiCallResult<SupportUnreadCountResponse>> UnreadCountAsync(
        CancellationToken ct = default)
    {
        var (ok, err, creds) = await TryGetCredentialsAsync().ConfigureAwait(false);
        if (!ok || creds is null)
            return OmniApiCallResult<SupportUnreadCountResponse>.Fail(
                err ?? "Bulut bağlantısı yok.",
                "AUTH_HEADERS_MISSING");
        return await _api.GetSupportUnreadCountAsync(creds, ct).ConfigureAwait(false);
    }
}

/// <summary>
/// Responses share the Success and Message fields, and list fields start as empty lists, not null.
/// </summary>
public sealed class SupportTicketListResponse
{
    public bool Success { get; set; }
    public List<SupportTicketListItemDto> Items { get; set; } = new();
    public string? Message { get; set; }
}

public sealed class SupportTicketDetailResponse
{
    public bool Success { get; set; }
    public SupportTicketDetailDto? Item { get; set; }
    public string? Message { get; set; }
}

public sealed class SupportTicketMessagesResponse
{
    public bool Success { get; set; }
    public SupportTicketDetailDto? Ticket { get; set; }
    public List<SupportTicketMessageDto> Items { get; set; } = new();
    public string? Message { get; set; }
}

public sealed class SupportTicketCreateResponse
{
    public bool Success { get; set; }
    /// <summary>
    /// Null unless the server returned the id of the new ticket.
    /// </summary>
    public Guid? TicketId { get; set; }
    public string? Message { get; set; }
}

public sealed class SupportUnreadCountResponse
{
    public bool Success { get; set; }
    public int Count { get; set; }
    public string? Message { get; set; }
}

public sealed class SupportTicketCreateRequestDto
{
    /// <summary>
    /// Type and Priority take the first value of a pair from SupportTicketLabels.Types and
    /// Priorities, not the display name.
    /// </summary>
    public string Subject { get; set; } = "";
    public string Type { get; set; } = "";
    public string Priority { get; set; } = "";
    public string Description { get; set; } = "";
}

public sealed class SupportTicketMessageRequestDto
{
    public string Message { get; set; } = "";
}

public sealed class SupportTicketListItemDto
{
    public Guid Id { get; set; }
    public string Subject { get; set; } = "";
    public string Status { get; set; } = "";
    /// <summary>
    /// Count of unread messages on this ticket; SupportUnreadCountResponse.Count holds the total.
    /// </summary>
    public int UnreadCount { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class SupportTicketDetailDto
{
    public Guid Id { get; set; }
    public string Subject { get; set; } = "";
    public string Type { get; set; } = "";
    public string Priority { get; set; } = "";
    public string Status { get; set; } = "";
    public string? Description { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed class SupportTicketMessageDto
{
    public Guid Id { get; set; }
    public string Message { get; set; } = "";
    /// <summary>Destek ekibinden gelen mesajlarda true.</summary>
    public bool IsStaff { get; set; }
    public string? SenderName { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>False for a support reply not seen before this read of the thread.</summary>
    public bool IsRead { get; set; }
}

/// <summary>
/// Destek talebi seçenekleri: Item1 sunucuya giden değer, Item2 ekranda görünen ad.
/// </summary>
public static class SupportTicketLabels
{
    /// <summary>
    /// The first value is sent to the server and the second is shown in the picker.
    /// </summary>
    public static readonly IReadOnlyList<(string, string)> Types =
    [
        ("Technical", "Teknik Destek"),
        ("Billing", "Fatura / Ödeme"),
        ("Feature", "Öneri / İstek"),
        ("Other", "Diğer")
    ];

    /// <summary>
    /// Same pairing as Types, for ticket priority.
    /// </summary>
    public static readonly IReadOnlyList<(string, string)> Priorities =
    [
        ("Low", "Düşük"),
        ("Normal", "Normal"),
        ("High", "Yüksek"),
        ("Urgent", "Acil")
    ];

    /// <summary>Sunucunun talep durumu için ekranda görünen ad; bilinmeyen durum olduğu gibi gösterilir.</summary>
    public static string StatusLabel(string status) => status switch
    {
        "Open" => "Açık",
        "Answered" => "Yanıtlandı",
        "Closed" => "Kapandı",
        _ => status
    };
}

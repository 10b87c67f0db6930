/*
 * Defines the data shapes exchanged with the Omni cloud API. The first is a credentials record
 * filled from CloudSyncSettingsStore. The rest are request bodies for sales, returns, collections,
 * customers, products, categories, shifts, Z reports, day ends and work-permit checks, plus the
 * responses and paging envelopes the client gets back. Nearly every type is a mutable property bag
 * with no behaviour. The exceptions are the credentials record, the work-permit response
 * factories, a write-only alias on product changes, and a backing field shared by three ids in the
 * sync write response. Most list properties start as empty lists, so a fresh object can be
 * enumerated without a null check.
 */
namespace IxveRo.Services.Cloud;

/// <summary>Omni API kimlik bilgileri — secure storage'dan yüklenir.</summary>
public sealed record OmniApiCredentials
{
    /// <summary>
    /// Every string member defaults to the empty string, so a hand-built instance with missing
    /// values holds no nulls.
    /// </summary>
    public string BaseUrl { get; init; } = "";
    public string ApiKey { get; init; } = "";
    public string TenantId { get; init; } = "";
    public string FirmaId { get; init; } = "";
    public string DeviceCode { get; init; } = "";
    /// <summary>
    /// Completeness is decided by CloudSyncSettingsStore.HasCompleteCredentials over BaseUrl,
    /// TenantId, FirmaId and ApiKey. DeviceCode is not passed, so it never affects IsValid. The
    /// value is recomputed on every read.
    /// </summary>
    public bool IsValid => CloudSyncSettingsStore.HasCompleteCredentials(BaseUrl, TenantId, FirmaId, ApiKey);

    /// <summary>
    /// The initializer runs top to bottom: it reads the URL synchronously, awaits only the API key,
    /// then reads tenant, firm and device code. The result is an init-only snapshot, so later
    /// changes in the store are not seen until this method is called again.
    /// </summary>
    public static async Task<OmniApiCredentials> FromStoreAsync() => new()
    {
        BaseUrl = CloudSyncSettingsStore.GetUrl(),
        ApiKey = await CloudSyncSettingsStore.GetApiKeyAsync(),
        TenantId = CloudSyncSettingsStore.GetTenantId(),
        FirmaId = CloudSyncSettingsStore.GetFirmaId(),
        DeviceCode = CloudSyncSettingsStore.GetDeviceCode()
    };
}

/// <summary>
/// GoLiveUtc is nullable, so a firm without a go-live time deserializes as null rather than
/// DateTime.MinValue.
/// </summary>
public sealed class OmniFirmStateDto
{
    public DateTime? GoLiveUtc { get; set; }
    public int CloudSaleCount { get; set; }
    public string? FirmaAdi { get; set; }
}

/// <summary>
/// Tenant and firm ids are integers here, while OmniApiCredentials and the work-permit types carry
/// the same ids as strings, so comparing them needs a conversion.
/// </summary>
public sealed class OmniScopeDto
{
    public bool Success { get; set; }
    public int TenantId { get; set; }
    public int FirmaId { get; set; }
    public string? FirmaName { get; set; }
    public bool UseBranches { get; set; }
    public Guid? BranchId { get; set; }
    public string? BranchName { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// Ids are strings, matching OmniApiCredentials. These string properties have no initializer and
/// stay null until assigned.
/// </summary>
public sealed class OmniWorkPermitValidateRequest
{
    public string TenantId { get; set; }
    public string FirmaId { get; set; }
    public string DeviceCode { get; set; }
    public string MachineName { get; set; }
    public string AppVersion { get; set; }
}

public sealed class OmniWorkPermitValidateResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public OmniWorkPermitValidateData? Data { get; set; }

    /// <summary>
    /// Builds a successful result with Success true; both the data and the message are required
    /// arguments.
    /// </summary>
    public static OmniWorkPermitValidateResponse Ok(OmniWorkPermitValidateData data, string message) =>
        new()
        {
            Success = true,
            Message = message,
            Data = data
        };

    /// <summary>
    /// Builds a failure with Success false. Data is optional and defaults to null, so code reading
    /// Data after a failure must handle null.
    /// </summary>
    public static OmniWorkPermitValidateResponse Fail(string message, OmniWorkPermitValidateData? data = null) =>
        new()
        {
            Success = false,
            Message = message,
            Data = data
        };
}

/// <summary>
/// Every string defaults to empty. The DateTime fields default to DateTime.MinValue when absent, so
/// a missing ValidUntilUtc reads as the earliest possible time rather than null. Active and Ok are
/// separate flags and are not derived from each other.
/// </summary>
public sealed class OmniWorkPermitValidateData
{
    public string LicenseId { get; set; } = string.Empty;
    public string Nonce { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string FirmaId { get; set; } = string.Empty;
    public string DeviceCode { get; set; } = string.Empty;
    public DateTime ServerUtc { get; set; }
    public DateTime IssuedAtUtc { get; set; }
    public DateTime ValidUntilUtc { get; set; }
    public bool Active { get; set; }
    public bool Ok { get; set; }
    public string Payload { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
}

/// <summary>
/// Permissions starts as an empty list, so membership checks work when the payload omits it.
/// KullaniciId and EmployeeId are nullable and may both be absent.
/// </summary>
public sealed class OmniLoginUserDto
{
    public string AdSoyad { get; set; } = string.Empty;
    public int? KullaniciId { get; set; }
    public string KullaniciAdi { get; set; }
    public string Rol { get; set; }
    public string? YetkiGrubuAdi { get; set; }
    public Guid? EmployeeId { get; set; }
    public List<string> Permissions { get; set; } = new();
    public bool AllowDesktopLogin { get; set; }
    public string? PosPinHash { get; set; }
}

public sealed class OmniPosAccountChangeDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// Read-only alias of Id: both names always return the same Guid, and only Id can be assigned.
    /// </summary>
    public Guid CloudId => Id;
    public string AccountName { get; set; } = string.Empty;
    public string? BankName { get; set; }
    public decimal CommissionRate { get; set; }
    public int BlockDay { get; set; }
    public bool IsActive { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Defaults to true, so an entry whose payload omits the flag keeps IsPosAccount true.
    /// </summary>
    public bool IsPosAccount { get; set; } = true;
}

public sealed class OmniMealVoucherChangeDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// Same read-only alias as in OmniPosAccountChangeDto; assign through Id only.
    /// </summary>
    public Guid CloudId => Id;
    public string Code { get; set; } = string.Empty;
    public string OrganizationName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class OmniAlternativeBarcodeDto
{
    public string Barcode { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 1 rather than 0 when the payload omits it.
    /// </summary>
    public decimal Multiplier { get; set; } = 1m;
    public string? UnitName { get; set; }
}

/// <summary>
/// One page of product changes. It carries several continuation values side by side: NextCursor,
/// AfterId and NextChangeVersion, together with HasMore. It also has ChangeTracking and
/// RequiresFullResync flags. ServerUtc is kept as a raw string, not parsed into a DateTime.
/// </summary>
public sealed class OmniProductChangesEnvelope
{
    public bool Success { get; set; }
    public List<OmniProductChangeDto> Data { get; set; } = new();
    public string? NextCursor { get; set; }
    public string? ServerUtc { get; set; }
    public bool HasMore { get; set; }
    public Guid? AfterId { get; set; }
    public long? NextChangeVersion { get; set; }
    public bool ChangeTracking { get; set; }
    public bool RequiresFullResync { get; set; }
    public string? Message { get; set; }
}

public sealed class OmniProductChangeDto
{
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string? Barcode { get; set; }
    public Guid? CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public Guid? BrandId { get; set; }
    public string? BrandName { get; set; }
    public decimal SalePrice { get; set; }
    public decimal SalePrice2 { get; set; }
    public decimal SalePrice3 { get; set; }
    public decimal VatRate { get; set; }
    public decimal StockQuantity { get; set; }
    public bool IsActive { get; set; }
    public bool IsScaleProduct { get; set; }
    /// <summary>
    /// Write-only alias bound to the JSON name isWeighted. Any value assigned to it is stored in
    /// IsScaleProduct, and with no getter nothing is ever read back under this name. If both names
    /// are assigned, whichever setter runs last decides IsScaleProduct.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("isWeighted")]
    public bool IsWeighted { set => IsScaleProduct = value; }
    public bool AutoScaleEnabled { get; set; }
    public string? UnitName { get; set; }
    public bool? HasImage { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Starts empty, so a product without alternative barcodes can be enumerated without a null
    /// check.
    /// </summary>
    public List<OmniAlternativeBarcodeDto> AlternativeBarcodes { get; set; } = new();
}

/// <summary>
/// SaleDate is a string, so its format is set by whoever fills it. PaymentType defaults to "Cash"
/// and AllowNegativeStock defaults to true. A request built without setting them is therefore sent
/// with those values.
/// </summary>
public sealed class OmniSaleRequest
{
    public string LocalSaleId { get; set; } = "";
    public string? LocalDocumentNo { get; set; }
    public string SaleDate { get; set; } = "";
    public Guid? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CariKodu { get; set; }
    public string? LocalCustomerId { get; set; }
    public decimal GrossTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal NetTotal { get; set; }
    public string PaymentType { get; set; } = "Cash";
    /// <summary>Çekmeceye nakit / POS altyapısına gönderilen tutar (cloud CashAmount).</summary>
    public decimal PaidTotal { get; set; }
    public decimal ChangeTotal { get; set; }
    public Guid? PersonnelCloudId { get; set; }
    public string? CashierName { get; set; }
    /// <summary>
    /// Lines and Payments start empty, so a request created without adding to them serializes empty
    /// arrays rather than null.
    /// </summary>
    public List<OmniSaleLineRequest> Lines { get; set; } = new();
    public List<OmniPaymentRequest> Payments { get; set; } = new();
    public bool AllowNegativeStock { get; set; } = true;
}

/// <summary>
/// A single payment entry. PaymentType defaults to "Cash". The cash/bank, POS account, account and
/// meal-voucher organization ids are all nullable, so an entry can leave the ones it does not use
/// as null.
/// </summary>
public sealed class OmniPaymentRequest
{
    public decimal Amount { get; set; }
    public string PaymentType { get; set; } = "Cash";
    public Guid? CashBankId { get; set; }
    public Guid? PosAccountCloudId { get; set; }
    public Guid? AccountCloudId { get; set; }
    public string? PosAccountName { get; set; }
    public Guid? MealVoucherOrganizationId { get; set; }
    public string? MealVoucherOrganizationName { get; set; }
}

public sealed class OmniStockWarningDto
{
    public string ProductName { get; set; } = string.Empty;
    public decimal CurrentStock { get; set; }
    public decimal RequestedQty { get; set; }
    /// <summary>
    /// Defaults to true when the payload omits it.
    /// </summary>
    public bool NegativeAllowed { get; set; } = true;
}

public sealed class OmniSyncWriteResponse
{
    public bool Success { get; set; }
    public bool Duplicate { get; set; }
    /// <summary>
    /// CloudSaleId, CloudCariId and CloudPaymentId share the single field _cloudId, so reading any
    /// of them returns the same value. CloudSaleId always overwrites the field. The other two
    /// setters write only while it is still null. Example: assigning CloudCariId = A and then
    /// CloudSaleId = B makes all three read B. Assigning CloudSaleId = B and then CloudPaymentId =
    /// C leaves all three reading B, because C is dropped.
    /// </summary>
    public Guid? CloudSaleId { get => _cloudId; set => _cloudId = value; }
    public string? CloudDocumentNo { get; set; }
    public string? ErrorCode { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// Starts empty, so a response without stock warnings can be enumerated directly.
    /// </summary>
    public List<OmniStockWarningDto> StockWarnings { get; set; } = new();
    private Guid? _cloudId;
    public Guid? CloudCariId { get => _cloudId; set { if (_cloudId == null) _cloudId = value; } }
    public Guid? CloudPaymentId { get => _cloudId; set { if (_cloudId == null) _cloudId = value; } }
}

/// <summary>
/// A return refers to its sale through OriginalLocalSaleId, which defaults to empty, and the
/// optional CloudSaleId. ReturnDate is a string, like SaleDate on sales.
/// </summary>
public sealed class OmniReturnRequest
{
    public string LocalReturnId { get; set; } = string.Empty;
    public string OriginalLocalSaleId { get; set; } = string.Empty;
    public Guid? CloudSaleId { get; set; }
    public string? Reason { get; set; }
    public string ReturnDate { get; set; } = string.Empty;
    public string? LocalReturnDocumentNo { get; set; }
    public decimal GrossTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal NetTotal { get; set; }
    public string? CashierName { get; set; }
    public Guid? PersonnelCloudId { get; set; }
    public List<OmniSaleLineRequest> Lines { get; set; } = new();
    public List<OmniPaymentRequest> Payments { get; set; } = new();
}

/// <summary>
/// CloudReturnNo defaults to empty. CloudReturnId is a non-nullable Guid, so it reads Guid.Empty
/// when absent.
/// </summary>
public sealed class OmniReturnResult
{
    public Guid CloudReturnId { get; set; }
    public string CloudReturnNo { get; set; } = string.Empty;
    public bool IsDuplicate { get; set; }
}

public sealed class OmniSaleChangeDto
{
    public Guid CloudSaleId { get; set; }
    public string? LocalSaleId { get; set; }
    public string? CloudDocumentNo { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// One sale from the cloud feed. IsReturn and IsDeleted are independent flags, and Lines starts
/// empty when omitted.
/// </summary>
public sealed class OmniSaleFeedDto
{
    public Guid CloudSaleId { get; set; }
    public string? LocalSaleId { get; set; }
    public string? CloudDocumentNo { get; set; }
    public DateTime SaleDate { get; set; }
    public decimal GrossTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal NetTotal { get; set; }
    public string? PaymentType { get; set; }
    public Guid? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public bool IsDeleted { get; set; }
    public bool IsReturn { get; set; }
    public string? PosSource { get; set; }
    public DateTime UpdatedAt { get; set; }
    public List<OmniSaleFeedLineDto> Lines { get; set; } = new();
}

/// <summary>
/// CariId and CloudPaymentId are non-nullable Guids and read Guid.Empty when absent. CollectedAt
/// and ChangedAt are two separate timestamps.
/// </summary>
public sealed class OmniCollectionChangeDto
{
    public Guid CloudPaymentId { get; set; }
    public string? LocalCollectionId { get; set; }
    public Guid CariId { get; set; }
    public string? CustomerName { get; set; }
    public decimal Amount { get; set; }
    public string? PaymentType { get; set; }
    public DateTime CollectedAt { get; set; }
    public DateTime ChangedAt { get; set; }
    public string? BelgeNo { get; set; }
}

/// <summary>
/// One page of collection changes. It continues through HasMore together with either AfterId or
/// NextCursor, both nullable.
/// </summary>
public sealed class OmniCollectionChangesEnvelope
{
    public bool Success { get; set; }
    public List<OmniCollectionChangeDto> Data { get; set; } = new();
    public bool HasMore { get; set; }
    public Guid? AfterId { get; set; }
    public string? NextCursor { get; set; }
}

/// <summary>
/// ClientApp defaults to "IxveRo" and PaymentType to "Cash". CollectedAt is a string, and both
/// local ids default to empty strings rather than null.
/// </summary>
public sealed class OmniCollectionRequest
{
    public string LocalCollectionId { get; set; } = "";
    public string LocalCustomerId { get; set; } = "";
    public Guid? CloudCariId { get; set; }
    public string? CustomerName { get; set; }
    public decimal Amount { get; set; }
    public string PaymentType { get; set; } = "Cash";
    public string ClientApp { get; set; } = "IxveRo";
    public string CollectedAt { get; set; } = "";
    public string? CollectedBy { get; set; }
    public Guid? PersonnelCloudId { get; set; }
}

/// <summary>
/// PersonnelCloudId is set once for the whole batch, not per product.
/// </summary>
public sealed class OmniProductUpsertRequest
{
    public List<OmniProductUpsertItem> Products { get; set; } = new();
    public Guid? PersonnelCloudId { get; set; }
}

/// <summary>
/// ProductId is nullable, and LocalProductId holds the local key. OmniProductUpsertResultItem has
/// both fields, so results can be matched back to their items. SalePrice2 and SalePrice3 are
/// nullable here, unlike in OmniProductChangeDto, so null can be sent instead of zero. IsActive
/// defaults to true.
/// </summary>
public sealed class OmniProductUpsertItem
{
    public Guid? ProductId { get; set; }
    public string? LocalProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string? Barcode { get; set; }
    public decimal SalePrice { get; set; }
    public decimal? SalePrice2 { get; set; }
    public decimal? SalePrice3 { get; set; }
    public decimal StockQuantity { get; set; }
    public decimal VatRate { get; set; }
    public bool IsScaleProduct { get; set; }
    public bool AutoScaleEnabled { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsDeleted { get; set; }
    public Guid? CategoryId { get; set; }
    public string? UnitName { get; set; }
    public List<OmniAlternativeBarcodeDto> AlternativeBarcodes { get; set; } = new();
}

public sealed class OmniProductUpsertResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public List<OmniProductUpsertResultItem> Items { get; set; } = new();
}

public sealed class OmniProductUpsertResultItem
{
    public Guid ProductId { get; set; }
    public string? LocalProductId { get; set; }
    public bool Created { get; set; }
}

/// <summary>
/// Batch of category upserts. Unlike the product batch, it carries no personnel id.
/// </summary>
public sealed class OmniCategoryUpsertRequest
{
    public List<OmniCategoryUpsertItem> Categories { get; set; } = new();
}

public sealed class OmniCategoryUpsertResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public List<OmniCategoryUpsertResultItem> Items { get; set; } = new();
}

/// <summary>
/// Pairs the cloud CategoryId with the LocalCategoryId sent in OmniCategoryUpsertItem; Created is a
/// separate flag.
/// </summary>
public sealed class OmniCategoryUpsertResultItem
{
    public Guid CategoryId { get; set; }
    public string? LocalCategoryId { get; set; }
    public bool Created { get; set; }
}
/// <summary>
/// LocalShiftId is a long, and OpenedAt and ClosedAt are DateTime values rather than strings.
/// ClosedAt and ClosedBy are nullable, so a shift can be sent before it closes.
/// </summary>
public sealed class OmniShiftRequest
{
    public long LocalShiftId { get; set; }
    public string ShiftCode { get; set; }
    public DateTime OpenedAt { get; set; }
    public DateTime? ClosedAt { get; set; }
    public string OpenedBy { get; set; }
    public string? ClosedBy { get; set; }
    public string Status { get; set; }
    public string? BranchName { get; set; }
    public string? CashRegisterName { get; set; }
}

public sealed class OmniShiftResponse
{
    public bool Success { get; set; }
    public Guid? CloudShiftId { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// Nakit and Kart are separate decimal totals. SnapshotJson is an optional raw JSON string passed
/// through as text.
/// </summary>
public sealed class OmniZReportRequest
{
    public long LocalZId { get; set; }
    public int ZNo { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public DateTime ClosedAt { get; set; }
    public string ClosedBy { get; set; }
    public decimal Nakit { get; set; }
    public decimal Kart { get; set; }
    public string? SnapshotJson { get; set; }
}

public sealed class OmniZReportResponse
{
    public bool Success { get; set; }
    public Guid? CloudZReportId { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// Same shape as OmniZReportRequest, minus ZNo, and keyed by LocalDayEndId.
/// </summary>
public sealed class OmniDayEndRequest
{
    public long LocalDayEndId { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public DateTime ClosedAt { get; set; }
    public string ClosedBy { get; set; }
    public decimal Nakit { get; set; }
    public decimal Kart { get; set; }
    public string? SnapshotJson { get; set; }
}

public sealed class OmniDayEndResponse
{
    public bool Success { get; set; }
    public Guid? CloudDayEndId { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// Groups starts empty. RejectedProductIds has no initializer and stays null when the payload omits
/// it, so it needs a null check before enumeration. Revision is a long.
/// </summary>
public sealed class OmniQuickMenuDto
{
    public bool Exists { get; set; }
    public string? Name { get; set; }
    public long Revision { get; set; }
    public List<OmniQuickMenuGroupDto> Groups { get; set; } = new();
    public DateTime? UpdatedAt { get; set; }
    public List<Guid>? RejectedProductIds { get; set; }
}

/// <summary>
/// Sort is an integer ordering value. ProductIds starts empty when omitted.
/// </summary>
public sealed class OmniQuickMenuGroupDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public int Sort { get; set; }
    public List<Guid> ProductIds { get; set; } = new();
}

public sealed class OmniQuickMenuResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public OmniQuickMenuDto? Data { get; set; }
}

/// <summary>
/// A passive firm still answers with IsActive false; the ids are null when the server omits them.
/// </summary>
public sealed class OmniFirmStatusDto
{
    public bool IsActive { get; set; }
    public string? Message { get; set; }
    public int? TenantId { get; set; }
    public int? FirmaId { get; set; }
}

/// <summary>
/// Carries only Success and Data, with no paging fields, unlike the product and collection
/// envelopes.
/// </summary>
public sealed class OmniCategoryChangesEnvelope
{
    public bool Success { get; set; }
    public List<OmniCategoryChangeDto> Data { get; set; } = new();
}

public sealed class OmniCategoryChangeDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// LocalCategoryId defaults to empty rather than null, and IsActive defaults to true.
/// </summary>
public sealed class OmniCategoryUpsertItem
{
    public Guid? CategoryId { get; set; }
    public string LocalCategoryId { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

public sealed class OmniCustomerListEnvelope
{
    public bool Success { get; set; }
    public List<OmniCustomerDto> Data { get; set; } = new();
}

/// <summary>
/// Cari kartı; ResolvedBalance sunucunun hesapladığı güncel bakiyedir.
/// </summary>
public sealed class OmniCustomerDto
{
    public Guid Id { get; set; }
    public string CariAdi { get; set; } = "";
    public string? CariKodu { get; set; }
    public string? Telefon { get; set; }
    public string? Email { get; set; }
    public string? Adres { get; set; }
    public string? VergiDairesi { get; set; }
    public string? VergiNo { get; set; }
    public string? Tckn { get; set; }
    public bool Durum { get; set; }
    public decimal ResolvedBalance { get; set; }
}

/// <summary>
/// The name goes in FullName, whereas OmniCustomerDto returns it as CariAdi. IsActive defaults to
/// true, and Balance is a plain decimal.
/// </summary>
public sealed class OmniCustomerRequest
{
    public string LocalCustomerId { get; set; } = "";
    public Guid? CloudCariId { get; set; }
    public string? CariKodu { get; set; }
    public string FullName { get; set; } = "";
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public bool IsActive { get; set; } = true;
    public decimal Balance { get; set; }
}

/// <summary>
/// LineTotal is stored as given and is not computed from Quantity, UnitPrice and Discount, so the
/// sender must keep them consistent. Multiplier defaults to 1.
/// </summary>
public sealed class OmniSaleLineRequest
{
    public string LocalLineId { get; set; } = "";
    public Guid? ProductId { get; set; }
    public string? Barcode { get; set; }
    public string ProductName { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Discount { get; set; }
    public decimal LineTotal { get; set; }
    public decimal VatRate { get; set; }
    public decimal Multiplier { get; set; } = 1m;
}

public sealed class OmniSaleFeedEnvelope
{
    public bool Success { get; set; }
    public List<OmniSaleFeedDto> Data { get; set; } = new();
}

/// <summary>
/// VatRate is nullable here, unlike the non-nullable VatRate on OmniSaleLineRequest.
/// </summary>
public sealed class OmniSaleFeedLineDto
{
    public Guid? ProductId { get; set; }
    public string? ProductName { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
    public decimal? VatRate { get; set; }
}

public sealed class OmniCustomerMovementChangesEnvelope
{
    public bool Success { get; set; }
    public List<OmniCustomerMovementChangeDto> Data { get; set; } = new();
}

/// <summary>
/// Debit, Credit and Balance are all taken as sent and are not derived from one another. CreatedAt
/// and Date are two separate timestamps.
/// </summary>
public sealed class OmniCustomerMovementChangeDto
{
    public Guid Id { get; set; }
    public Guid CariId { get; set; }
    public string? DocumentNo { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public decimal Balance { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime Date { get; set; }
    public string? MovementType { get; set; }
    public string? Description { get; set; }
    public string? Source { get; set; }
}

/// <summary>
/// POS kullanıcıları; ServerUtc bir sonraki personel imlecidir.
/// </summary>
public sealed class OmniPersonnelEnvelope
{
    public bool Success { get; set; }
    public List<OmniLoginUserDto> Data { get; set; } = new();
    /// <summary>
    /// Kept as a raw string, as in OmniProductChangesEnvelope, rather than parsed into a DateTime.
    /// </summary>
    public string? ServerUtc { get; set; }
}

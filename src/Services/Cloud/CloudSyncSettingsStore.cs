/*
 * Keeps the cloud connection settings and every sync cursor on the device. The API key goes to
 * SecureStorage; all other values go to Preferences under one shared key prefix. Values pass
 * through the private Get and Set helpers, which add the prefix and trim, so a missing key and a
 * blank value both read back as "". Cursors come in groups that are written and cleared together:
 * the products since/version pair, the product page resume point, the catalog boundary with its
 * keyset flag, and the catalog catch-up state that a new snapshot generation wipes. A normalised
 * url|tenant|firm identity string is stored to tell whether the connection changed since it was
 * bound and whether the initial catalog transition ran for it.
 */
using System.Globalization;
using Microsoft.Maui.Storage;

namespace IxveRo.Services.Cloud;

/// <summary>
/// Bulut bağlantı ayarları ve senkron imleçleri. API anahtarı SecureStorage'da, geri kalanı
/// Preferences'ta tutulur.
/// </summary>
public static class CloudSyncSettingsStore
{
    /// <summary>
    /// Every key starts with P. Get and Set add it, but code that calls Preferences directly
    /// (removals, flags, the generation counter) must prepend it itself or it would touch a
    /// different key.
    /// </summary>
    private const string P = "melvotro.omni.";
    private const string ApiKeyKey = P + "apiKey";
    private const string BoundIdentityKey = P + "boundIdentity";
    private const string TransitionKey = P + "initialCatalogTransition";
    private const string SnapshotGenKey = P + "catalogSnapshotGen";
    private const string CollectionsRecoveryKey = P + "collectionsCreatedAtRecovery.v1";

    /// <summary>
    /// Reads false until SetEnabled has stored a value.
    /// </summary>
    public static bool IsEnabled => Preferences.Get(P + "enabled", false);

    /// <summary>
    /// Trailing slashes are dropped, so "A//" reads back as "A" and paths can be appended after a
    /// single slash.
    /// </summary>
    public static string GetUrl() => Get("url").TrimEnd('/');
    public static string GetTenantId() => Get("tenantId");
    public static string GetFirmaId() => Get("firmaId");
    public static string GetDeviceCode() => Get("deviceCode");

    public static async Task<string> GetApiKeyAsync()
    {
        try
        {
            // A missing key (null) becomes "", and surrounding whitespace is trimmed as it is on
            // write.
            return (await SecureStorage.GetAsync(ApiKeyKey).ConfigureAwait(false) ?? "").Trim();
        }
        catch
        {
            // An unreadable key store counts as no key, so the credentials read as incomplete.
            return "";
        }
    }

    /// <summary>Written by the Bulut Bağlantısı page.</summary>
    public static void SetEnabled(bool enabled) => Preferences.Set(P + "enabled", enabled);

    public static void SetConnection(string url, string tenantId, string firmaId)
    {
        Set("url", url);
        Set("tenantId", tenantId);
        Set("firmaId", firmaId);
    }

    /// <summary>
    /// The key is trimmed before it is stored, so apiKey must not be null.
    /// </summary>
    public static Task SetApiKeyAsync(string apiKey) => SecureStorage.SetAsync(ApiKeyKey, apiKey.Trim());

    /// <summary>
    /// Delegates the check entirely; the store adds no rule of its own.
    /// </summary>
    public static bool HasCompleteCredentials(string? url, string? tenantId, string? firmaId, string? apiKey) =>
        OmniCloudBinding.HasCompleteCredentials(url, tenantId, firmaId, apiKey);

    /// <summary>
    /// Returns null when nothing was stored or the text does not parse. RoundtripKind keeps the UTC
    /// kind that SetLastSuccessUtc writes with the "o" format.
    /// </summary>
    public static DateTime? GetLastSuccessUtc() =>
        DateTime.TryParse(Get("lastSuccessUtc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var utc)
            ? utc
            : null;

    /// <summary>
    /// A Local or Unspecified value is converted to UTC first, so the stored text always carries
    /// the UTC marker.
    /// </summary>
    public static void SetLastSuccessUtc(DateTime utc) =>
        Set("lastSuccessUtc", utc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));

    /// <summary>
    /// A device that was never bound reports no change, so the first connection keeps its cursors.
    /// </summary>
    public static bool IdentityChanged(string url, string tenantId, string firmaId)
    {
        // An empty stored identity means the device was never bound.
        var bound = Preferences.Get(BoundIdentityKey, "") ?? "";
        // Example: the bound value is "a|t1|f1" and a call passes url "A/", tenant "T1", firma
        // "f1". That builds "A|T1|f1", which is equal when case is ignored, so no change is
        // reported.
        return bound.Length > 0 && !string.Equals(bound, Identity(url, tenantId, firmaId), StringComparison.OrdinalIgnoreCase);
    }

    public static void RememberBoundIdentity(string url, string tenantId, string firmaId) =>
        Preferences.Set(BoundIdentityKey, Identity(url, tenantId, firmaId));

    /// <summary>
    /// True only when the stored identity matches the current one, ignoring case. After a
    /// connection change this reads false even though the key is still set.
    /// </summary>
    public static bool IsInitialCatalogTransitionDone(string url, string tenantId, string firmaId) =>
        string.Equals(Preferences.Get(TransitionKey, "") ?? "", Identity(url, tenantId, firmaId), StringComparison.OrdinalIgnoreCase);

    public static void MarkInitialCatalogTransitionDone(string url, string tenantId, string firmaId) =>
        Preferences.Set(TransitionKey, Identity(url, tenantId, firmaId));

    /// <summary>
    /// Removing the key makes IsInitialCatalogTransitionDone false for every identity.
    /// </summary>
    public static void ResetInitialCatalogTransition() => Preferences.Remove(TransitionKey);

    public static string GetCategoriesSinceUtc() => Get("categoriesSinceUtc");
    public static void SetCategoriesSinceUtc(string value) => Set("categoriesSinceUtc", value);
    public static void SetCustomersSinceUtc(string value) => Set("customersSinceUtc", value);
    public static string GetSalesSinceUtc() => Get("salesSinceUtc");
    public static void SetSalesSinceUtc(string value) => Set("salesSinceUtc", value);
    public static string GetCustomerMovementsSinceUtc() => Get("customerMovementsSinceUtc");
    public static void SetCustomerMovementsSinceUtc(string value) => Set("customerMovementsSinceUtc", value);
    public static string GetCollectionsSinceUtc() => Get("collectionsSinceUtc");
    public static void SetCollectionsSinceUtc(string value) => Set("collectionsSinceUtc", value);
    /// <summary>
    /// The after-id pairs with collectionsSinceUtc as one keyset cursor, which is why
    /// ClearCollectionsCursor removes both.
    /// </summary>
    public static string GetCollectionsAfterId() => Get("collectionsAfterId");
    public static void SetCollectionsAfterId(string value) => Set("collectionsAfterId", value);

    public static void ClearCollectionsCursor()
    {
        Preferences.Remove(P + "collectionsSinceUtc");
        Preferences.Remove(P + "collectionsAfterId");
    }

    /// <summary>
    /// Runs once per install (and again after the flag is removed): the collections cursor is
    /// dropped so every collection is read again with change stamps instead of creation times.
    /// </summary>
    public static void EnsureCollectionsCreatedAtRecovery()
    {
        if (Preferences.Get(CollectionsRecoveryKey, false))
            return;
        // The cursor is cleared before the flag is set. If the app stops between the two steps,
        // the next call simply clears again.
        ClearCollectionsCursor();
        Preferences.Set(CollectionsRecoveryKey, true);
    }

    public static string GetProductsSinceUtc() => Get("productsSinceUtc");
    public static string GetProductsChangeVersion() => Get("productsChangeVersion");

    /// <summary>
    /// Both parts are always rewritten together. A null version is stored as "", so an old version
    /// never survives next to a new since value.
    /// </summary>
    public static void SetProductsCursor(string since, string? version = null)
    {
        Set("productsSinceUtc", since);
        Set("productsChangeVersion", version ?? "");
    }

    /// <summary>
    /// A missing or unparsable after-id reads as Guid.Empty, and a missing since reads as "".
    /// </summary>
    public static (string Since, Guid AfterId) GetProductPageResume() =>
        (Get("productPageResumeSince"), Guid.TryParse(Get("productPageResumeAfterId"), out var id) ? id : Guid.Empty);

    public static void SetProductPageResume(string since, Guid afterId)
    {
        Set("productPageResumeSince", since);
        // The "D" format is the hyphenated form that Guid.TryParse reads back.
        Set("productPageResumeAfterId", afterId.ToString("D"));
    }

    public static void ClearProductPageResume()
    {
        Preferences.Remove(P + "productPageResumeSince");
        Preferences.Remove(P + "productPageResumeAfterId");
    }

    public static bool IsCatalogKeysetDone() => Preferences.Get(P + "catalogKeysetDone", false);
    public static void MarkCatalogKeysetDone() => Preferences.Set(P + "catalogKeysetDone", true);

    public static string GetCatalogBoundaryCursor() => Get("catalogBoundaryCursor");
    public static string GetCatalogBoundaryVersion() => Get("catalogBoundaryVersion");

    /// <summary>
    /// A null version is stored as "", and GetCatalogBoundaryVersion returns it unchanged.
    /// </summary>
    public static void SetCatalogBoundary(string cursor, long? version)
    {
        Set("catalogBoundaryCursor", cursor);
        Set("catalogBoundaryVersion", version?.ToString(CultureInfo.InvariantCulture) ?? "");
    }

    /// <summary>
    /// The keyset walk only counts as done against a boundary, so dropping the boundary also
    /// drops the done flag; the next full download then walks from the first page again.
    /// </summary>
    public static void ClearCatalogBoundary()
    {
        Preferences.Remove(P + "catalogBoundaryCursor");
        Preferences.Remove(P + "catalogBoundaryVersion");
        Preferences.Remove(P + "catalogKeysetDone");
    }

    /// <summary>A new generation starts a new snapshot, so the old catch-up state is dropped.</summary>
    public static int BeginCatalogSnapshotGen()
    {
        // With no stored generation the first call returns 1. Each call raises the counter by one
        // and clears the catch-up cursor and resume id.
        var next = GetCatalogSnapshotGen() + 1;
        Preferences.Set(SnapshotGenKey, next);
        ClearCatalogSnapshotStart();
        return next;
    }

    public static int GetCatalogSnapshotGen() => Preferences.Get(SnapshotGenKey, 0);

    /// <summary>Clears the catch-up cursor and resume point recorded after a snapshot walk.</summary>
    public static void ClearCatalogSnapshotStart()
    {
        Preferences.Remove(P + "catalogCatchUpSince");
        Preferences.Remove(P + "catalogCatchUpVersion");
        Preferences.Remove(P + "catalogCatchUpAfterId");
    }

    public static (string Since, string Version) GetCatchUpCursor() =>
        (Get("catalogCatchUpSince"), Get("catalogCatchUpVersion"));

    /// <summary>
    /// The catch-up since and version are written as a pair. The resume id is stored separately,
    /// and ClearCatalogSnapshotStart clears it along with them.
    /// </summary>
    public static void RememberCatchUpCursor(string cursor, long? version)
    {
        Set("catalogCatchUpSince", cursor);
        Set("catalogCatchUpVersion", version?.ToString(CultureInfo.InvariantCulture) ?? "");
    }

    public static Guid GetCatalogCatchUpResume() =>
        Guid.TryParse(Get("catalogCatchUpAfterId"), out var id) ? id : Guid.Empty;

    public static void SetCatalogCatchUpResume(Guid afterId) => Set("catalogCatchUpAfterId", afterId.ToString("D"));

    /// <summary>
    /// A stored null is read as "", and whitespace is trimmed.
    /// </summary>
    private static string Get(string name) => (Preferences.Get(P + name, "") ?? "").Trim();
    private static void Set(string name, string? value) => Preferences.Set(P + name, (value ?? "").Trim());

    /// <summary>
    /// Normalises the connection into one comparable string. Each part is trimmed, trailing slashes
    /// are removed from the url, null becomes "", and the parts are joined with "|". For example,
    /// url " A/ ", tenant "t1" and firma " f1" give "A|t1|f1".
    /// </summary>
    private static string Identity(string url, string tenantId, string firmaId) =>
        $"{(url ?? "").Trim().TrimEnd('/')}|{(tenantId ?? "").Trim()}|{(firmaId ?? "").Trim()}";
}

/*
 * Downloads a remote catalog into the local EF Core database: product groups, customers, products,
 * the quick menu, sales, collections and customer movements. It also runs a background worker that
 * fetches product images. Most pulls read a watermark from CloudSyncSettingsStore, fetch changes
 * through the API client, and merge them into tracked entities while the context's
 * SuppressCloudPendingStamp flag is on. They then save and move the watermark forward. Products
 * page by keyset with a resumable afterId; a full download also stamps a snapshot generation,
 * replays changes from a boundary cursor, and deactivates linked products that were not stamped.
 * Image state is guarded by one lock and shared by the page handlers, the repair methods and a
 * single worker gated by an interlocked flag.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using IxveRo.Data;
using IxveRo.Models;

namespace IxveRo.Services.Cloud;

/// <summary>
/// Image queue state lives on the instance, so every call on one instance shares one queue, one
/// backoff map and one worker flag. Database contexts are passed in per call, except in the worker,
/// which creates its own scope.
/// </summary>
public sealed class CloudCatalogSyncService
{
    /// <summary>
    /// Default watermark when none is stored. Its year is before 2001, so IsFullCatalogSince treats
    /// it as a full download, and for products that turns on snapshot stamping and deactivation of
    /// missing items.
    /// </summary>
    private const string FullSince = "1970-01-01T00:00:00Z";
    /// <summary>
    /// The collections loop also uses this page size, both as its request size and in its test for
    /// a short last page.
    /// </summary>
    private const int ProductPageSize = CloudCatalogSyncLimits.ProductPageSize;

    private readonly OmniMarketApiClient _api;
    private readonly CloudSyncProgressHub _progress;
    private readonly IServiceScopeFactory _scopes;

    /// <summary>
    /// After a 404 a product is not queued again by EnqueueMissingLocalImagesAsync until this span
    /// has passed. Other failed downloads and per-request timeouts use a two-minute backoff
    /// instead.
    /// </summary>
    private static readonly TimeSpan ImageAbsentTtl = TimeSpan.FromMinutes(20);
    /// <summary>
    /// Count is the number of rows received, including skipped and deleted ones, not the number
    /// written. Completed false with a null Error is the quiet offline case, where the caller did
    /// not ask to fail on an incomplete download.
    /// </summary>
    private readonly record struct CatalogPageResult(string? Error, bool Completed, int Count);

    /// <summary>
    /// Holds 0 or 1 and is switched only through Interlocked. It is 1 while a worker task is
    /// running, and WaitForPendingImagesAsync reads it to decide whether images are still in
    /// flight.
    /// </summary>
    private int _imageWorkerBusy;
    /// <summary>
    /// Progress counters for the interactive progress display. Total grows when a row actually
    /// needs a download and done grows when that download attempt ends. Only
    /// ResetImageProgressCounters sets them back to zero.
    /// </summary>
    private int _imageSessionTotal;
    private int _imageSessionDone;
    /// <summary>
    /// Every read or write of the three collections below and of the session counters happens
    /// inside a lock on this object, including from the parallel download tasks.
    /// </summary>
    private readonly object _imageGate = new();
    /// <summary>
    /// Image rows waiting for the worker. Adders remove an older entry for the same product before
    /// adding a new one, and a busy or cancelled worker puts its batch back at the front.
    /// </summary>
    private readonly List<OmniProductChangeDto> _pendingImages = [];
    /// <summary>
    /// Backoff expiry per product. Expired entries are not swept; IsImageAbsentLocked removes one
    /// lazily when it is next asked about that product.
    /// </summary>
    private readonly Dictionary<Guid, DateTime> _imageAbsentUntilUtc = new();
    /// <summary>
    /// Products known to have a cloud image, filled from change rows and successful downloads.
    /// EnqueueMissingLocalImagesAsync uses it to put these products first in the queue.
    /// </summary>
    private readonly HashSet<Guid> _cloudHasImage = [];

    public CloudCatalogSyncService(
        OmniMarketApiClient api,
        CloudSyncProgressHub progress,
        IServiceScopeFactory scopes)
    {
        _api = api;
        _progress = progress;
        _scopes = scopes;
    }

    /// <summary>
    /// Returns the API client's per-status image download tally as text. The worker also writes
    /// this text to the log when a batch ends.
    /// </summary>
    public string FormatImageStatusCounts() => _api.FormatImageStatusCounts();

    /// <summary>Uzak kataloğu yerel SQLite'a indirir — yerel verinin üstüne yazar (Pending satışlar weak merge).</summary>
    public async Task<string?> PullAsync(PelvaZaDbContext db, OmniApiCredentials creds, CancellationToken cancellationToken)
    {
        // Progress messages are only reported when an interactive session is active, so background
        // pulls stay silent.
        if (_progress.IsInteractiveSession)
            _progress.Report(CloudSyncProgressPhase.FetchingGroups, "Ürün grupları alınıyor...");

        // Groups are pulled first so that product rows find their group by CloudCategoryId.
        // Otherwise ResolveOrCreateGroup would add a placeholder group for them.
        var groupsError = await PullCategoriesAsync(db, creds, cancellationToken);
        if (groupsError is not null)
            return groupsError;

        // The returned error is not checked, so a customer failure does not stop the rest of the
        // pull. Customers come before sales so that new sales can resolve CustomerId.
        await PullCustomersAsync(db, creds, cancellationToken);

        if (_progress.IsInteractiveSession)
            _progress.Report(CloudSyncProgressPhase.FetchingProducts, "Ürünler indiriliyor...");

        // With failIfIncomplete false, an offline break returns a null Error. The pull then goes
        // on to the menu and sales with partial products, and the saved page resume lets the next
        // pull continue paging.
        var productsResult = await PullProductsAsync(db, creds, cancellationToken, failIfIncomplete: false);
        if (productsResult.Error is not null)
            return productsResult.Error;

        if (_progress.IsInteractiveSession)
            _progress.Report(CloudSyncProgressPhase.UpdatingPricesStock, "Fiyat ve stok bilgileri güncelleniyor...");

        var menuError = await PullQuickMenuAsync(db, creds, cancellationToken);
        if (menuError is not null)
            return menuError;

        // Sales come after products and customers because new sale lines and headers map their
        // cloud ids to local Product and Customer rows that must already exist.
        var salesError = await PullSalesAsync(db, creds, cancellationToken);
        if (salesError is not null)
            return salesError;
        // Collections run before movements because movement matching looks at the collections'
        // CollectionId and CloudDocumentNo. The first error found is returned and the steps after
        // it are skipped.
        var collectionsError = await PullCollectionsAsync(db, creds, cancellationToken);
        return collectionsError ?? await PullCustomerMovementsAsync(db, creds, cancellationToken);
    }

    /// <summary>
    /// Runs the first full download for a credential set. Failures are returned instead of being
    /// tolerated, so the transition flag is set only after groups, products and the menu have all
    /// completed. ProductCount is returned even on failure so the caller can show partial progress.
    /// </summary>
    public async Task<(bool Success, string? Error, int ProductCount)> PerformInitialCatalogTransitionAsync(
        PelvaZaDbContext db,
        OmniApiCredentials creds,
        CancellationToken cancellationToken)
    {
        if (!creds.IsValid)
            return (false, "API bağlantı bilgileri eksik veya geçersiz.", 0);

        // A successful call with no payload is treated as a failed connection, and an inactive
        // firm stops the transition before any data is written.
        var status = await _api.GetFirmStatusAsync(creds, cancellationToken);
        if (!status.Ok || status.Value is null)
            return (false, status.Error ?? "Bulut sunucusuna bağlanılamadı.", 0);
        if (!status.Value.IsActive)
            return (false, status.Value.Message ?? "Firma bulut sisteminde aktif değil.", 0);

        // The scope result is not used here; only the call itself takes place before the pulls
        // start.
        await _api.GetScopeAsync(creds, cancellationToken);

        if (_progress.IsInteractiveSession)
            _progress.Report(CloudSyncProgressPhase.FetchingGroups, "Ürün grupları alınıyor...");

        // failIfIncomplete true turns an offline break into an error message, so a group list cut
        // short does not count as done.
        var groupsError = await PullCategoriesAsync(db, creds, cancellationToken, failIfIncomplete: true);
        if (groupsError is not null)
            return (false, groupsError, 0);

        // Unlike PullAsync, these three run before products and their results are ignored, so a
        // failure here does not block the transition.
        await PullCustomersAsync(db, creds, cancellationToken);
        await PullCollectionsAsync(db, creds, cancellationToken);
        await PullCustomerMovementsAsync(db, creds, cancellationToken);

        if (_progress.IsInteractiveSession)
            _progress.Report(CloudSyncProgressPhase.FetchingProducts, "Ürünler indiriliyor...");

        var products = await PullProductsAsync(db, creds, cancellationToken, failIfIncomplete: true);
        // Completed is checked instead of Error, because a partial download must stop the
        // transition even if no message came back. The fallback text says paging resumes where it
        // stopped.
        if (!products.Completed)
            return (false, products.Error ?? "Ürün kataloğu eksik indirildi. Kaldığı sayfadan sürdürülecek.", products.Count);

        if (_progress.IsInteractiveSession)
        {
            _progress.Report(
                CloudSyncProgressPhase.UpdatingPricesStock,
                products.Count > 0
                    ? $"Fiyat ve stok bilgileri güncelleniyor... ({products.Count} ürün)"
                    : "Fiyat ve stok bilgileri güncelleniyor...");
        }

        var menuError = await PullQuickMenuAsync(db, creds, cancellationToken);
        if (menuError is not null)
            return (false, menuError, products.Count);

        // The done flag and the bound identity are written last, only after the quick menu
        // succeeds. An earlier failure leaves the transition to run again on the next attempt.
        CloudSyncSettingsStore.MarkInitialCatalogTransitionDone(creds.BaseUrl, creds.TenantId, creds.FirmaId);
        CloudSyncSettingsStore.RememberBoundIdentity(creds.BaseUrl, creds.TenantId, creds.FirmaId);
        return (true, null, products.Count);
    }

    /// <summary>
    /// Unlinks every local group and every local product from the cloud and marks them Pending with
    /// no sync time, so none of them reads as synced anymore. It saves only when at least one row
    /// exists; on an empty database nothing is written.
    /// </summary>
    public async Task MarkUnsyncedLocalCatalogPendingAsync(PelvaZaDbContext db, CancellationToken cancellationToken)
    {
        var groups = await db.ProductGroups.ToListAsync(cancellationToken);
        foreach (var group in groups)
        {
            group.CloudCategoryId = null;
            group.CloudSyncStatus = CloudSyncStatusValue.Pending;
            group.CloudSyncedAt = null;
        }

        var products = await db.Products.ToListAsync(cancellationToken);
        foreach (var product in products)
        {
            product.CloudProductId = null;
            product.CloudSyncStatus = CloudSyncStatusValue.Pending;
            product.CloudSyncedAt = null;
        }

        if (groups.Count > 0 || products.Count > 0)
            await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Regular pulls use this overload, where an offline break or a missing payload is not an
    /// error.
    /// </summary>
    private Task<string?> PullCategoriesAsync(PelvaZaDbContext db, OmniApiCredentials creds, CancellationToken cancellationToken)
        => PullCategoriesAsync(db, creds, cancellationToken, failIfIncomplete: false);

    /// <summary>
    /// Merges cloud category changes into ProductGroups. Each row is matched first by
    /// CloudCategoryId and then by name among unlinked groups; a new group is created when neither
    /// matches. On a full snapshot, linked groups that are not in the response are deactivated and
    /// missing sort orders are filled. The watermark then moves to the newest row UpdatedAt.
    /// </summary>
    private async Task<string?> PullCategoriesAsync(
        PelvaZaDbContext db,
        OmniApiCredentials creds,
        CancellationToken cancellationToken,
        bool failIfIncomplete)
    {
        var since = CloudSyncSettingsStore.GetCategoriesSinceUtc();
        if (string.IsNullOrWhiteSpace(since))
            since = FullSince;

        // Whether this is a full snapshot is decided from the stored watermark before the request,
        // so a blank or unparsable value also triggers the deactivation pass below.
        var fullSnapshot = IsFullCatalogSince(since);
        var result = await _api.GetCategoryChangesAsync(creds, since, cancellationToken);
        if (!result.Ok)
        {
            // Offline is silent for a regular pull. An initial transition gets a message so it
            // does not mark itself done; other API errors always return their message.
            if (result.Offline)
                return failIfIncomplete ? "Bağlantı koptu. Ürün grupları kaldığı yerden sürdürülecek." : null;
            return result.Error;
        }

        var rows = result.Value?.Data;
        if (rows is null)
            return failIfIncomplete ? "Ürün grupları okunamadı." : null;

        // The context flag stays on for the whole merge, including SaveChangesAsync, and the
        // finally block turns it off again even when a query or the save throws.
        db.SuppressCloudPendingStamp = true;
        try
        {
            var locals = await db.ProductGroups.ToListAsync(cancellationToken);
            // Case-insensitive set of the cloud ids in this response. Only the full-snapshot pass
            // reads it, to find linked groups that the cloud no longer lists.
            var seenCloudIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Stays at MinValue when no row with a name or delete flag is processed; the watermark
            // code below relies on that to tell an empty response apart.
            var maxUpdated = DateTime.MinValue;
            var stamp = DateTime.UtcNow;

            foreach (var row in rows)
            {
                // Rows with an empty id are skipped and never enter seenCloudIds.
                if (row.Id == Guid.Empty)
                    continue;

                // An inactive category is handled the same way as a deleted one: the local group
                // becomes inactive and is hidden from the quick menu.
                var deleted = row.IsDeleted || !row.IsActive;
                // A live row with a blank name is ignored entirely and its id is not recorded as
                // seen. On a full snapshot, a local group linked to it is then deactivated.
                if (deleted || !string.IsNullOrWhiteSpace(row.Name))
                {
                    var cloudId = row.Id.ToString("D");
                    seenCloudIds.Add(cloudId);

                    var group = locals.FirstOrDefault(g =>
                        string.Equals(g.CloudCategoryId, cloudId, StringComparison.OrdinalIgnoreCase));
                    // The name fallback only adopts groups with no cloud link, compares trimmed
                    // names with current-culture case-insensitive rules, and is never used for
                    // deleted rows. A local group named "Drinks" thus takes the id of a cloud row
                    // "drinks ".
                    if (group is null && !deleted)
                    {
                        group = locals.FirstOrDefault(g =>
                            string.IsNullOrWhiteSpace(g.CloudCategoryId) &&
                            string.Equals(g.Name.Trim(), row.Name.Trim(), StringComparison.CurrentCultureIgnoreCase));
                    }

                    if (group is null)
                    {
                        // A deleted row with no local counterpart needs no work, but its id has
                        // already been added to seenCloudIds.
                        if (deleted)
                            continue;

                        // New groups start active and visible in the quick menu. They are also
                        // added to locals so that a later row with the same cloud id in this
                        // response updates them instead of creating another.
                        group = new ProductGroup
                        {
                            Name = row.Name.Trim(),
                            IsActive = true,
                            ShowInQuickMenu = true,
                            CreatedAt = DateTime.UtcNow
                        };
                        db.ProductGroups.Add(group);
                        locals.Add(group);
                    }

                    var nextName = string.IsNullOrWhiteSpace(row.Name) ? group.Name : row.Name.Trim();
                    var nextActive = !deleted;
                    var reactivateOnly = !group.IsActive;
                    // A group counts as unchanged only when name, active state, link and Synced
                    // status already match. A deleted row also needs the group already hidden from
                    // the quick menu. The last clause lets a reactivation through only when
                    // ShowInQuickMenu is already on.
                    var unchangedGroup =
                        string.Equals(group.Name, nextName, StringComparison.Ordinal) &&
                        group.IsActive == nextActive &&
                        string.Equals(group.CloudCategoryId, cloudId, StringComparison.OrdinalIgnoreCase) &&
                        group.CloudSyncStatus == CloudSyncStatusValue.Synced &&
                        (!deleted || !group.ShowInQuickMenu) &&
                        (!reactivateOnly || deleted || group.ShowInQuickMenu);
                    if (unchangedGroup)
                    {
                        // An unchanged row still moves the watermark forward, so rows the client
                        // already holds are not requested again.
                        if (row.UpdatedAt > maxUpdated)
                            maxUpdated = row.UpdatedAt;
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(row.Name))
                        group.Name = row.Name.Trim();
                    group.IsActive = nextActive;
                    // Deletion hides the group from the quick menu and reactivation shows it
                    // again. Otherwise ShowInQuickMenu keeps its local value, so a user's choice
                    // survives ordinary renames.
                    if (deleted)
                        group.ShowInQuickMenu = false;
                    else if (reactivateOnly)
                        group.ShowInQuickMenu = true;
                    group.CloudCategoryId = cloudId;
                    group.CloudSyncStatus = CloudSyncStatusValue.Synced;
                    // All groups written in this call share the one stamp taken before the loop,
                    // while UpdatedAt uses the current time.
                    group.CloudSyncedAt = stamp;
                    group.UpdatedAt = DateTime.UtcNow;

                    if (row.UpdatedAt > maxUpdated)
                        maxUpdated = row.UpdatedAt;
                }
            }

            // Only a full snapshot can prove a group was removed. A linked group missing from the
            // response is deactivated and hidden, and it is marked Synced so it is not seen as a
            // local edit. Unlinked local groups are left as they are.
            if (fullSnapshot)
            {
                foreach (var group in locals)
                {
                    if (string.IsNullOrWhiteSpace(group.CloudCategoryId))
                        continue;
                    if (!seenCloudIds.Contains(group.CloudCategoryId))
                    {
                        group.IsActive = false;
                        group.ShowInQuickMenu = false;
                        group.CloudSyncStatus = CloudSyncStatusValue.Synced;
                        group.UpdatedAt = DateTime.UtcNow;
                    }
                }

                // Active named groups are ordered by name, and only groups with SortOrder 0 take
                // their position plus one; existing orders are kept. With A(0), B(5), C(0), A
                // becomes 1, B stays 5 and C becomes 3.
                var activeGroups = locals
                    .Where(g => g.IsActive && !string.IsNullOrWhiteSpace(g.Name))
                    .OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                for (var i = 0; i < activeGroups.Count; i++)
                {
                    if (activeGroups[i].SortOrder == 0)
                        activeGroups[i].SortOrder = i + 1;
                }
            }

            // The repair runs before the save so its changes are written by the same
            // SaveChangesAsync. The preference is set only after the save succeeds, so a failed
            // save repeats the repair next time.
            var repairQuickMenu = RepairQuickMenuGroupsOnce(locals);
            await db.SaveChangesAsync(cancellationToken);
            if (repairQuickMenu)
                Preferences.Set("melvotro.omni.quickMenuGroupsRepaired", true);

            // The watermark becomes the newest applied UpdatedAt. A full snapshot with no dated
            // rows uses the local stamp instead, and an incremental call that applied nothing
            // keeps the old watermark.
            if (maxUpdated > DateTime.MinValue)
            {
                CloudSyncSettingsStore.SetCategoriesSinceUtc(ToUtcIso(maxUpdated));
            }
            else if (fullSnapshot)
            {
                CloudSyncSettingsStore.SetCategoriesSinceUtc(ToUtcIso(stamp));
            }
        }
        finally
        {
            db.SuppressCloudPendingStamp = false;
        }

        return null;
    }

    /// <summary>
    /// Buluttan gelen aktif gruplarda hızlı menü görünürlüğünü bir kereye mahsus açar.
    /// </summary>
    private static bool RepairQuickMenuGroupsOnce(List<ProductGroup> groups)
    {
        if (Preferences.Get("melvotro.omni.quickMenuGroupsRepaired", false))
            return false;

        foreach (var group in groups)
        {
            if (group.IsActive && !string.IsNullOrWhiteSpace(group.CloudCategoryId))
                group.ShowInQuickMenu = true;
        }

        return true;
    }

    private Task<CatalogPageResult> PullProductsAsync(
        PelvaZaDbContext db,
        OmniApiCredentials creds,
        CancellationToken cancellationToken,
        bool failIfIncomplete)
        => PullProductsCoreAsync(db, creds, cancellationToken, failIfIncomplete);

    /// <summary>
    /// Drives product paging in two modes. In incremental mode it pages from the stored watermark
    /// and version and saves NextCursor at the end. In snapshot mode, used for a full download or
    /// when a keyset run finished earlier, it stamps every row with a generation, records a
    /// boundary cursor, replays changes from that boundary, and deactivates linked products that
    /// were not stamped.
    /// </summary>
    private async Task<CatalogPageResult> PullProductsCoreAsync(
        PelvaZaDbContext db,
        OmniApiCredentials creds,
        CancellationToken cancellationToken,
        bool failIfIncomplete)
    {
        var since = CloudSyncSettingsStore.GetProductsSinceUtc();
        if (string.IsNullOrWhiteSpace(since))
            since = FullSince;

        // A change version is sent only with an incremental watermark, and only when the stored
        // text parses as an invariant integer. A full download always starts without one.
        long? sinceVersion = null;
        if (!IsFullCatalogSince(since) &&
            long.TryParse(
                CloudSyncSettingsStore.GetProductsChangeVersion(),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out var storedVersion))
        {
            sinceVersion = storedVersion;
        }

        Guid? afterId = null;
        // A stored resume with a non-empty AfterId and a watermark replaces the current watermark,
        // so an interrupted chain continues from its next page. When the resumed watermark is a
        // full one, the version is dropped.
        var resume = CloudSyncSettingsStore.GetProductPageResume();
        if (resume.AfterId != Guid.Empty && !string.IsNullOrWhiteSpace(resume.Since))
        {
            since = resume.Since;
            afterId = resume.AfterId;
            if (IsFullCatalogSince(since))
                sinceVersion = null;
        }
        // True for a full download, and also when the keyset pass already finished. In that case
        // the paging loop is skipped and only the catch-up and deactivation steps run again.
        var keysetBackfill = IsFullCatalogSince(since) || CloudSyncSettingsStore.IsCatalogKeysetDone();
        // A keyset chain cannot be resumed without its boundary cursor, so the resume and the
        // boundary are cleared and the download restarts from the default watermark.
        if (keysetBackfill && afterId is not null && string.IsNullOrWhiteSpace(CloudSyncSettingsStore.GetCatalogBoundaryCursor()))
        {
            CloudSyncSettingsStore.ClearProductPageResume();
            CloudSyncSettingsStore.ClearCatalogBoundary();
            since = FullSince;
            sinceVersion = null;
            afterId = null;
        }
        // A generation of 0 means incremental mode, with no stamping and no deactivation. A new
        // generation starts only for a fresh chain; a resumed chain or a rerun catch-up reuses the
        // stored one, and a stored value below 1 forces a new one.
        var snapshotGen = 0;
        if (keysetBackfill)
        {
            snapshotGen = afterId is null && !CloudSyncSettingsStore.IsCatalogKeysetDone()
                ? CloudSyncSettingsStore.BeginCatalogSnapshotGen()
                : CloudSyncSettingsStore.GetCatalogSnapshotGen();
            if (snapshotGen < 1)
                snapshotGen = CloudSyncSettingsStore.BeginCatalogSnapshotGen();
        }
        var applied = 0;
        OmniProductChangesEnvelope? last = null;

        // Products on sales, returns or cancellations that are still Pending or Failed in the
        // cloud. Their local stock is not overwritten by cloud values until those records sync.
        var pendingSaleProductIds = await db.SaleItems
            .AsNoTracking()
            .Where(si => si.ProductId != null && (
                si.Sale.CloudSyncStatus == CloudSyncStatusValue.Pending ||
                si.Sale.CloudSyncStatus == CloudSyncStatusValue.Failed ||
                ((si.Sale.IsCancelled || si.Sale.IsReturn) &&
                 (si.Sale.CloudReturnStatus == CloudSaleReturnStatusValue.Pending ||
                  si.Sale.CloudReturnStatus == CloudSaleReturnStatusValue.Failed))))
            .Select(si => si.ProductId!.Value)
            .Distinct()
            .ToListAsync(cancellationToken);
        var pendingProductLocalIds = pendingSaleProductIds.ToHashSet();

        db.SuppressCloudPendingStamp = true;
        try
        {
            // Skipped when an earlier run already paged the full catalog; control then goes
            // straight to the catch-up block.
            if (!CloudSyncSettingsStore.IsCatalogKeysetDone())
            {
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    DateTime? boundarySince = null;
                    long? boundaryVersion = null;
                    // The boundary is only sent in snapshot mode. Before the first page records
                    // it, ReadCatalogBoundary returns two nulls and the request has no upper
                    // limit.
                    if (snapshotGen > 0)
                    {
                        var boundary = ReadCatalogBoundary();
                        boundarySince = boundary.Since;
                        boundaryVersion = boundary.Version;
                    }

                    var result = await _api.GetProductChangesAsync(
                        creds,
                        since,
                        ProductPageSize,
                        afterId,
                        sinceVersion,
                        cancellationToken,
                        boundarySince,
                        boundaryVersion);
                    if (!result.Ok)
                    {
                        if (result.Offline)
                            return new CatalogPageResult(
                                failIfIncomplete ? "Bağlantı koptu. Ürünler kaldığı sayfadan sürdürülecek." : null,
                                Completed: false,
                                applied);
                        return new CatalogPageResult(
                            result.Error ?? "Ürün listesi okunamadı.",
                            Completed: false,
                            applied);
                    }

                    var page = result.Value;
                    if (page is null)
                        return new CatalogPageResult(
                            "Ürün listesi okunamadı.",
                            Completed: false,
                            applied);

                    last = page;
                    // A resync request is only honoured in incremental mode. The stored cursor,
                    // resume and boundary are wiped and the loop restarts as a full download under
                    // a new generation. In full mode the flag is ignored.
                    if (last.RequiresFullResync && sinceVersion is not null)
                    {
                        CloudSyncSettingsStore.SetProductsCursor("", "");
                        CloudSyncSettingsStore.ClearProductPageResume();
                        CloudSyncSettingsStore.ClearCatalogBoundary();
                        since = FullSince;
                        sinceVersion = null;
                        afterId = null;
                        snapshotGen = CloudSyncSettingsStore.BeginCatalogSnapshotGen();
                        continue;
                    }

                    // Only the first page of a chain may set the boundary, and
                    // RememberCatalogBoundary also keeps any boundary that already exists. A
                    // resumed chain therefore keeps its original boundary.
                    if (snapshotGen > 0 && afterId is null)
                        RememberCatalogBoundary(last);

                    // The save happens only when the page actually wrote something, and it happens
                    // before the resume below is stored, so a crash never skips an unsaved page.
                    if (await ApplyProductPageAsync(db, creds, last.Data, pendingProductLocalIds, snapshotGen, cancellationToken) > 0)
                        await db.SaveChangesAsync(cancellationToken);
                    applied += last.Data?.Count ?? 0;
                    // Each page queues its images, adds local products without images, and tries
                    // to start the worker, so images begin loading while later pages are still
                    // downloading.
                    QueueProductImages(last.Data);
                    await EnqueueMissingLocalImagesAsync(db, cancellationToken).ConfigureAwait(false);
                    TryStartBackgroundImageCache(_scopes, creds, null, cancellationToken);

                    if (_progress.IsInteractiveSession && applied > 0)
                    {
                        _progress.Report(
                            CloudSyncProgressPhase.FetchingProducts,
                            "Ürünler indiriliyor... (" + applied.ToString(
                                System.Globalization.CultureInfo.InvariantCulture) + ")");
                    }

                    if (!last.HasMore)
                        break;

                    // A missing, empty or repeated AfterId would page forever or restart, so the
                    // loop stops with an error and the watermark is left as it was.
                    if (last.AfterId is not Guid nextAfterId
                        || nextAfterId == Guid.Empty
                        || nextAfterId == afterId)
                    {
                        return new CatalogPageResult(
                            "Ürün sayfalaması ilerlemedi. Cursor sunucu saatine alınmadı.",
                            Completed: false,
                            applied);
                    }

                    // The resume is stored together with the watermark it belongs to, so the next
                    // call resumes the same chain at this page.
                    CloudSyncSettingsStore.SetProductPageResume(since, nextAfterId);
                    afterId = nextAfterId;
                }
            }

            // Keyset paging is marked done only after a boundary cursor that does not look like a
            // full download exists. After that the resume is cleared and the catch-up replays
            // changes made while the full catalog was downloading.
            if (snapshotGen > 0)
            {
                var keysetBoundary = CloudSyncSettingsStore.GetCatalogBoundaryCursor();
                if (string.IsNullOrWhiteSpace(keysetBoundary) || IsFullCatalogSince(keysetBoundary))
                    return new CatalogPageResult(
                        "Tam katalog sınırı oluşmadı. Cursor sunucu saatine alınmadı.",
                        Completed: false,
                        applied);

                CloudSyncSettingsStore.MarkCatalogKeysetDone();
                CloudSyncSettingsStore.ClearProductPageResume();
                var catchUp = await CatchUpChangesDuringFullCatalogAsync(
                    db,
                    creds,
                    pendingProductLocalIds,
                    snapshotGen,
                    failIfIncomplete,
                    cancellationToken);
                applied += catchUp.Count;
                // When the catch-up does not finish, the keyset-done flag stays set. The next call
                // skips paging and reruns only the catch-up with the same generation.
                if (!catchUp.Completed)
                    return new CatalogPageResult(
                        catchUp.Error,
                        Completed: false,
                        applied);

                // Deactivation waits until the catch-up completes, so products created or changed
                // during the long download already carry this generation and are not turned off.
                await DeactivateProductsMissingFromFullSnapshotAsync(db, snapshotGen, cancellationToken);
                // The new products watermark is the first catch-up page's cursor, or the boundary
                // when none was recorded. The boundary and snapshot start are then cleared, which
                // ends snapshot mode.
                var (catchUpSince, catchUpVersion) = CloudSyncSettingsStore.GetCatchUpCursor();
                var overlapSince = !string.IsNullOrWhiteSpace(catchUpSince)
                    ? catchUpSince
                    : CloudSyncSettingsStore.GetCatalogBoundaryCursor();
                if (!string.IsNullOrWhiteSpace(overlapSince))
                    CloudSyncSettingsStore.SetProductsCursor(overlapSince, catchUpVersion);
                CloudSyncSettingsStore.ClearCatalogBoundary();
                CloudSyncSettingsStore.ClearCatalogSnapshotStart();
                return new CatalogPageResult(
                    null,
                    Completed: true,
                    applied);
            }

            if (last is not null)
            {
                // The cursor falls back in order: NextCursor, then ServerUtc, then the device's
                // UTC time. The version becomes empty when the server sends none.
                var nextSince = string.IsNullOrWhiteSpace(last.NextCursor)
                    ? string.IsNullOrWhiteSpace(last.ServerUtc)
                        ? DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture)
                        : last.ServerUtc
                    : last.NextCursor;
                var nextVersion = last.NextChangeVersion?.ToString(
                    System.Globalization.CultureInfo.InvariantCulture) ?? "";
                CloudSyncSettingsStore.SetProductsCursor(nextSince, nextVersion);
            }

            CloudSyncSettingsStore.ClearProductPageResume();
            return new CatalogPageResult(
                null,
                Completed: true,
                applied);
        }
        finally
        {
            db.SuppressCloudPendingStamp = false;
        }
    }

    /// <summary>
    /// Replays product changes from the boundary cursor with no upper limit, stamping rows with the
    /// same generation. Its own page resume lives in a separate setting, and the first page's
    /// cursor is kept as the watermark for later incremental pulls.
    /// </summary>
    private async Task<CatalogPageResult> CatchUpChangesDuringFullCatalogAsync(
        PelvaZaDbContext db,
        OmniApiCredentials creds,
        HashSet<int> pendingProductLocalIds,
        int snapshotGen,
        bool failIfIncomplete,
        CancellationToken cancellationToken)
    {
        // Without a real boundary there is no starting point, so the catch-up fails and the keyset
        // result is not finalized.
        var since = CloudSyncSettingsStore.GetCatalogBoundaryCursor();
        if (string.IsNullOrWhiteSpace(since) || IsFullCatalogSince(since))
            return new CatalogPageResult(
                "Tam katalog sınırı oluşmadı. Cursor sunucu saatine alınmadı.",
                Completed: false,
                Count: 0);

        long? sinceVersion = null;
        // The boundary version is optional; when it does not parse, the request carries only the
        // timestamp.
        if (long.TryParse(
            CloudSyncSettingsStore.GetCatalogBoundaryVersion(),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var boundaryVersion))
        {
            sinceVersion = boundaryVersion;
        }

        Guid? afterId = null;
        // An empty stored id means start from the first page of the catch-up.
        var resume = CloudSyncSettingsStore.GetCatalogCatchUpResume();
        if (resume != Guid.Empty)
            afterId = resume;

        var applied = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var result = await _api.GetProductChangesAsync(
                creds,
                since,
                ProductPageSize,
                afterId,
                sinceVersion,
                cancellationToken,
                null,
                null);

            if (!result.Ok)
            {
                if (result.Offline)
                    return new CatalogPageResult(
                        failIfIncomplete ? "Bağlantı koptu. Katalog değişiklikleri kaldığı sayfadan sürdürülecek." : null,
                        Completed: false,
                        applied);
                return new CatalogPageResult(
                    result.Error ?? "Katalog değişiklikleri okunamadı.",
                    Completed: false,
                    applied);
            }

            var page = result.Value;
            if (page is null)
                return new CatalogPageResult(
                    "Katalog değişiklikleri okunamadı.",
                    Completed: false,
                    applied);

            // When the boundary version is rejected, the products cursor, page resume and boundary
            // are cleared and an error is returned. The keyset-done flag and the generation are
            // not touched here.
            if (page.RequiresFullResync && sinceVersion is not null)
            {
                CloudSyncSettingsStore.SetProductsCursor("", "");
                CloudSyncSettingsStore.ClearProductPageResume();
                CloudSyncSettingsStore.ClearCatalogBoundary();
                return new CatalogPageResult(
                    "Katalog sınırı geçersiz. Tam indirme yeniden başlayacak.",
                    Completed: false,
                    applied);
            }

            // Only the first page of a fresh catch-up records the cursor, so a resumed run keeps
            // the cursor recorded before the break.
            if (afterId is null)
                RememberCatchUpCursor(page);

            // Rows are written with the snapshot generation, so products changed during the full
            // download count as present during deactivation.
            if (await ApplyProductPageAsync(
                    db,
                    creds,
                    page.Data,
                    pendingProductLocalIds,
                    snapshotGen,
                    cancellationToken) > 0)
                await db.SaveChangesAsync(cancellationToken);

            applied += page.Data?.Count ?? 0;
            QueueProductImages(page.Data);
            await EnqueueMissingLocalImagesAsync(db, cancellationToken).ConfigureAwait(false);
            TryStartBackgroundImageCache(_scopes, creds, null, cancellationToken);

            if (!page.HasMore)
                return new CatalogPageResult(
                    null,
                    Completed: true,
                    applied);

            // The same no-progress guard as the keyset loop: a missing, empty or repeated AfterId
            // ends the catch-up with an error.
            if (page.AfterId is not Guid nextAfterId
                || nextAfterId == Guid.Empty
                || nextAfterId == afterId)
            {
                return new CatalogPageResult(
                    "Katalog değişiklik sayfası ilerlemedi. Cursor sunucu saatine alınmadı.",
                    Completed: false,
                    applied);
            }

            CloudSyncSettingsStore.SetCatalogCatchUpResume(nextAfterId);
            afterId = nextAfterId;
        }
    }

    /// <summary>
    /// Reads the stored boundary for request limits. A timestamp that does not parse as round-trip,
    /// or whose year is before 2001, becomes null, and a version that does not parse also becomes
    /// null.
    /// </summary>
    private static (DateTime? Since, long? Version) ReadCatalogBoundary()
    {
        DateTime? since = null;
        var sinceRaw = CloudSyncSettingsStore.GetCatalogBoundaryCursor();
        if (DateTime.TryParse(
                sinceRaw,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var storedSince) && storedSince.Year >= 2001)
            since = storedSince;

        long? version = long.TryParse(
            CloudSyncSettingsStore.GetCatalogBoundaryVersion(),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var storedVersion)
            ? storedVersion
            : null;

        return (since, version);
    }

    /// <summary>
    /// Anahtar sayfalama zincirinin başında sunucu saatini sınır yap (snapshot başladıktan sonra gelen ürünler de çekilir).
    /// </summary>
    private static void RememberCatalogBoundary(OmniProductChangesEnvelope page)
    {
        if (!string.IsNullOrWhiteSpace(CloudSyncSettingsStore.GetCatalogBoundaryCursor()))
            return;

        var cursor = !string.IsNullOrWhiteSpace(page.NextCursor)
            ? page.NextCursor
            : page.ServerUtc;
        if (string.IsNullOrWhiteSpace(cursor))
            return;

        CloudSyncSettingsStore.SetCatalogBoundary(cursor, page.NextChangeVersion);
    }

    /// <summary>
    /// Prefers NextCursor over ServerUtc and does nothing when both are blank. Unlike the boundary
    /// version, it does not check for an existing value before writing.
    /// </summary>
    private static void RememberCatchUpCursor(OmniProductChangesEnvelope page)
    {
        var cursor = !string.IsNullOrWhiteSpace(page.NextCursor)
            ? page.NextCursor
            : page.ServerUtc;
        if (string.IsNullOrWhiteSpace(cursor))
            return;

        CloudSyncSettingsStore.RememberCatchUpCursor(cursor, page.NextChangeVersion);
    }

    /// <summary>
    /// Deactivates every linked product whose generation differs from the current one and marks it
    /// Synced. Unlinked local products are untouched. With generation 7, a product last stamped 6
    /// is deactivated, while one stamped 7 by a page or the catch-up stays active.
    /// </summary>
    private static async Task DeactivateProductsMissingFromFullSnapshotAsync(
        PelvaZaDbContext db,
        int snapshotGen,
        CancellationToken cancellationToken)
    {
        var stale = await db.Products
            .Where(p => p.CloudProductId != null && p.CloudProductId != "" && p.CatalogSnapshotGen != snapshotGen)
            .ToListAsync(cancellationToken);
        if (stale.Count == 0)
            return;

        foreach (var product in stale)
        {
            product.IsActive = false;
            product.CloudSyncStatus = CloudSyncStatusValue.Synced;
            product.UpdatedAt = DateTime.UtcNow;
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Unparsable text, including an empty string, counts as a full download, and so does any
    /// timestamp whose year is before 2001. The default watermark is therefore full, and a real
    /// server cursor is not.
    /// </summary>
    private static bool IsFullCatalogSince(string since)
    {
        if (!DateTime.TryParse(since, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
            return true;
        return parsed.Year < 2001;
    }

    /// <summary>
    /// Writes one page of product changes into tracked entities and returns how many were written,
    /// so the caller saves only when needed. Candidates are loaded in one query by cloud id or
    /// barcode, and CloudProductMatch.Find picks one per row. Skipped rows are only logged.
    /// </summary>
    private async Task<int> ApplyProductPageAsync(
        PelvaZaDbContext db,
        OmniApiCredentials creds,
        List<OmniProductChangeDto> rows,
        HashSet<int> pendingProductLocalIds,
        int snapshotGen,
        CancellationToken cancellationToken)
    {
        if (rows.Count == 0)
            return 0;

        var cloudIds = rows
            .Where(r => r.ProductId != Guid.Empty)
            .Select(r => r.ProductId.ToString("D"))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Barcodes are trimmed and blanks dropped before the lookup, so a product found only by
        // barcode can be linked to the cloud id on its first sync.
        var barcodes = rows
            .Select(r => NormalizeBarcode(r.Barcode))
            .Where(b => !string.IsNullOrWhiteSpace(b))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var products = await db.Products
            .Where(p =>
                (p.CloudProductId != null && cloudIds.Contains(p.CloudProductId)) ||
                (p.Barcode != null && barcodes.Contains(p.Barcode)))
            .ToListAsync(cancellationToken);

        // All groups are loaded once per page. Groups created by ResolveOrCreateGroup are added to
        // this list so later rows reuse them.
        var groups = await db.ProductGroups.ToListAsync(cancellationToken);
        var skipped = 0;
        var written = 0;

        foreach (var row in rows)
        {
            if (row.ProductId == Guid.Empty)
                continue;

            var cloudId = row.ProductId.ToString("D");
            var barcode = NormalizeBarcode(row.Barcode);
            var product = CloudProductMatch.Find(
                products,
                row.ProductId,
                barcode,
                p => p.CloudProductId,
                p => p.Barcode);

            if (row.IsDeleted)
            {
                // A delete only writes when the product is still active or not yet stamped with
                // this generation, so repeated deletes in later pages or catch-up do not count as
                // writes. It also links the cloud id to a product found by barcode.
                if (product is not null && (product.IsActive || product.CatalogSnapshotGen != snapshotGen))
                {
                    product.IsActive = false;
                    product.CloudProductId = cloudId;
                    product.CloudSyncStatus = CloudSyncStatusValue.Synced;
                    product.CloudSyncedAt = DateTime.UtcNow;
                    if (snapshotGen > 0)
                        product.CatalogSnapshotGen = snapshotGen;
                    product.UpdatedAt = DateTime.UtcNow;
                    written++;
                }
                continue;
            }

            // The group is resolved before the unchanged check, so a placeholder group can be
            // added even when the product itself is left alone.
            var group = ResolveOrCreateGroup(db, groups, row.CategoryId, row.CategoryName);
            // A product not saved yet has Id 0 and cannot be on a pending sale.
            var hasPendingSale = product is not null && product.Id != 0 && pendingProductLocalIds.Contains(product.Id);
            if (product is not null && ProductRowUnchanged(product, row, group, barcode, hasPendingSale))
            {
                // In snapshot mode an unchanged row still takes the new generation, so
                // deactivation does not treat it as missing; only then does it count as written.
                if (snapshotGen > 0 && product.CatalogSnapshotGen != snapshotGen)
                {
                    product.CatalogSnapshotGen = snapshotGen;
                    written++;
                }
                else
                {
                    skipped++;
                }
                continue;
            }

            if (product is null)
            {
                // A nameless new product gets a placeholder name. It is added to products so a
                // later row with the same cloud id or barcode matches it.
                product = new Product
                {
                    Name = string.IsNullOrWhiteSpace(row.ProductName) ? "Ürün" : row.ProductName.Trim(),
                    CreatedAt = DateTime.UtcNow
                };
                db.Products.Add(product);
                products.Add(product);
            }

            product.Name = string.IsNullOrWhiteSpace(row.ProductName) ? product.Name : row.ProductName.Trim();
            product.Barcode = barcode;
            if (group is not null)
            {
                // A saved group is linked by key. A group created earlier in this page still has
                // Id 0, so it is linked through the navigation and the key is set when the context
                // saves.
                if (group.Id != 0)
                    product.ProductGroupId = group.Id;
                else
                    product.Group = group;
            }

            product.SalePrice = row.SalePrice;
            product.SalePrice2 = row.SalePrice2;
            product.SalePrice3 = row.SalePrice3;
            product.VatRate = row.VatRate;
            // Stock is kept local while the product has unsynced sales or returns, and all other
            // fields still follow the cloud row.
            if (!hasPendingSale)
                product.StockQuantity = row.StockQuantity;
            product.IsActive = row.IsActive;
            product.IsWeighted = row.IsScaleProduct;
            product.IsAutoWeighing = row.AutoScaleEnabled;
            if (!string.IsNullOrWhiteSpace(row.UnitName))
                product.Unit = row.UnitName.Trim();
            // Alternative barcodes are stored in CloudSaleMerge's encoded form;
            // ProductRowUnchanged compares against the same encoding.
            product.AlternativeBarcodes = CloudSaleMerge.EncodeAlternativeBarcodes(row.AlternativeBarcodes?.Select(x => x.Barcode));
            product.CloudProductId = cloudId;
            product.CloudSyncStatus = CloudSyncStatusValue.Synced;
            product.CloudSyncedAt = DateTime.UtcNow;
            if (snapshotGen > 0)
                product.CatalogSnapshotGen = snapshotGen;
            product.UpdatedAt = DateTime.UtcNow;
            written++;
        }

        if (skipped > 0 || written > 0)
            SalesPerf.LogRaw($"catalogApplyPage skip={skipped} write={written}");

        return written;
    }

    /// <summary>
    /// Mirrors the write path field by field, and any difference returns false. The group is
    /// compared only when it is already saved, the unit only when the row has one, and stock only
    /// when there is no pending sale. Sync status and generation are not compared.
    /// </summary>
    private static bool ProductRowUnchanged(
        Product product,
        OmniProductChangeDto row,
        ProductGroup? group,
        string? barcode,
        bool hasPendingSale)
    {
        var name = string.IsNullOrWhiteSpace(row.ProductName) ? product.Name : row.ProductName.Trim();
        if (!string.Equals(product.Name, name, StringComparison.Ordinal))
            return false;
        if (!string.Equals(product.Barcode, barcode, StringComparison.Ordinal))
            return false;
        if (group is not null && group.Id != 0 && product.ProductGroupId != group.Id)
            return false;
        if (product.SalePrice != row.SalePrice ||
            product.SalePrice2 != row.SalePrice2 ||
            product.SalePrice3 != row.SalePrice3)
            return false;
        if (product.VatRate != row.VatRate)
            return false;
        if (!hasPendingSale && product.StockQuantity != row.StockQuantity)
            return false;
        if (product.IsActive != row.IsActive)
            return false;
        if (product.IsWeighted != row.IsScaleProduct || product.IsAutoWeighing != row.AutoScaleEnabled)
            return false;
        if (!string.IsNullOrWhiteSpace(row.UnitName) &&
            !string.Equals(product.Unit, row.UnitName.Trim(), StringComparison.Ordinal))
            return false;

        var altEncoded = CloudSaleMerge.EncodeAlternativeBarcodes(row.AlternativeBarcodes?.Select(x => x.Barcode));
        if (!string.Equals(product.AlternativeBarcodes, altEncoded, StringComparison.Ordinal))
            return false;

        return string.Equals(
            product.CloudProductId,
            row.ProductId.ToString("D"),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Değişim sayfasındaki ürün görsellerini indirme kuyruğuna alır; önbelleği güncel olanlar
    /// ve görsel bilgisi gelmeyenler atlanır.
    /// </summary>
    private void QueueProductImages(List<OmniProductChangeDto>? rows)
    {
        if (rows is not { Count: > 0 })
            return;

        lock (_imageGate)
        {
            foreach (var row in rows)
            {
                if (row.ProductId == Guid.Empty)
                    continue;

                if (row.HasImage == true)
                {
                    _cloudHasImage.Add(row.ProductId);
                    _imageAbsentUntilUtc.Remove(row.ProductId);
                    if (ProductImageStore.IsCurrentCloudCache(
                            ProductImageStore.TryFindExistingCloudCache(row.ProductId),
                            row.ProductId,
                            row.UpdatedAt))
                    {
                        _pendingImages.RemoveAll(x => x.ProductId == row.ProductId);
                        continue;
                    }
                }
                else if (row.HasImage != false)
                {
                    continue;
                }
                else
                {
                    _cloudHasImage.Remove(row.ProductId);
                }

                // Any older entry for this product is replaced, so the newest UpdatedAt decides
                // whether the worker's cache is current.
                _pendingImages.RemoveAll(x => x.ProductId == row.ProductId);
                _pendingImages.Add(row);
            }
        }
    }

    /// <summary>
    /// Clears the queue, backoffs and known-image set. The busy flag and progress counters are left
    /// alone, and a batch already taken by the worker keeps running.
    /// </summary>
    public void ResetImageQueue()
    {
        lock (_imageGate)
        {
            _pendingImages.Clear();
            _imageAbsentUntilUtc.Clear();
            _cloudHasImage.Clear();
        }
    }

    /// <summary>
    /// The caller must hold _imageGate. An expired entry is removed here, so the product can be
    /// queued again on this call.
    /// </summary>
    private bool IsImageAbsentLocked(Guid cloudId)
    {
        if (!_imageAbsentUntilUtc.TryGetValue(cloudId, out var until))
            return false;
        if (DateTime.UtcNow < until)
            return true;
        _imageAbsentUntilUtc.Remove(cloudId);
        return false;
    }

    /// <summary>
    /// Demo ürün gruplarında görsel gösterimini ve demo ürünlerin bulut görsel önbelleğini bir kereye mahsus onarır.
    /// </summary>
    public async Task<bool> RepairDemoCatalogImagesAsync(
        PelvaZaDbContext db,
        Shop.SalesWarmupService? warmup,
        CancellationToken cancellationToken)
    {
        var visibilityRepaired = await EnsureDemoGroupsShowImagesAsync(db, cancellationToken).ConfigureAwait(false);
        var cacheRefreshed = await RefreshDemoCloudImageCachesIfNeededAsync(db, cancellationToken).ConfigureAwait(false);
        if (!visibilityRepaired && !cacheRefreshed)
            return false;

        try
        {
            warmup?.PublishCatalogChanged(highPriority: false);
        }
        catch
        {
        }

        SalesPerf.LogRaw(
            $"demoImageRepair visibility={visibilityRepaired} cacheRefresh={cacheRefreshed}");
        return true;
    }

    /// <summary>
    /// One-time repair guarded by a preference. It finds groups holding linked products whose
    /// barcode starts with the fixed prefix and turns on ShowProductImages for those that have it
    /// off. The preference is set on every path that finishes without throwing.
    /// </summary>
    private static async Task<bool> EnsureDemoGroupsShowImagesAsync(
        PelvaZaDbContext db,
        CancellationToken cancellationToken)
    {
        if (Preferences.Get("melvotro.omni.demoProductImagesVisibilityRepaired.v1", false))
            return false;

        var demoGroupIds = await db.Products
            .AsNoTracking()
            .Where(p =>
                p.ProductGroupId != null &&
                p.CloudProductId != null &&
                p.CloudProductId != "" &&
                p.Barcode != null &&
                p.Barcode.StartsWith("NXD"))
            .Select(p => p.ProductGroupId!.Value)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (demoGroupIds.Count == 0)
        {
            Preferences.Set("melvotro.omni.demoProductImagesVisibilityRepaired.v1", true);
            return false;
        }

        var groups = await db.ProductGroups
            .Where(g => demoGroupIds.Contains(g.Id) && !g.ShowProductImages)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (groups.Count == 0)
        {
            Preferences.Set("melvotro.omni.demoProductImagesVisibilityRepaired.v1", true);
            return false;
        }

        foreach (var group in groups)
        {
            group.ShowProductImages = true;
            group.UpdatedAt = DateTime.UtcNow;
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        Preferences.Set("melvotro.omni.demoProductImagesVisibilityRepaired.v1", true);
        return true;
    }

    /// <summary>
    /// One-time check of cached images for linked products with the barcode prefix. It reads the
    /// file at ImagePath when that is this product's cloud cache, and otherwise reads the file
    /// found by cache lookup. Any product without a file of at least eight bytes whose first two
    /// bytes equal the checked values is queued for download.
    /// </summary>
    private async Task<bool> RefreshDemoCloudImageCachesIfNeededAsync(
        PelvaZaDbContext db,
        CancellationToken cancellationToken)
    {
        if (Preferences.Get("melvotro.omni.demoCloudImagesPngRefresh.v1", false))
            return false;

        var cached = await db.Products
            .AsNoTracking()
            .Where(p =>
                p.CloudProductId != null &&
                p.CloudProductId != "" &&
                p.Barcode != null &&
                p.Barcode.StartsWith("NXD"))
            .Select(p => new { p.CloudProductId, p.ImagePath })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (cached.Count == 0)
        {
            Preferences.Set("melvotro.omni.demoCloudImagesPngRefresh.v1", true);
            return false;
        }

        var refreshed = 0;
        // The file reads happen inside the lock so the queue, backoff map and known-image set
        // change together.
        lock (_imageGate)
        {
            foreach (var row in cached)
            {
                if (!Guid.TryParse(row.CloudProductId, out var cloudId) || cloudId == Guid.Empty)
                    continue;

                if (ProductImageStore.IsCloudCache(row.ImagePath, cloudId))
                {
                    var bytes = ProductImageStore.TryReadBytes(row.ImagePath);
                    if (bytes is not null && bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50)
                        continue;
                }
                else
                {
                    var existing = ProductImageStore.TryFindExistingCloudCache(cloudId);
                    if (existing is not null && existing.Length > 0)
                    {
                        var bytes = ProductImageStore.TryReadBytes(existing);
                        if (bytes is not null && bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50)
                            continue;
                    }
                }

                _cloudHasImage.Add(cloudId);
                _imageAbsentUntilUtc.Remove(cloudId);
                _pendingImages.RemoveAll(x => x.ProductId == cloudId);
                // The synthetic entry claims an image and uses the current time as UpdatedAt. The
                // preference below is set even when nothing was queued.
                _pendingImages.Add(new OmniProductChangeDto
                {
                    ProductId = cloudId,
                    HasImage = true,
                    UpdatedAt = DateTime.UtcNow
                });
                refreshed++;
            }
        }

        Preferences.Set("melvotro.omni.demoCloudImagesPngRefresh.v1", true);
        return refreshed > 0;
    }

    /// <summary>
    /// Görsel yolu boş olan bulut ürünlerini görsel indirme kuyruğuna alır;
    /// bulutta görseli olduğu bilinenler öne alınır.
    /// </summary>
    public async Task<int> EnqueueMissingLocalImagesAsync(
        PelvaZaDbContext db,
        CancellationToken cancellationToken,
        Shop.SalesWarmupService? warmup = null)
    {
        // Running the reconcile step first means the query below no longer sees products whose
        // path was just filled.
        var repaired = await ReconcileOrphanImagePathsAsync(db, cancellationToken).ConfigureAwait(false);
        if (repaired > 0)
        {
            try
            {
                warmup?.PublishCatalogChanged(highPriority: false);
            }
            catch
            {
            }
        }

        // Take runs before the in-memory sort, so which 800 rows are chosen depends on the
        // database's order.
        var cached = await db.Products
            .AsNoTracking()
            .Where(p =>
                p.CloudProductId != null &&
                p.CloudProductId != "" &&
                (p.ImagePath == null || p.ImagePath == ""))
            .Select(p => new { p.CloudProductId, p.UpdatedAt })
            .Take(800)
            .ToListAsync(cancellationToken);
        if (cached.Count == 0)
            return repaired;

        lock (_imageGate)
        {
            var ordered = cached
                .Select(row => (row, cloudId: Guid.TryParse(row.CloudProductId, out var parsed) ? parsed : Guid.Empty))
                .Where(x => x.cloudId != Guid.Empty)
                .OrderByDescending(x => _cloudHasImage.Contains(x.cloudId))
                .ThenByDescending(x => x.row.UpdatedAt)
                .ToList();

            foreach (var (row, cloudId) in ordered)
            {
                if (IsImageAbsentLocked(cloudId))
                    continue;

                // Queued entries without HasImage true are replaced by an image request, while an
                // entry with HasImage true is left in place and the product is not added twice.
                _pendingImages.RemoveAll(x => x.ProductId == cloudId && x.HasImage != true);
                if (_pendingImages.Any(x => x.ProductId == cloudId))
                    continue;

                _pendingImages.Add(new OmniProductChangeDto
                {
                    ProductId = cloudId,
                    HasImage = true,
                    UpdatedAt = row.UpdatedAt ?? DateTime.UtcNow
                });
            }
        }

        return repaired;
    }

    /// <summary>
    /// Fills empty ImagePath values for linked products whose cache file already exists, at most
    /// 800 per call. ExecuteUpdateAsync bypasses the change tracker, and its filter checks again
    /// that the path is still empty. linked counts each update issued, whether or not a row still
    /// matched.
    /// </summary>
    public async Task<int> ReconcileOrphanImagePathsAsync(
        PelvaZaDbContext db,
        CancellationToken cancellationToken)
    {
        var rows = await db.Products
            .Where(p =>
                p.CloudProductId != null &&
                p.CloudProductId != "" &&
                (p.ImagePath == null || p.ImagePath == ""))
            .Select(p => new { p.Id, p.CloudProductId })
            .Take(800)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (rows.Count == 0)
            return 0;

        var linked = 0;
        foreach (var row in rows)
        {
            if (!Guid.TryParse(row.CloudProductId, out var cloudId) || cloudId == Guid.Empty)
                continue;

            var path = ProductImageStore.TryFindExistingCloudCache(cloudId);
            if (string.IsNullOrWhiteSpace(path))
                continue;

            await db.Products
                .Where(p => p.Id == row.Id && (p.ImagePath == null || p.ImagePath == ""))
                .ExecuteUpdateAsync(
                    s => s.SetProperty(p => p.ImagePath, path),
                    cancellationToken)
                .ConfigureAwait(false);
            linked++;
        }

        return linked;
    }

    /// <summary>
    /// Takes the whole queue under the lock and runs it on the thread pool with a context from a
    /// new scope. When the worker is already busy, the batch goes back to the front and false is
    /// returned. After a batch, leftover work triggers a restart after 750 ms.
    /// </summary>
    public bool TryStartBackgroundImageCache(
        IServiceScopeFactory scopes,
        OmniApiCredentials creds,
        Shop.SalesWarmupService? warmup,
        CancellationToken cancellationToken)
    {
        List<OmniProductChangeDto> batch;
        lock (_imageGate)
        {
            if (_pendingImages.Count == 0)
                return false;
            batch = _pendingImages.ToList();
            _pendingImages.Clear();
        }

        // The queue is emptied before the busy check. A losing caller therefore has to put the
        // batch back itself, ahead of anything added meanwhile.
        if (Interlocked.CompareExchange(ref _imageWorkerBusy, 1, 0) != 0)
        {
            lock (_imageGate)
                _pendingImages.InsertRange(0, batch);
            return false;
        }

        SalesPerf.LogRaw($"imageWorker start batch={batch.Count}");
        if (_progress.IsInteractiveSession)
        {
            // The report runs under the lock because ReportImageProgressLocked reads the counters
            // and requires the gate.
            lock (_imageGate)
                ReportImageProgressLocked();
        }

        _ = Task.Run(async () =>
        {
            try
            {
                using var scope = scopes.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
                await CacheProductImagesAsync(db, creds, batch, warmup, CancellationToken.None).ConfigureAwait(false);
                SalesPerf.LogRaw(
                    $"imageWorker done batch={batch.Count} http={_api.FormatImageStatusCounts()}");
            }
            catch (OperationCanceledException)
            {
                // A cancelled batch goes back to the front of the queue. Other exceptions are only
                // logged and that batch is dropped.
                lock (_imageGate)
                    _pendingImages.InsertRange(0, batch);
                SalesPerf.LogRaw("imageWorker canceled");
            }
            catch (Exception ex)
            {
                SalesPerf.LogRaw($"imageWorker error={ex.GetType().Name}");
            }
            finally
            {
                // The flag is cleared before the pending check below, so the restart call can
                // claim it again.
                Interlocked.Exchange(ref _imageWorkerBusy, 0);
            }

            int pending;
            lock (_imageGate)
                pending = _pendingImages.Count;

            // The worker chains itself while the queue keeps receiving rows, and each restart goes
            // through the same busy check.
            if (pending > 0)
            {
                try
                {
                    await Task.Delay(750).ConfigureAwait(false);
                }
                catch
                {
                }

                TryStartBackgroundImageCache(scopes, creds, warmup, CancellationToken.None);
            }
        }, CancellationToken.None);

        return true;
    }

    /// <summary>Arka plan görsel indirmesi tamamlanana kadar, en fazla verilen süre boyunca bekler.</summary>
    public async Task WaitForPendingImagesAsync(
        CancellationToken cancellationToken,
        TimeSpan? timeout = null)
    {
        var maxWait = timeout ?? TimeSpan.FromMinutes(8);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        linked.CancelAfter(maxWait);

        while (!linked.IsCancellationRequested)
        {
            int busy;
            int pending;
            lock (_imageGate)
            {
                busy = Volatile.Read(ref _imageWorkerBusy);
                pending = _pendingImages.Count;
            }

            // During the 750 ms pause between worker runs, busy is 0 but the queue is not empty,
            // so waiting continues until the chained run finishes.
            if (busy == 0 && pending == 0)
                return;

            try
            {
                await Task.Delay(250, linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return;
            }
        }
    }

    public void ResetImageProgressCounters()
    {
        lock (_imageGate)
        {
            _imageSessionTotal = 0;
            _imageSessionDone = 0;
        }
    }

    /// <summary>Çağrı öncesi <see cref="_imageGate"/> alınmış olmalı.</summary>
    private void ReportImageProgressLocked()
    {
        if (!_progress.IsInteractiveSession)
            return;

        var done = _imageSessionDone;
        var total = Math.Max(_imageSessionTotal, done);
        if (total <= 0)
        {
            _progress.Report(
                CloudSyncProgressPhase.DownloadingImages,
                "Ürün görselleri indiriliyor...");
            return;
        }

        _progress.Report(
            CloudSyncProgressPhase.DownloadingImages,
            $"Ürün görselleri indiriliyor ({done.ToString(System.Globalization.CultureInfo.InvariantCulture)}/{total.ToString(System.Globalization.CultureInfo.InvariantCulture)})...",
            done,
            total);
    }

    /// <summary>
    /// Downloads the batch with at most four requests at a time and a 12-second limit each, keeping
    /// the bytes in memory. A second, sequential pass saves files, writes ImagePath with
    /// ExecuteUpdateAsync, and clears caches for rows whose image was removed. Warmup is patched as
    /// paths change.
    /// </summary>
    private async Task CacheProductImagesAsync(
        PelvaZaDbContext db,
        OmniApiCredentials creds,
        List<OmniProductChangeDto> rows,
        Shop.SalesWarmupService? warmup,
        CancellationToken cancellationToken)
    {
        if (rows.Count == 0)
            return;

        // Reconciled paths are counted toward patched below, so warmup is told even when nothing
        // is downloaded.
        var reconciled = await ReconcileOrphanImagePathsAsync(db, cancellationToken).ConfigureAwait(false);

        var cloudIds = rows
            .Where(r => r.ProductId != Guid.Empty)
            .Select(r => r.ProductId.ToString("D"))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (cloudIds.Count == 0)
        {
            if (reconciled > 0)
            {
                try
                {
                    warmup?.PublishCatalogChanged(highPriority: false);
                }
                catch
                {
                }
            }

            return;
        }

        var products = await db.Products
            .AsNoTracking()
            .Where(p => p.CloudProductId != null && cloudIds.Contains(p.CloudProductId))
            .Select(p => new { p.Id, p.CloudProductId, p.ImagePath })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (products.Count == 0)
        {
            if (reconciled > 0)
            {
                try
                {
                    warmup?.PublishCatalogChanged(highPriority: false);
                }
                catch
                {
                }
            }

            return;
        }

        // When several local products share a cloud id, only the first is patched.
        var byCloud = products
            .Where(p => !string.IsNullOrWhiteSpace(p.CloudProductId))
            .GroupBy(p => p.CloudProductId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var downloads = new ConcurrentDictionary<Guid, byte[]>();
        var gate = new SemaphoreSlim(4, 4);
        await Task.WhenAll(rows.Select(async row =>
        {
            // Only rows that claim an image are downloaded; rows with HasImage false are handled
            // in the second pass.
            if (row.ProductId == Guid.Empty || row.HasImage is not true)
                return;

            var cloudId = row.ProductId.ToString("D");
            if (!byCloud.TryGetValue(cloudId, out var product))
                return;

            // A product whose path points to a non-cloud image keeps that image and is never
            // overwritten.
            if (!string.IsNullOrWhiteSpace(product.ImagePath)
                && !ProductImageStore.IsCloudCache(product.ImagePath, row.ProductId))
                return;
            // No download is needed when the current path, or the cache file found by lookup, is
            // already current for this row's UpdatedAt.
            if (ProductImageStore.IsCurrentCloudCache(
                    product.ImagePath,
                    row.ProductId,
                    row.UpdatedAt))
                return;
            if (ProductImageStore.IsCurrentCloudCache(
                    ProductImageStore.TryFindExistingCloudCache(row.ProductId),
                    row.ProductId,
                    row.UpdatedAt))
                return;

            // Total counts only rows that really reach a download, and done is raised in finally,
            // so both grow in pairs.
            if (_progress.IsInteractiveSession)
            {
                lock (_imageGate)
                {
                    _imageSessionTotal++;
                    ReportImageProgressLocked();
                }
            }

            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                using var requestCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                requestCts.CancelAfter(TimeSpan.FromSeconds(12));
                var download = await _api.DownloadProductImageAsync(
                        creds,
                        row.ProductId,
                        requestCts.Token)
                    .ConfigureAwait(false);
                if (download.Bytes is { Length: > 0 })
                {
                    downloads[row.ProductId] = download.Bytes;
                    lock (_imageGate)
                    {
                        _cloudHasImage.Add(row.ProductId);
                        _imageAbsentUntilUtc.Remove(row.ProductId);
                    }
                    return;
                }

                // A 404 backs off for ImageAbsentTtl and removes the product from the known-image
                // set. Any other empty response backs off for two minutes.
                if (download.StatusCode == 404)
                {
                    lock (_imageGate)
                    {
                        _imageAbsentUntilUtc[row.ProductId] = DateTime.UtcNow.Add(ImageAbsentTtl);
                        _cloudHasImage.Remove(row.ProductId);
                    }
                    return;
                }

                lock (_imageGate)
                    _imageAbsentUntilUtc[row.ProductId] =
                        DateTime.UtcNow.Add(TimeSpan.FromMinutes(2));
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                lock (_imageGate)
                    _imageAbsentUntilUtc[row.ProductId] =
                        DateTime.UtcNow.Add(TimeSpan.FromMinutes(2));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }
            finally
            {
                gate.Release();

                if (_progress.IsInteractiveSession)
                {
                    lock (_imageGate)
                    {
                        _imageSessionDone++;
                        ReportImageProgressLocked();
                    }
                }
            }
        })).ConfigureAwait(false);

        // Paths are patched one row at a time after all downloads finish, so files and database
        // writes are never made concurrently.
        var patched = reconciled;
        var patchedProducts = new List<(int Id, string? Path)>(rows.Count);
        foreach (var row in rows)
        {
            if (row.ProductId == Guid.Empty)
                continue;

            var cloudId = row.ProductId.ToString("D");
            if (!byCloud.TryGetValue(cloudId, out var product))
                continue;

            // A removed cloud image is only cleared when the product's path points at this
            // product's cloud cache; the file is deleted and the path nulled.
            if (row.HasImage == false)
            {
                if (!ProductImageStore.IsCloudCache(product.ImagePath, row.ProductId))
                    continue;

                ProductImageStore.ClearCloudCache(row.ProductId, product.ImagePath);
                await db.Products
                    .Where(p => p.Id == product.Id)
                    .ExecuteUpdateAsync(
                        s => s.SetProperty(p => p.ImagePath, (string?)null),
                        cancellationToken)
                    .ConfigureAwait(false);
                patched++;
                patchedProducts.Add((product.Id, null));
                continue;
            }

            // Skip rows without a known image, products with a non-cloud image, and products whose
            // cloud cache is already current.
            if (row.HasImage != true
                || (!string.IsNullOrWhiteSpace(product.ImagePath)
                    && !ProductImageStore.IsCloudCache(product.ImagePath, row.ProductId))
                || ProductImageStore.IsCurrentCloudCache(product.ImagePath, row.ProductId, row.UpdatedAt))
                continue;

            // Fresh bytes are saved first. Without a download, an existing cache file found by
            // lookup is used instead.
            string? path = null;
            if (downloads.TryGetValue(row.ProductId, out var bytes))
                path = ProductImageStore.SaveCloudImage(row.ProductId, row.UpdatedAt, bytes);
            path ??= ProductImageStore.TryFindExistingCloudCache(row.ProductId);
            // Skip when no file exists. Also skip when nothing was downloaded, the fallback file
            // is not current, and the product already points at a cloud cache; the existing path
            // is then kept rather than swapped for another stale file.
            if (string.IsNullOrWhiteSpace(path)
                || (!downloads.ContainsKey(row.ProductId)
                    && !ProductImageStore.IsCurrentCloudCache(path, row.ProductId, row.UpdatedAt)
                    && ProductImageStore.IsCloudCache(product.ImagePath, row.ProductId)))
                continue;

            await db.Products
                .Where(p => p.Id == product.Id)
                .ExecuteUpdateAsync(
                    s => s.SetProperty(p => p.ImagePath, path),
                    cancellationToken)
                .ConfigureAwait(false);
            patched++;
            patchedProducts.Add((product.Id, path));

            // Warmup gets a copy of the list after the first patch and after every fourth, since
            // the list keeps growing. The final call below sends the full list.
            if (patchedProducts.Count == 1 || patchedProducts.Count % 4 == 0)
            {
                try
                {
                    warmup?.PatchProductImagePaths(patchedProducts.ToList(), true);
                }
                catch
                {
                }
            }
        }

        if (patched > 0)
        {
            try
            {
                if (patchedProducts.Count > 0)
                    warmup?.PatchProductImagePaths(patchedProducts, false);
                else
                    warmup?.PublishCatalogChanged(highPriority: false);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// An offline break leaves the local menu as it is. A failed envelope returns the server
    /// message or a default text. A missing or empty menu never replaces local data, and the same
    /// revision is skipped while local groups exist.
    /// </summary>
    private async Task<string?> PullQuickMenuAsync(PelvaZaDbContext db, OmniApiCredentials creds, CancellationToken cancellationToken)
    {
        var result = await _api.GetQuickMenuAsync(creds, cancellationToken);
        if (!result.Ok)
            return result.Offline ? null : result.Error;

        if (result.Value is not { Success: true, Data: { } quickMenu })
        {
            var message = result.Value?.Message;
            return !string.IsNullOrEmpty(message) ? message : "Hızlı menü okunamadı. Yerel menü korundu.";
        }

        if (!quickMenu.Exists || quickMenu.Groups.Count == 0)
            return null;

        var revision = quickMenu.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (string.Equals(Preferences.Get("melvotro.omni.quickMenuRevision", ""), revision, StringComparison.Ordinal)
            && CloudQuickMenuStore.HasGroups(db))
        {
            return null;
        }

        // The revision is stored only after Replace returns, so a failed replace is tried again on
        // the next pull.
        CloudQuickMenuStore.Replace(db, quickMenu.Groups);
        Preferences.Set("melvotro.omni.quickMenuRevision", revision);
        return null;
    }

    /// <summary>
    /// Requests the whole customer list with no watermark. Each row is matched by cloud id, or by
    /// CariKodu among unlinked customers, and the cloud values are written. Customers with unsynced
    /// sales or collections keep their local balance, because the cloud figure would not include
    /// those yet.
    /// </summary>
    private async Task<string?> PullCustomersAsync(PelvaZaDbContext db, OmniApiCredentials creds, CancellationToken cancellationToken)
    {
        var result = await _api.GetCustomersAsync(creds, cancellationToken);
        if (!result.Ok)
            return result.Offline ? null : result.Error;

        var rows = result.Value?.Data;
        if (rows is null)
            return null;

        db.SuppressCloudPendingStamp = true;
        try
        {
            var locals = await db.Customers.ToListAsync(cancellationToken);
            var localIdsWithPendingSales = await db.Sales
                .AsNoTracking()
                .Where(s => s.CustomerId != null &&
                    (s.CloudSyncStatus == CloudSyncStatusValue.Pending ||
                     s.CloudSyncStatus == CloudSyncStatusValue.Failed))
                .Select(s => s.CustomerId!.Value)
                .Distinct()
                .ToListAsync(cancellationToken);
            var pendingCollectionCustomerIds = await db.CustomerCollections
                .AsNoTracking()
                .Where(c =>
                    c.CloudSyncStatus == CloudSyncStatusValue.Pending ||
                    c.CloudSyncStatus == CloudSyncStatusValue.Failed)
                .Select(c => c.CustomerId)
                .Distinct()
                .ToListAsync(cancellationToken);
            var pendingCustomerLocalIds = localIdsWithPendingSales.Concat(pendingCollectionCustomerIds).ToHashSet();
            foreach (var row in rows)
            {
                // Rows with an empty id or no name are skipped.
                if (row.Id == Guid.Empty || string.IsNullOrWhiteSpace(row.CariAdi))
                    continue;

                var cloudId = row.Id.ToString("D");
                var customer = locals.FirstOrDefault(c =>
                    string.Equals(c.CloudCariId, cloudId, StringComparison.OrdinalIgnoreCase));
                if (customer is null && !string.IsNullOrWhiteSpace(row.CariKodu))
                {
                    // The CariKodu fallback trims both sides, ignores case, and only adopts
                    // customers that are not linked yet.
                    customer = locals.FirstOrDefault(c =>
                        string.IsNullOrWhiteSpace(c.CloudCariId) &&
                        string.Equals((c.CariKodu ?? "").Trim(), row.CariKodu.Trim(), StringComparison.OrdinalIgnoreCase));
                }

                if (customer is null)
                {
                    customer = new Customer
                    {
                        Name = row.CariAdi.Trim(),
                        CreatedAt = DateTime.UtcNow
                    };
                    db.Customers.Add(customer);
                    locals.Add(customer);
                }

                customer.Name = row.CariAdi.Trim();
                // TrimTo drops blank values and cuts to the column limit, so a 60-character phone
                // number keeps its first 50 characters.
                customer.Phone = TrimTo(row.Telefon, 50);
                customer.Email = TrimTo(row.Email, 100);
                customer.Address = TrimTo(row.Adres, 500);
                customer.TaxOffice = TrimTo(row.VergiDairesi, 50);
                // Tckn is used only when VergiNo is blank.
                customer.TaxNumber = TrimTo(string.IsNullOrWhiteSpace(row.VergiNo) ? row.Tckn : row.VergiNo, 50);
                customer.CariKodu = TrimTo(row.CariKodu, 50);
                customer.IsActive = row.Durum;
                customer.CloudCariId = cloudId;
                customer.CloudSyncStatus = CloudSyncStatusValue.Synced;
                customer.CloudSyncedAt = DateTime.UtcNow;
                customer.UpdatedAt = DateTime.UtcNow;
                // New customers, whose Id is still 0, always take the cloud balance.
                if (customer.Id == 0 || !pendingCustomerLocalIds.Contains(customer.Id))
                    customer.CurrentBalance = row.ResolvedBalance;
            }

            await db.SaveChangesAsync(cancellationToken);
            CloudSyncSettingsStore.SetCustomersSinceUtc(DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
        }
        finally
        {
            db.SuppressCloudPendingStamp = false;
        }

        return null;
    }

    /// <summary>
    /// Loads every sale with its items, every customer and every product into memory. A cloud sale
    /// already known locally only gets its link and flags updated; otherwise a new Sale with its
    /// lines is added. The watermark becomes the newest UpdatedAt among the rows, or the device
    /// time when none is dated.
    /// </summary>
    private async Task<string?> PullSalesAsync(PelvaZaDbContext db, OmniApiCredentials creds, CancellationToken cancellationToken)
    {
        var since = CloudSyncSettingsStore.GetSalesSinceUtc();
        if (string.IsNullOrWhiteSpace(since))
            since = FullSince;

        var result = await _api.GetSaleFeedAsync(creds, since, cancellationToken);
        if (!result.Ok)
            return result.Offline ? null : result.Error;

        var rows = result.Value?.Data;
        if (rows is null)
            return null;

        db.SuppressCloudPendingStamp = true;
        try
        {
            var locals = await db.Sales.Include(s => s.SaleItems).ToListAsync(cancellationToken);
            var customers = await db.Customers.ToListAsync(cancellationToken);
            var products = await db.Products.ToListAsync(cancellationToken);
            var maxUpdated = DateTime.MinValue;

            foreach (var row in rows)
            {
                if (row.CloudSaleId == Guid.Empty)
                    continue;
                // The watermark is updated before matching, so every row with an id moves it
                // forward, including rows that only update an existing sale.
                if (row.UpdatedAt > maxUpdated)
                    maxUpdated = row.UpdatedAt;

                var cloudId = row.CloudSaleId.ToString("D");
                var local = locals.FirstOrDefault(s => string.Equals(s.CloudSaleId, cloudId, StringComparison.OrdinalIgnoreCase));
                if (local is null && !string.IsNullOrWhiteSpace(row.LocalSaleId))
                {
                    local = locals.FirstOrDefault(s =>
                        string.Equals(s.LocalSaleId, row.LocalSaleId.Trim(), StringComparison.OrdinalIgnoreCase));
                }

                if (local is not null)
                {
                    local.CloudSaleId = cloudId;
                    if (!string.IsNullOrWhiteSpace(row.CloudDocumentNo))
                        local.CloudDocumentNo = row.CloudDocumentNo;
                    // Flags are combined with OR, so the cloud can mark a local sale cancelled or
                    // returned but never clear those flags.
                    local.IsCancelled = row.IsDeleted || local.IsCancelled;
                    local.IsReturn = row.IsReturn || local.IsReturn;
                    // A sale that is still Pending or Failed locally keeps that status, so it is
                    // still sent even after its link is written.
                    if (local.CloudSyncStatus != CloudSyncStatusValue.Pending
                        && local.CloudSyncStatus != CloudSyncStatusValue.Failed)
                    {
                        local.CloudSyncStatus = CloudSyncStatusValue.Synced;
                    }
                    continue;
                }

                var localExists = locals.Any(s =>
                    !string.IsNullOrWhiteSpace(row.LocalSaleId)
                    && string.Equals(s.LocalSaleId, row.LocalSaleId.Trim(), StringComparison.OrdinalIgnoreCase));
                var localId = CloudSaleMerge.ResolveLocalSaleId(row.LocalSaleId, row.CloudSaleId, localExists);

                int? customerId = null;
                if (row.CustomerId is { } custGuid && custGuid != Guid.Empty)
                {
                    var customer = customers.FirstOrDefault(c =>
                        string.Equals(c.CloudCariId, custGuid.ToString("D"), StringComparison.OrdinalIgnoreCase));
                    if (customer is not null)
                        customerId = customer.Id;
                }

                var sale = new Sale
                {
                    Date = row.SaleDate == default ? DateTime.UtcNow : row.SaleDate,
                    TotalAmount = Math.Abs(row.NetTotal),
                    DiscountTotal = row.DiscountTotal,
                    PaymentMethod = CloudSaleMerge.MapPaymentType(row.PaymentType),
                    CustomerId = customerId,
                    LocalSaleId = localId,
                    TenantFirmaId = creds.FirmaId,
                    CloudSaleId = cloudId,
                    CloudDocumentNo = row.CloudDocumentNo,
                    CloudSyncStatus = CloudSyncStatusValue.Synced,
                    CloudSyncedAt = DateTime.UtcNow,
                    IsCancelled = row.IsDeleted,
                    IsReturn = row.IsReturn
                };

                foreach (var line in row.Lines ?? [])
                {
                    int? productId = null;
                    // Lines and customers are linked only when a local row with the same cloud id
                    // exists; otherwise the id stays null, and the line keeps its name and
                    // amounts.
                    if (line.ProductId is { } pid && pid != Guid.Empty)
                    {
                        var product = products.FirstOrDefault(p =>
                            string.Equals(p.CloudProductId, pid.ToString("D"), StringComparison.OrdinalIgnoreCase));
                        if (product is not null)
                            productId = product.Id;
                    }

                    db.SaleItems.Add(new SaleItem
                    {
                        Sale = sale,
                        ProductId = productId,
                        ProductName = string.IsNullOrWhiteSpace(line.ProductName) ? "Ürün" : line.ProductName.Trim(),
                        Quantity = line.Quantity,
                        UnitPrice = line.UnitPrice,
                        TotalPrice = line.LineTotal != 0 ? line.LineTotal : line.Quantity * line.UnitPrice,
                        VatRate = line.VatRate
                    });
                }

                db.Sales.Add(sale);
                // Adding the sale to locals means a repeated cloud id later in the same response
                // matches it instead of adding a duplicate.
                locals.Add(sale);
            }

            await db.SaveChangesAsync(cancellationToken);
            if (maxUpdated > DateTime.MinValue)
                CloudSyncSettingsStore.SetSalesSinceUtc(ToUtcIso(maxUpdated));
            else
                CloudSyncSettingsStore.SetSalesSinceUtc(DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
        }
        finally
        {
            db.SuppressCloudPendingStamp = false;
        }

        return null;
    }

    /// <summary>
    /// Pages collection changes from a watermark plus afterId, up to 50 pages per call. Known
    /// collections are linked along with their movement. New ones are added only for known
    /// customers. Rows for unknown customers move the watermark back to the earliest skipped stamp,
    /// so they come again once the customer has synced.
    /// </summary>
    private async Task<string?> PullCollectionsAsync(
        PelvaZaDbContext db,
        OmniApiCredentials creds,
        CancellationToken cancellationToken)
    {
        CloudSyncSettingsStore.EnsureCollectionsCreatedAtRecovery();
        var watermark = CloudSyncSettingsStore.GetCollectionsSinceUtc();
        if (string.IsNullOrWhiteSpace(watermark))
            watermark = FullSince;

        Guid? afterId = null;
        if (Guid.TryParse(CloudSyncSettingsStore.GetCollectionsAfterId(), out var savedAfterId) && savedAfterId != Guid.Empty)
            afterId = savedAfterId;

        db.SuppressCloudPendingStamp = true;
        try
        {
            var locals = await db.CustomerCollections.ToListAsync(cancellationToken);
            var customers = await db.Customers.ToListAsync(cancellationToken);
            var maxApplied = DateTime.MinValue;
            Guid? maxAppliedId = null;
            DateTime? minSkipped = null;
            for (var page = 0; page < 50; page++)
            {
                var result = await _api.GetCollectionChangesAsync(
                    creds,
                    watermark,
                    cancellationToken,
                    ProductPageSize,
                    afterId);
                // Returning here skips the SaveChangesAsync below, so tracked changes from earlier
                // pages are not saved by this call.
                if (!result.Ok)
                    return result.Offline ? null : result.Error;

                var envelope = result.Value;
                var rows = envelope?.Data;
                if (rows is not { Count: > 0 })
                    break;

                foreach (var row in rows)
                {
                    // Rows with an empty id or a non-positive amount are skipped and do not move
                    // the watermark.
                    if (row.CloudPaymentId == Guid.Empty || row.Amount <= 0)
                        continue;

                    var stamp = CloudCollectionMerge.ResolveChangeStamp(row.ChangedAt, row.CollectedAt);
                    var cloudId = row.CloudPaymentId.ToString("D");
                    var collection = locals.FirstOrDefault(c =>
                        string.Equals(c.CloudPaymentId, cloudId, StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrWhiteSpace(row.LocalCollectionId) &&
                         string.Equals(c.CollectionId, row.LocalCollectionId.Trim(), StringComparison.OrdinalIgnoreCase)));

                    if (collection is not null)
                    {
                        collection.CloudPaymentId = cloudId;
                        if (!string.IsNullOrWhiteSpace(row.BelgeNo))
                            collection.CloudDocumentNo = row.BelgeNo.Trim();
                        collection.CloudSyncStatus = CloudSyncStatusValue.Synced;
                        collection.CloudSyncedAt = DateTime.UtcNow;

                        // The movement lookup queries the database, so it finds saved movements
                        // only, not ones added to the context in this run.
                        var movement = await db.CustomerMovements.FirstOrDefaultAsync(
                            m => m.CustomerId == collection.CustomerId &&
                                 (m.DocumentNo == collection.CollectionId ||
                                  (!string.IsNullOrWhiteSpace(collection.CloudDocumentNo) &&
                                   m.DocumentNo == collection.CloudDocumentNo) ||
                                  (!string.IsNullOrWhiteSpace(collection.CloudPaymentId) &&
                                   m.CloudPaymentId == collection.CloudPaymentId)),
                            cancellationToken);
                        if (movement is not null)
                        {
                            movement.CloudPaymentId = cloudId;
                            if (!string.IsNullOrWhiteSpace(row.BelgeNo))
                                movement.CloudDocumentNo = row.BelgeNo.Trim();
                            movement.CloudSyncStatus = CloudSyncStatusValue.Synced;
                        }

                        // The watermark pair only moves forward. An equal stamp replaces the id,
                        // so the id belongs to the last row with the newest stamp.
                        if (stamp < maxApplied)
                            continue;
                        maxApplied = stamp;
                        maxAppliedId = row.CloudPaymentId;
                        continue;
                    }

                    var customer = customers.FirstOrDefault(c =>
                        string.Equals(c.CloudCariId, row.CariId.ToString("D"), StringComparison.OrdinalIgnoreCase));
                    if (customer is null)
                    {
                        // Default stamps are ignored; otherwise the earliest skipped stamp is
                        // kept.
                        if (stamp != default && (!minSkipped.HasValue || stamp < minSkipped.Value))
                            minSkipped = stamp;
                        continue;
                    }

                    var localCollectionExists = locals.Any(c =>
                        !string.IsNullOrWhiteSpace(row.LocalCollectionId) &&
                        string.Equals(c.CollectionId, row.LocalCollectionId.Trim(), StringComparison.OrdinalIgnoreCase));
                    var collectionId = CloudCollectionMerge.ResolveLocalCollectionId(
                        row.LocalCollectionId,
                        row.CloudPaymentId,
                        localCollectionExists);
                    if (string.IsNullOrWhiteSpace(collectionId))
                        continue;

                    collection = new CustomerCollection
                    {
                        CollectionId = collectionId,
                        CustomerId = customer.Id,
                        Date = row.CollectedAt == default ? DateTime.Now : row.CollectedAt,
                        TotalAmount = row.Amount,
                        PaymentType = CloudSaleMerge.MapPaymentType(row.PaymentType) == Models.PaymentMethod.CreditCard
                            ? "Kart"
                            : "Nakit",
                        CloudPaymentId = cloudId,
                        CloudDocumentNo = string.IsNullOrWhiteSpace(row.BelgeNo) ? null : row.BelgeNo.Trim(),
                        CloudSyncStatus = CloudSyncStatusValue.Synced,
                        CloudSyncedAt = DateTime.UtcNow
                    };
                    db.CustomerCollections.Add(collection);
                    locals.Add(collection);
                    if (stamp < maxApplied)
                        continue;
                    maxApplied = stamp;
                    maxAppliedId = row.CloudPaymentId;
                }

                // Paging goes on when the server says there is more or the page is full; a short
                // page without HasMore ends it.
                if (envelope?.HasMore != true && rows.Count < ProductPageSize)
                    break;

                // The next afterId falls back to the last row's id. An empty or repeated value
                // ends the loop to avoid refetching the same page.
                var nextAfterId = envelope?.AfterId ?? rows[^1].CloudPaymentId;
                if (nextAfterId == Guid.Empty || nextAfterId == afterId)
                    break;

                afterId = nextAfterId;
            }

            await db.SaveChangesAsync(cancellationToken);
            // Skipped rows win. The watermark goes back to the earliest skipped stamp with no
            // afterId, so the next pull rereads from there; otherwise it moves to the newest
            // applied stamp and its id.
            if (minSkipped.HasValue)
            {
                CloudSyncSettingsStore.SetCollectionsSinceUtc(ToUtcIso(minSkipped.Value));
                CloudSyncSettingsStore.SetCollectionsAfterId("");
            }
            else if (maxApplied > DateTime.MinValue)
            {
                CloudSyncSettingsStore.SetCollectionsSinceUtc(ToUtcIso(maxApplied));
                CloudSyncSettingsStore.SetCollectionsAfterId(maxAppliedId is { } id && id != Guid.Empty ? id.ToString("D") : "");
            }
        }
        finally
        {
            db.SuppressCloudPendingStamp = false;
        }

        return null;
    }

    /// <summary>
    /// Finds a group by cloud category id and creates a linked, synced placeholder when none
    /// exists. Without an id it only matches by trimmed name with current-culture case-insensitive
    /// rules and never creates one. It returns null when neither applies, and then the product
    /// keeps its current group.
    /// </summary>
    private static ProductGroup? ResolveOrCreateGroup(
        PelvaZaDbContext db,
        List<ProductGroup> groups,
        Guid? categoryId,
        string? categoryName)
    {
        if (categoryId is { } cid && cid != Guid.Empty)
        {
            var cloudId = cid.ToString("D");
            var group = groups.FirstOrDefault(g =>
                string.Equals(g.CloudCategoryId, cloudId, StringComparison.OrdinalIgnoreCase));
            if (group is not null)
                return group;

            var name = string.IsNullOrWhiteSpace(categoryName) ? "Grup" : categoryName.Trim();
            var created = new ProductGroup
            {
                Name = name,
                IsActive = true,
                ShowInQuickMenu = true,
                CloudCategoryId = cloudId,
                CloudSyncStatus = CloudSyncStatusValue.Synced,
                CloudSyncedAt = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow
            };
            // The group is added to the shared list so the next product in the same category
            // reuses it before the context saves.
            db.ProductGroups.Add(created);
            groups.Add(created);
            return created;
        }

        if (!string.IsNullOrWhiteSpace(categoryName))
        {
            return groups.FirstOrDefault(g =>
                string.Equals(g.Name.Trim(), categoryName.Trim(), StringComparison.CurrentCultureIgnoreCase));
        }

        return null;
    }

    /// <summary>
    /// Fetches customer movement changes in one request, with no paging. For each row it links a
    /// matching local movement and its collection, or adds a new synced movement. Rows for
    /// customers that are not known locally are skipped. The watermark becomes the newest
    /// CreatedAt.
    /// </summary>
    private async Task<string?> PullCustomerMovementsAsync(PelvaZaDbContext db, OmniApiCredentials creds, CancellationToken cancellationToken)
    {
        var since = CloudSyncSettingsStore.GetCustomerMovementsSinceUtc();
        if (string.IsNullOrWhiteSpace(since))
            since = FullSince;

        // The flag is set before the request, so the early returns below also pass through the
        // finally that clears it.
        db.SuppressCloudPendingStamp = true;
        try
        {
            var result = await _api.GetCustomerMovementChangesAsync(creds, since, null, cancellationToken);
            if (!result.Ok)
                return result.Offline ? null : result.Error;

            var rows = result.Value?.Data;
            if (rows is null || rows.Count == 0)
                return null;

            var locals = await db.CustomerMovements.ToListAsync(cancellationToken);
            var customers = await db.Customers.ToListAsync(cancellationToken);
            var collections = await db.CustomerCollections.ToListAsync(cancellationToken);
            var maxApplied = DateTime.MinValue;

            foreach (var row in rows)
            {
                if (row.Id == Guid.Empty)
                    continue;

                var cloudMoveId = row.Id.ToString("D");
                var cloudCariId = row.CariId.ToString("D");
                var customer = customers.FirstOrDefault(c =>
                    string.Equals(c.CloudCariId, cloudCariId, StringComparison.OrdinalIgnoreCase));
                if (customer is null)
                    continue;

                // A match can come from the cloud movement id, a payment id equal to it, the cloud
                // document number, or the local document number with the same customer and amounts
                // within 0.01. A collection that links both also counts, so a local debit of
                // 100.00 matches a row of 100.004.
                var matchingLocal = locals.FirstOrDefault(m =>
                    ((!string.IsNullOrWhiteSpace(m.CloudMovementId) &&
                      string.Equals(m.CloudMovementId, cloudMoveId, StringComparison.OrdinalIgnoreCase)) ||
                     (!string.IsNullOrWhiteSpace(m.CloudPaymentId) &&
                      string.Equals(m.CloudPaymentId, cloudMoveId, StringComparison.OrdinalIgnoreCase)) ||
                     (!string.IsNullOrWhiteSpace(row.DocumentNo) &&
                      !string.IsNullOrWhiteSpace(m.CloudDocumentNo) &&
                      string.Equals(m.CloudDocumentNo, row.DocumentNo.Trim(), StringComparison.OrdinalIgnoreCase)) ||
                     (!string.IsNullOrWhiteSpace(row.DocumentNo) &&
                      string.Equals(m.DocumentNo, row.DocumentNo.Trim(), StringComparison.OrdinalIgnoreCase) &&
                      m.CustomerId == customer.Id &&
                      Math.Abs(m.Debit - row.Debit) < 0.01m &&
                      Math.Abs(m.Credit - row.Credit) < 0.01m) ||
                     collections.Any(c =>
                         c.CustomerId == customer.Id &&
                         string.Equals(c.CollectionId, m.DocumentNo, StringComparison.OrdinalIgnoreCase) &&
                         ((!string.IsNullOrWhiteSpace(row.DocumentNo) &&
                           string.Equals(c.CloudDocumentNo, row.DocumentNo.Trim(), StringComparison.OrdinalIgnoreCase)) ||
                          (!string.IsNullOrWhiteSpace(c.CloudPaymentId) &&
                           string.Equals(c.CloudPaymentId, cloudMoveId, StringComparison.OrdinalIgnoreCase))))));
                if (matchingLocal is not null)
                {
                    matchingLocal.CloudMovementId = cloudMoveId;
                    if (!string.IsNullOrWhiteSpace(row.DocumentNo))
                        matchingLocal.CloudDocumentNo = row.DocumentNo.Trim();
                    matchingLocal.CloudSyncStatus = CloudSyncStatusValue.Synced;
                    // The collection tied to the matched movement by document number is marked
                    // synced and takes the cloud document number.
                    var linkedCollection = collections.FirstOrDefault(c =>
                        c.CustomerId == customer.Id &&
                        (string.Equals(c.CollectionId, matchingLocal.DocumentNo, StringComparison.OrdinalIgnoreCase) ||
                         (!string.IsNullOrWhiteSpace(matchingLocal.CloudDocumentNo) &&
                          string.Equals(c.CloudDocumentNo, matchingLocal.CloudDocumentNo, StringComparison.OrdinalIgnoreCase))));
                    if (linkedCollection is not null)
                    {
                        if (!string.IsNullOrWhiteSpace(row.DocumentNo))
                            linkedCollection.CloudDocumentNo = row.DocumentNo.Trim();
                        linkedCollection.CloudSyncStatus = CloudSyncStatusValue.Synced;
                    }
                    if (row.CreatedAt > maxApplied)
                        maxApplied = row.CreatedAt;
                    continue;
                }

                var movement = new CustomerMovement
                {
                    CustomerId = customer.Id,
                    CloudMovementId = cloudMoveId,
                    CloudDocumentNo = string.IsNullOrWhiteSpace(row.DocumentNo) ? null : row.DocumentNo.Trim(),
                    Date = row.Date == default ? DateTime.Now : row.Date,
                    MovementType = MapMovementType(row.MovementType),
                    DocumentNo = row.DocumentNo,
                    Description = row.Description,
                    Debit = row.Debit,
                    Credit = row.Credit,
                    Balance = row.Balance,
                    Source = string.IsNullOrWhiteSpace(row.Source) ? "Cloud" : row.Source,
                    CreatedAt = row.CreatedAt == default ? DateTime.UtcNow : row.CreatedAt,
                    CloudSyncStatus = CloudSyncStatusValue.Synced
                };

                db.CustomerMovements.Add(movement);
                locals.Add(movement);
                if (row.CreatedAt > maxApplied)
                    maxApplied = row.CreatedAt;
            }

            await db.SaveChangesAsync(cancellationToken);
            // The watermark is formatted directly, without ToUtcIso, so the value keeps whatever
            // DateTimeKind the row carried.
            if (maxApplied > DateTime.MinValue)
                CloudSyncSettingsStore.SetCustomerMovementsSinceUtc(maxApplied.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
        }
        finally
        {
            db.SuppressCloudPendingStamp = false;
        }

        return null;
    }

    /// <summary>
    /// Maps the known cloud movement codes, ignoring case, to local display names. Blank input
    /// becomes "Diğer", and any other code is returned trimmed.
    /// </summary>
    private static string MapMovementType(string? movementType)
    {
        var raw = (movementType ?? "").Trim();
        if (raw.Equals("SatisFaturasi", StringComparison.OrdinalIgnoreCase))
            return "Veresiye Satış";
        if (raw.Equals("Tahsilat", StringComparison.OrdinalIgnoreCase))
            return "Tahsilat";
        if (raw.Equals("Tediye", StringComparison.OrdinalIgnoreCase) ||
            raw.Equals("Odeme", StringComparison.OrdinalIgnoreCase))
            return "Tediye";
        if (raw.Equals("BorcDekontu", StringComparison.OrdinalIgnoreCase))
            return "Borç Dekontu";
        if (raw.Equals("AlacakDekontu", StringComparison.OrdinalIgnoreCase))
            return "Alacak Dekontu";
        if (raw.Equals("AcilisBakiyesi", StringComparison.OrdinalIgnoreCase))
            return "Açılış Bakiyesi";
        if (raw.Equals("SatisIadesi", StringComparison.OrdinalIgnoreCase))
            return "Satış İadesi";
        return string.IsNullOrWhiteSpace(raw) ? "Diğer" : raw;
    }

    /// <summary>
    /// Blank or whitespace barcodes become null, so an empty barcode is never stored or used for
    /// matching.
    /// </summary>
    private static string? NormalizeBarcode(string? barcode)
        => string.IsNullOrWhiteSpace(barcode) ? null : barcode.Trim();

    /// <summary>
    /// Blank input gives null. Other text is trimmed first and then cut to max characters.
    /// </summary>
    private static string? TrimTo(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }

    /// <summary>
    /// An Unspecified value is taken as already UTC and not shifted, while a Local value is
    /// converted. A Local 10:00 in a UTC+3 zone becomes 07:00Z, and an Unspecified 10:00 becomes
    /// 10:00Z.
    /// </summary>
    private static string ToUtcIso(DateTime value)
    {
        var utc = value.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
            : value.ToUniversalTime();
        return utc.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
    }
}

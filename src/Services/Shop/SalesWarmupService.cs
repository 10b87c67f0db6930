/*
 * Keeps a time-limited in-memory copy of the sales screen catalog, with all state guarded by
 * _sync: quick-menu categories, active product cards and a quick-menu layout. StartWarmup and
 * GetDataAsync share one LoadAsync task, which reads the database in its own scope, stores the
 * lists with a timestamp and then resolves image URLs in the background. Invalidate and
 * PublishCatalogChanged drop the cache so the next read reloads, while the Patch methods edit
 * cached cards in place. Publishes and patches raise CatalogChanged after the lock is released.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using IxveRo.Data;
using IxveRo.Models;
using IxveRo.Services.Cloud;

namespace IxveRo.Services.Shop;

/// <summary>Satış ekranı açılmadan önce ürün/grup verisini arka planda hazırlar.</summary>
public class SalesWarmupService
{
    /// <summary>
    /// A cached catalog counts as fresh for 90 s after LoadAsync stores it; TryGetCached,
    /// StartWarmup and GetDataAsync all compare against _loadedAtUtc.
    /// </summary>
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromSeconds(90);
    /// <summary>
    /// Throttle window: a progressive publish or image patch that arrives less than 4 s after the
    /// last one is dropped, e.g. one at 3 s after a publish at 0 s.
    /// </summary>
    private static readonly TimeSpan ProgressivePublishGap = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan QuickMenuCacheLifetime = TimeSpan.FromSeconds(90);
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IDatabaseInitializationService _dbInitService;
    private readonly object _sync = new();
    private Task<(List<ProductGroup> Categories, List<SalesProductCardDto> Products)>? _loadTask;
    private List<ProductGroup>? _cachedCategories;
    private List<SalesProductCardDto>? _cachedProducts;
    private List<QuickMenuGroupRow>? _cachedQuickMenu;
    /// <summary>
    /// MinValue means there has been no successful load, which makes every freshness comparison
    /// fail.
    /// </summary>
    private DateTime _loadedAtUtc = DateTime.MinValue;
    private DateTime _quickMenuLoadedAtUtc = DateTime.MinValue;
    /// <summary>
    /// Time of the last publish or patch, used for the progressive throttle; stock patches also
    /// move it.
    /// </summary>
    private DateTime _lastPublishUtc = DateTime.MinValue;

    public event Action? CatalogChanged;

    public SalesWarmupService(
        IServiceScopeFactory scopeFactory,
        IDatabaseInitializationService dbInitService)
    {
        _scopeFactory = scopeFactory;
        _dbInitService = dbInitService;
    }

    /// <summary>
    /// Drops all cached lists without raising CatalogChanged; a LoadAsync that is already running
    /// is not cancelled and still stores its results when it finishes.
    /// </summary>
    public void Invalidate()
    {
        lock (_sync)
        {
            _loadTask = null;
            _cachedCategories = null;
            _cachedProducts = null;
            _cachedQuickMenu = null;
            _loadedAtUtc = DateTime.MinValue;
            _quickMenuLoadedAtUtc = DateTime.MinValue;
        }
    }

    public void PublishCatalogChanged(bool progressive = false)
    {
        lock (_sync)
        {
            // A progressive publish within the gap returns before touching the cache or raising
            // the event, so its change is lost unless another publish follows.
            if (progressive && DateTime.UtcNow - _lastPublishUtc < ProgressivePublishGap)
                return;

            _lastPublishUtc = DateTime.UtcNow;
            _loadTask = null;
            _cachedCategories = null;
            _cachedProducts = null;
            _cachedQuickMenu = null;
            _loadedAtUtc = DateTime.MinValue;
            _quickMenuLoadedAtUtc = DateTime.MinValue;
        }

        CatalogChanged?.Invoke();
    }

    /// <summary>Named forms used by the cloud services; every caller passes false, a plain publish.</summary>
    public void PublishCatalogChanged(bool materiallyChanged = false, bool rebuildCaches = false, bool highPriority = false) => PublishCatalogChanged(progressive: false);

    /// <summary>Görsel yolları geldiğinde önbelleği silmeden yayınlar (({Id, ImagePath}) listesi).</summary>
    public void PatchProductImagePaths(
        IReadOnlyList<(int Id, string? ImagePath)> patches,
        bool progressive = true)
    {
        if (patches.Count == 0)
            return;

        lock (_sync)
        {
            if (progressive && DateTime.UtcNow - _lastPublishUtc < ProgressivePublishGap)
                return;

            _lastPublishUtc = DateTime.UtcNow;
            // With no cached products there is nothing to edit, but the event still fires so
            // listeners can reload.
            if (_cachedProducts != null)
            {
                var map = new Dictionary<int, string?>(patches.Count);
                foreach (var (id, path) in patches)
                    map[id] = path;

                foreach (var p in _cachedProducts)
                {
                    // Cards whose group hides images keep ImagePath null, as LoadAsync set it.
                    if (!p.ShowProductImages)
                        continue;
                    if (!map.TryGetValue(p.Id, out var path))
                        continue;
                    p.ImagePath = path;
                    p.ResolvedImageUrl = string.IsNullOrWhiteSpace(path)
                        ? null
                        : ProductImageStore.DisplayUrl(path);
                }
            }
        }

        CatalogChanged?.Invoke();
    }

    /// <summary>Ödeme sonrası stok güncellemesi — önbelleği silmeden bellekte düşer (negatif olabilir).</summary>
    public void PatchProductStockDeltas(IReadOnlyList<(int Id, decimal Delta)> deltas)
    {
        if (deltas == null || deltas.Count == 0)
            return;

        lock (_sync)
        {
            // Moves the throttle timestamp even when nothing is patched, so a progressive publish
            // within the next 4 s is dropped.
            _lastPublishUtc = DateTime.UtcNow;
            // Returning here exits the method, so no event is raised when the cache is empty.
            if (_cachedProducts == null)
                return;

            // Deltas for the same id are summed, e.g. (7, -1) and (7, -2) give -3 for product 7.
            var map = new Dictionary<int, decimal>(deltas.Count);
            foreach (var (id, delta) in deltas)
            {
                if (map.TryGetValue(id, out var existing))
                    map[id] = existing + delta;
                else
                    map[id] = delta;
            }

            foreach (var p in _cachedProducts)
            {
                if (map.TryGetValue(p.Id, out var delta))
                    p.StockQuantity += delta;
            }
        }

        CatalogChanged?.Invoke();
    }

    public void StartWarmup()
    {
        lock (_sync)
        {
            if (_loadTask is { IsCompleted: false })
                return;

            if (_cachedProducts != null && DateTime.UtcNow - _loadedAtUtc < CacheLifetime)
                return;

            _loadTask = LoadAsync();
        }
    }

    public bool TryGetCached(out List<ProductGroup> categories, out List<SalesProductCardDto> products)
    {
        lock (_sync)
        {
            // Both lists must be present and within 90 s; the returned lists are the cached
            // instances themselves.
            if (_cachedCategories != null && _cachedProducts != null &&
                DateTime.UtcNow - _loadedAtUtc < CacheLifetime)
            {
                categories = _cachedCategories;
                products = _cachedProducts;
                return true;
            }
        }

        categories = [];
        products = [];
        return false;
    }

    public bool TryGetCachedQuickMenu(out List<QuickMenuGroupRow> menu)
    {
        lock (_sync)
        {
            if (_cachedQuickMenu != null &&
                DateTime.UtcNow - _quickMenuLoadedAtUtc < QuickMenuCacheLifetime)
            {
                menu = _cachedQuickMenu;
                return true;
            }
        }

        menu = [];
        return false;
    }

    public void SetCachedQuickMenu(List<QuickMenuGroupRow> menu)
    {
        lock (_sync)
        {
            _cachedQuickMenu = menu;
            _quickMenuLoadedAtUtc = DateTime.UtcNow;
        }
    }

    public async Task<(List<ProductGroup> Categories, List<SalesProductCardDto> Products)> GetDataAsync()
    {
        if (TryGetCached(out var cats, out var prods))
            return (cats, prods);

        Task<(List<ProductGroup>, List<SalesProductCardDto>)> task;
        lock (_sync)
        {
            // A new load starts when there is none or the last successful load is 90 s old or
            // more; otherwise the existing task, running or finished, is awaited.
            if (_loadTask == null || DateTime.UtcNow - _loadedAtUtc >= CacheLifetime)
                _loadTask = LoadAsync();
            task = _loadTask;
        }

        return await task;
    }

    private async Task<(List<ProductGroup> Categories, List<SalesProductCardDto> Products)> LoadAsync()
    {
        await _dbInitService.EnsureInitializedAsync();

        // A fresh scope gives this load its own DbContext, which is disposed when the method
        // returns.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();

        // Only active groups shown in the quick menu, in SortOrder order, become categories.
        var categories = await db.ProductGroups.AsNoTracking()
            .Where(g => g.IsActive && g.ShowInQuickMenu)
            .OrderBy(g => g.SortOrder)
            .ToListAsync()
            .ConfigureAwait(false);

        // Active products are sorted by name and projected to the DTO inside the query, so only
        // these columns are read; ShowProductImages and ResolvedImageUrl are filled below.
        var products = await db.Products.AsNoTracking()
            .Where(p => p.IsActive)
            .OrderBy(p => p.Name)
            .Select(p => new SalesProductCardDto
            {
                Id = p.Id,
                Name = p.Name,
                SalePrice = p.SalePrice,
                VatRate = p.VatRate,
                ProductGroupId = p.ProductGroupId,
                ImagePath = p.ImagePath,
                ShowInQuickMenu = p.ShowInQuickMenu,
                Barcode = p.Barcode,
                CloudProductId = p.CloudProductId,
                Unit = p.Unit,
                IsWeighted = p.IsWeighted,
                StockQuantity = p.StockQuantity,
                CloudSyncStatus = p.CloudSyncStatus,
            })
            .ToListAsync()
            .ConfigureAwait(false);

        Dictionary<int, bool> groupImages;
        try
        {
            groupImages = await db.ProductGroups.AsNoTracking()
                .Select(g => new { g.Id, g.ShowProductImages })
                .ToDictionaryAsync(x => x.Id, x => x.ShowProductImages)
                .ConfigureAwait(false);
        }
        catch
        {
            // If this lookup fails, every product falls back to showing images, as do products
            // with no group or an unknown group.
            groupImages = [];
        }

        foreach (var p in products)
        {
            if (p.ProductGroupId is { } groupId && groupImages.TryGetValue(groupId, out var show))
                p.ShowProductImages = show;
            else
                p.ShowProductImages = true;

            if (!p.ShowProductImages)
                p.ImagePath = null;
        }

        List<QuickMenuGroupRow>? quickMenu = null;
        try
        {
            // A failure here keeps the previous quick-menu cache, since a null result skips the
            // assignment below.
            quickMenu = IxveRo.Services.Cloud.CloudQuickMenuStore.Load(db);
        }
        catch
        {
        }

        lock (_sync)
        {
            // Lists are published before image URLs are resolved, so readers can briefly see cards
            // whose ResolvedImageUrl is still null.
            _cachedCategories = categories;
            _cachedProducts = products;
            _loadedAtUtc = DateTime.UtcNow;
            if (quickMenu != null)
            {
                _cachedQuickMenu = quickMenu;
                _quickMenuLoadedAtUtc = DateTime.UtcNow;
            }
        }

        // Fire-and-forget: resolves display URLs on the thread pool without taking _sync, writing
        // into the same cached DTOs, and swallows any error.
        _ = Task.Run(() =>
        {
            try
            {
                foreach (var p in products)
                {
                    if (p.ShowProductImages && !string.IsNullOrWhiteSpace(p.ImagePath))
                        p.ResolvedImageUrl = ProductImageStore.DisplayUrl(p.ImagePath);
                }
            }
            catch
            {
            }
        });

        return (categories, products);
    }
}

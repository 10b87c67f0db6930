/*
 * Adds a fixed sample catalogue of groups and products to the local database without duplicating
 * what is already there, and points demo products at drawn SVG images. LoadAsync and
 * RefreshDemoImagePathsAsync share one semaphore and create a fresh database scope per call;
 * LoadAsync inserts and saves, then runs the same image refresh. TryAutoLoadOnceAsync runs
 * LoadAsync only after MarkLaunchRequest and only once per install, and any change is announced
 * through the warmup service.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using IxveRo.Data;
using IxveRo.Models;

namespace IxveRo.Services.Shop;

/// <summary>
/// Örnek ürün kataloğunu (gruplar, ürünler, görseller) yerel SQLite veritabanına ekler.
/// </summary>
public sealed class DemoCatalogService : IDemoCatalogService
{
    /// <summary>
    /// Preference flag that stops a second automatic load once one has finished.
    /// </summary>
    private const string AutoLoadedKey = "melvotro.demoCatalog.autoLoaded.v1";
    /// <summary>
    /// Demo products are recognised by this barcode prefix, the same one the cloud image repair uses.
    /// </summary>
    private const string BarcodePrefix = "NXD";
    /// <summary>
    /// Demo images are drawn, not shipped: an SVG tile with the product's first letter, kept in
    /// ImagePath as a data URL (any value without the appdata: prefix is shown as it is).
    /// </summary>
    private const string ImagePrefix = "data:image/svg+xml,";

    /// <summary>
    /// Group name, VAT rate, then "name;price;unit" per product. Barcodes come from the positions
    /// (NXD + group 2 digits + product 3 digits), so entries are only ever appended.
    /// </summary>
    private static readonly (string Group, decimal Vat, string[] Products)[] Catalog =
    [
        ("Manav", 1m, ["Domates;34.90;Kg", "Salatalık;29.90;Kg", "Patates;19.90;Kg", "Kuru Soğan;17.90;Kg", "Elma;39.90;Kg", "Muz;69.90;Kg", "Portakal;34.90;Kg", "Limon;44.90;Kg"]),
        ("Süt Ürünleri", 1m, ["Süt 1 L;32.50;Adet", "Yoğurt 1 kg;54.90;Adet", "Ayran 1 L;29.90;Adet", "Beyaz Peynir;249.90;Kg", "Kaşar Peyniri;349.90;Kg", "Tereyağı 250 g;119.90;Adet"]),
        ("Kahvaltılık", 1m, ["Yumurta 10'lu;64.90;Adet", "Siyah Zeytin;189.90;Kg", "Bal 450 g;179.90;Adet", "Kakaolu Fındık Kreması 400 g;99.90;Adet"]),
        ("Fırın", 1m, ["Ekmek;12.50;Adet", "Simit;15.00;Adet", "Poğaça;17.50;Adet"]),
        ("Temel Gıda", 1m, ["Pirinç 1 kg;74.90;Adet", "Bulgur 1 kg;44.90;Adet", "Kırmızı Mercimek 1 kg;59.90;Adet", "Makarna 500 g;22.90;Adet", "Un 2 kg;64.90;Adet", "Toz Şeker 1 kg;44.90;Adet", "Ayçiçek Yağı 1 L;89.90;Adet", "Çay 1 kg;229.90;Adet"]),
        ("Et ve Tavuk", 1m, ["Dana Kıyma;549.90;Kg", "Tavuk But;169.90;Kg", "Sucuk;499.90;Kg"]),
        ("İçecek", 20m, ["Su 1,5 L;12.90;Adet", "Maden Suyu 200 ml;9.90;Adet", "Kola 1 L;44.90;Adet", "Meyve Suyu 1 L;49.90;Adet"]),
        ("Atıştırmalık", 10m, ["Patates Cipsi;39.90;Adet", "Bisküvi;19.90;Adet", "Sütlü Çikolata;29.90;Adet", "Karışık Kuruyemiş 200 g;99.90;Adet"]),
        ("Temizlik", 20m, ["Bulaşık Deterjanı 750 ml;64.90;Adet", "Çamaşır Deterjanı 4 kg;249.90;Adet", "Çamaşır Suyu 2 L;49.90;Adet", "Yüzey Temizleyici 1 L;59.90;Adet"]),
        ("Kişisel Bakım", 20m, ["Şampuan 500 ml;109.90;Adet", "Diş Macunu;69.90;Adet", "Sıvı Sabun 1 L;59.90;Adet", "Tuvalet Kağıdı 12'li;149.90;Adet"])
    ];

    /// <summary>
    /// Static, so MarkLaunchRequest needs no instance; volatile, so a flag written on one thread is
    /// read fresh on another.
    /// </summary>
    private static volatile bool _launchRequested;

    private readonly IServiceScopeFactory _scopes;
    private readonly IDatabaseInitializationService _dbInit;
    private readonly SalesWarmupService _warmup;
    /// <summary>
    /// Per instance, it serialises loading and image refresh so two runs cannot both insert the
    /// same barcodes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DemoCatalogService(
        IServiceScopeFactory scopes,
        IDatabaseInitializationService dbInit,
        SalesWarmupService warmup)
    {
        _scopes = scopes;
        _dbInit = dbInit;
        _warmup = warmup;
    }

    /// <summary>Bir sonraki TryAutoLoadOnceAsync çağrısının demo kataloğu yüklemesini ister.</summary>
    public static void MarkLaunchRequest() => _launchRequested = true;

    /// <summary>
    /// The tile shows the first character of the name, so names must not be empty. The SVG is
    /// percent-encoded to fit a data URL, and the same name always yields the same string, which
    /// the equality check in RefreshCoreAsync relies on.
    /// </summary>
    private static string ImageFor(string name) => ImagePrefix + Uri.EscapeDataString(
        $"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 96 96'><rect width='96' height='96' rx='12' fill='#2563EB'/><text x='48' y='63' font-family='Arial' font-size='44' font-weight='700' fill='#fff' text-anchor='middle'>{name[..1]}</text></svg>");

    public async Task<DemoCatalogLoadResult> LoadAsync(CancellationToken cancellationToken = default)
    {
        // Runs before the gate is taken, so the database is ready before any query below.
        await _dbInit.EnsureInitializedAsync().ConfigureAwait(false);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
            // Demo rows keep an empty sync status, so the outbound sync never sends them to the cloud.
            db.SuppressCloudPendingStamp = true;

            // All groups are loaded because an existing group with the same name is reused,
            // whether it is a demo group or not.
            var groups = await db.ProductGroups.ToListAsync(cancellationToken).ConfigureAwait(false);
            // Existing demo barcodes, compared exactly; the set also collects the barcodes added
            // during this run.
            var barcodes = (await db.Products
                    .Where(p => p.Barcode != null && p.Barcode.StartsWith(BarcodePrefix))
                    .Select(p => p.Barcode!)
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false))
                .ToHashSet(StringComparer.Ordinal);
            // New groups go after the current last one: with sort orders 3 and 7, the first added
            // group gets 8 and the next one 9.
            var nextSort = groups.Count == 0 ? 1 : groups.Max(g => g.SortOrder) + 1;
            int categoriesAdded = 0, categoriesReused = 0, productsAdded = 0, productsSkipped = 0;

            for (var g = 0; g < Catalog.Length; g++)
            {
                var (groupName, vat, products) = Catalog[g];
                // Matching ignores case, so a user's own group with this name receives the demo
                // products.
                var group = groups.FirstOrDefault(x => string.Equals(x.Name, groupName, StringComparison.OrdinalIgnoreCase));
                if (group is null)
                {
                    group = new ProductGroup { Name = groupName, SortOrder = nextSort++, ShowInQuickMenu = true };
                    db.ProductGroups.Add(group);
                    groups.Add(group);
                    categoriesAdded++;
                }
                else
                {
                    categoriesReused++;
                }

                for (var i = 0; i < products.Length; i++)
                {
                    // Built from positions: the first product of the first group is NXD01001, and
                    // the fourth product of the tenth group is NXD10004.
                    var barcode = $"{BarcodePrefix}{g + 1:00}{i + 1:000}";
                    // Add returns false for a barcode already present, so an existing product is
                    // never inserted or changed here, even if its name or price differs.
                    if (!barcodes.Add(barcode))
                    {
                        productsSkipped++;
                        continue;
                    }

                    var parts = products[i].Split(';');
                    // Only the exact unit text Kg marks a product as weighted.
                    var weighted = parts[2] == "Kg";
                    db.Products.Add(new Product
                    {
                        Name = parts[0],
                        Barcode = barcode,
                        SalePrice = decimal.Parse(parts[1], CultureInfo.InvariantCulture),
                        Unit = parts[2],
                        IsWeighted = weighted,
                        VatRate = vat,
                        StockQuantity = weighted ? 25m : 50m,
                        ImagePath = ImageFor(parts[0]),
                        Group = group
                    });
                    productsAdded++;
                }
            }

            // New products already carry their image, so the refresh below skips them and
            // ImagesAssigned does not count them twice.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // Products skipped here may still carry an old image path, so the images are refreshed too.
            var images = await RefreshCoreAsync(db, cancellationToken).ConfigureAwait(false);
            // The catalogue change is published only when something was written.
            if (categoriesAdded + productsAdded + images > 0)
                _warmup.PublishCatalogChanged(false);

            return new DemoCatalogLoadResult
            {
                CategoriesAdded = categoriesAdded,
                CategoriesReused = categoriesReused,
                ProductsAdded = productsAdded,
                ProductsSkipped = productsSkipped,
                ImagesAssigned = productsAdded + images
            };
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<DemoCatalogLoadResult> TryAutoLoadOnceAsync(CancellationToken cancellationToken = default)
    {
        // Only an explicit launch request loads the catalogue, and only once per install.
        if (!_launchRequested || Preferences.Get(AutoLoadedKey, false))
            return new DemoCatalogLoadResult { Skipped = true };

        // If LoadAsync throws, neither the preference nor the request flag is touched, so the next
        // call tries again.
        var result = await LoadAsync(cancellationToken).ConfigureAwait(false);
        // Set only after a completed load; the request flag is cleared as well, so a later call
        // needs a new MarkLaunchRequest.
        Preferences.Set(AutoLoadedKey, true);
        _launchRequested = false;
        return result;
    }

    public async Task<DemoCatalogLoadResult> RefreshDemoImagePathsAsync(CancellationToken cancellationToken = default)
    {
        await _dbInit.EnsureInitializedAsync().ConfigureAwait(false);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
            // Same suppression as in LoadAsync, so repaired image paths are not stamped for cloud
            // sync.
            db.SuppressCloudPendingStamp = true;
            var images = await RefreshCoreAsync(db, cancellationToken).ConfigureAwait(false);
            if (images > 0)
                _warmup.PublishCatalogChanged(false);
            return new DemoCatalogLoadResult { ImagesAssigned = images };
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Points demo products at their demo image. Products the user gave an own image, and products
    /// linked to the cloud, keep theirs.
    /// </summary>
    private static async Task<int> RefreshCoreAsync(PelvaZaDbContext db, CancellationToken cancellationToken)
    {
        // Only products with the demo prefix and no cloud product id are taken; an empty id counts
        // as none.
        var demo = await db.Products
            .Where(p => p.Barcode != null && p.Barcode.StartsWith(BarcodePrefix) && (p.CloudProductId == null || p.CloudProductId == ""))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var changed = 0;
        foreach (var product in demo)
        {
            var image = ImageFor(product.Name);
            // Skips products already showing their tile, and products whose path is set but is not
            // an SVG data URL. An empty path, or an older tile such as one for a renamed product,
            // is replaced.
            if (product.ImagePath == image ||
                !string.IsNullOrWhiteSpace(product.ImagePath) && !product.ImagePath.StartsWith(ImagePrefix, StringComparison.Ordinal))
                continue;
            product.ImagePath = image;
            product.UpdatedAt = DateTime.UtcNow;
            changed++;
        }

        // Saves only when something changed, and returns the count that callers add to
        // ImagesAssigned.
        if (changed > 0)
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return changed;
    }
}

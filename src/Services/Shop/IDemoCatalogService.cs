/*
 * Declares the demo catalog loading contract and its result, which reports counts of added, reused
 * and skipped categories and products plus assigned images, with Message choosing one of three
 * texts from them.
 */
namespace IxveRo.Services.Shop;

public sealed class DemoCatalogLoadResult
{
    public int CategoriesAdded { get; init; }

    public int CategoriesReused { get; init; }

    public int ProductsAdded { get; init; }

    public int ProductsSkipped { get; init; }

    public int ImagesAssigned { get; init; }

    public bool Skipped { get; init; }

    /// <summary>
    /// Skipped takes precedence over the counts; with no categories or products added the catalog
    /// is reported as already loaded, e.g. 0 added and 5 skipped gives the already-loaded text with
    /// 5.
    /// </summary>
    public string Message =>
        Skipped
            ? "Demo otomatik yükleme atlandı."
            : ProductsAdded == 0 && CategoriesAdded == 0
                ? $"Demo katalog zaten yüklü. Atlanan ürün: {ProductsSkipped}."
                : $"{CategoriesAdded} kategori, {ProductsAdded} demo ürün eklendi. Görselli ürün: {ImagesAssigned}. Atlanan: {ProductsSkipped}.";
}

public interface IDemoCatalogService
{
    /// <summary>Menüden açıkça isteyince yükle (ör. İlk demo ürünler).</summary>
    Task<DemoCatalogLoadResult> LoadAsync(CancellationToken cancellationToken = default);

    Task<DemoCatalogLoadResult> TryAutoLoadOnceAsync(CancellationToken cancellationToken = default);

    Task<DemoCatalogLoadResult> RefreshDemoImagePathsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Static forwarder to DemoCatalogService.MarkLaunchRequest, callable on the interface type
    /// without an instance.
    /// </summary>
    public static void MarkLaunchRequest() => DemoCatalogService.MarkLaunchRequest();
}

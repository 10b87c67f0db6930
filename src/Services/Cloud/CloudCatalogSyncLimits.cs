/*
 * Sets the limits for a full catalog pull: at most 80 pages of 200 products. CanFullyIngest
 * reports whether an item count fits.
 */
namespace IxveRo.Services.Cloud;

/// <summary>
/// Katalog tam çekimde kullanılan sınır sabitleri (80&#215;200 üst sınırı).
/// </summary>
public static class CloudCatalogSyncLimits
{
    public const int ProductPageSize = 200;
    public const int MaxPages = 80;
    public const int DemoProductCount = 210;
    public const int DemoGroupCount = 10;

    public static int PagesNeeded(int itemCount)
    {
        if (itemCount <= 0)
        {
            return 0;
        }

        // Rounds up: 210 items give (210+199)/200 = 2 pages, and 16,001 items give 81 pages, which
        // is over MaxPages.
        return (itemCount + ProductPageSize - 1) / ProductPageSize;
    }

    public static bool CanFullyIngest(int itemCount) => PagesNeeded(itemCount) <= MaxPages;
}

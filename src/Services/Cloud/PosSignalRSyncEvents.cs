/*
 * Two static checks on SignalR traffic. One tells whether a hub event name should start a
 * cloud-to-SQLite REST pull. The other tells whether a debounced sync reason should reload the
 * catalog of an open sales screen.
 */
namespace IxveRo.Services.Cloud;

/// <summary>SignalR bildirimi alındığında hangi yükleme senkronu tetiklenir.</summary>
public static class PosSignalRSyncEvents
{
    /// <summary>Yönetim verisi (bulut → SQLite) için REST çekişi tetikleyen olaylar.</summary>
    public static readonly string[] RestTriggerEvents =
    {
        "ProductsChanged",
        "CatalogChanged",
        "CategoriesChanged",
        "PersonnelChanged",
        "SalesChanged",
        "CustomersChanged",
        "CollectionsChanged",
        "QuickMenuChanged"
    };

    /// <summary>
    /// Exact, case-sensitive match; SaleAcknowledged is not in the list, so it gives false.
    /// </summary>
    public static bool TriggersRestSync(string? eventName) =>
        !string.IsNullOrWhiteSpace(eventName) &&
        Array.IndexOf(RestTriggerEvents, eventName) >= 0;

    /// <summary>Açık satış ekranı otomatik <c>LoadCatalogAsync</c> alacak mı?</summary>
    public static bool RefreshesOpenSalesCatalog(string? reason)
    {
        // Parses the reason strings built by PosSignalRClientService. For example,
        // "signalr:catalog:price" gives true, "signalr:catalog:sales" gives false, and
        // "hub-connected" or any personnel, sales, customers or collections reason gives false.
        if (string.IsNullOrWhiteSpace(reason))
            return false;

        if (reason.StartsWith("signalr:products:", StringComparison.Ordinal))
            return true;
        if (reason.StartsWith("signalr:categories:", StringComparison.Ordinal))
            return true;
        if (reason.StartsWith("signalr:quick-menu:", StringComparison.Ordinal))
            return true;
        if (reason.StartsWith("signalr:catalog:", StringComparison.Ordinal))
        {
            var detail = reason["signalr:catalog:".Length..];
            return detail is not ("personnel" or "sales" or "customers" or "collections");
        }
        if (string.Equals(reason, "signalr:reconnected", StringComparison.Ordinal))
            return true;

        return false;
    }
}

using IxveRo.Services.Cloud;

namespace IxveRo.Services.Gateway;

/// <summary>
/// Bulut iletişimi, yerel satış için ön koşul değildir.
///
/// Bu değer false olmalı. true'ya çekilirse çevrimdışı satış reddedilir.
/// </summary>
public static class GatewayConnectivityPolicy
{
    public const bool LocalSalesRequireCloud = false;

    /// <summary>
    /// Cloud state decides only when the constant is true; as set, local sales are never blocked.
    /// </summary>
    public static bool ShouldBlockLocalSale(bool cloudConnected) =>
        LocalSalesRequireCloud && !cloudConnected;
}

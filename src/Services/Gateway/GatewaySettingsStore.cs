/*
 * Keeps the gateway URL and token in MAUI Preferences, trimmed, with trailing slashes removed from
 * the URL so "/hubs/device" appends cleanly. Empty values mean the device is not paired yet.
 */
using Microsoft.Maui.Storage;

namespace IxveRo.Services.Gateway;

public static class GatewaySettingsStore
{
    public const string UrlKey = "melvotro.gateway.url";
    public const string TokenKey = "melvotro.gateway.token";

    public static string GetUrl() => Preferences.Get(UrlKey, "").Trim().TrimEnd('/');
    public static string GetToken() => Preferences.Get(TokenKey, "").Trim();
    public static void Save(string url, string token)
    {
        Preferences.Set(UrlKey, (url ?? "").Trim().TrimEnd('/'));
        Preferences.Set(TokenKey, (token ?? "").Trim());
    }
}

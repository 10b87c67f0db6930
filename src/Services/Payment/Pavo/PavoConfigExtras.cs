/*
 * Keeps PAVO connection settings and a small JSON side store on a CashRegisterConfig. UseHttps
 * decides the scheme, and ResolvePort, CurrentScheme and DisplayProtocol all derive from it.
 * ApplyScheme writes Port and ConnectionType, so later UseHttps calls read the chosen scheme
 * straight from ConnectionType. Mediator codes and the last transaction date live in
 * AdditionalJson: all reads go through Read, and both JSON setters rewrite the whole string
 * through Write.
 */
using System;
using System.Text.Json;
using IxveRo.Models;

namespace IxveRo.Services.Payment.Pavo;

/// <summary>
/// PAVO bağlantı yardımcıları.
/// HTTPS (4567) varsayılan; Yerel Ağ HTTP (4568).
/// </summary>
public static class PavoConfigExtras
{
    public const string SchemeHttps = "HTTPS / 4567";
    public const string SchemeHttp = "HTTP / 4568";
    public const int HttpsPort = 4567;
    public const int HttpPort = 4568;

    /// <summary>
    /// Shape of AdditionalJson. Only these four properties survive a Read/Write round trip, so any
    /// other keys already in that JSON are dropped by the next setter.
    /// </summary>
    private sealed class ExtraDto
    {
        public string? MediatorNakit { get; set; }
        public string? MediatorKrediKarti { get; set; }
        public string? MediatorYemekKarti { get; set; }
        public string? LastTransactionDate { get; set; }
    }

    public static bool UseHttps(CashRegisterConfig config)
    {
        var conn = config.ConnectionType ?? string.Empty;
        if (conn.Equals(SchemeHttp, StringComparison.OrdinalIgnoreCase)
            || conn.Contains(SchemeHttp, StringComparison.OrdinalIgnoreCase)
            || conn.Contains("Yerel Ağ HTTP", StringComparison.OrdinalIgnoreCase))
            return false;
        if (conn.Equals(SchemeHttps, StringComparison.OrdinalIgnoreCase)
            || conn.Contains(SchemeHttps, StringComparison.OrdinalIgnoreCase)
            || conn.Contains("HTTPS", StringComparison.OrdinalIgnoreCase))
            return true;
        if (config.Port == HttpPort)
            return false;
        if (config.RestServiceUrl != null
            && config.RestServiceUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }

    public static int ResolvePort(CashRegisterConfig config) => UseHttps(config) ? HttpsPort : HttpPort;

    public static string CurrentScheme(CashRegisterConfig config) => UseHttps(config) ? SchemeHttps : SchemeHttp;

    /// <summary>Seçilen şemaya göre portu sabitle: HTTPS=4567, HTTP=4568 (config/port override'a izin verilmez).</summary>
    public static void ApplyScheme(CashRegisterConfig config, bool https)
    {
        config.Port = https ? HttpsPort : HttpPort;
        config.ConnectionType = https ? SchemeHttps : SchemeHttp;
        if (https)
        {
            if (config.RestServiceUrl?.StartsWith("http://", StringComparison.OrdinalIgnoreCase) == true)
                config.RestServiceUrl = null;
        }
        else
        {
            config.RestServiceUrl = null;
        }
    }

    public static string DisplayProtocol(CashRegisterConfig config)
    {
        var https = UseHttps(config);
        var port = ResolvePort(config);
        return https ? $"HTTPS ({port})" : $"HTTP ({port})";
    }

    public static string GetStoredMediator(CashRegisterConfig config, string kind)
    {
        var e = Read(config);
        var stored = kind switch
        {
            "NAKIT" or "Nakit" => e.MediatorNakit,
            "KREDI_KARTI" or "Kredi Kartı" => e.MediatorKrediKarti,
            "YEMEK_KARTI" or "Yemek Kartı" => e.MediatorYemekKarti,
            _ => null
        };
        // Blank or missing values come back as null despite the string return type, so callers
        // such as GetMediator have to test for that.
        return string.IsNullOrWhiteSpace(stored) ? null! : stored.Trim();
    }

    /// <summary>
    /// Ödeme tipine göre PAVO aracı kodu.
    /// Kayıtlı değer yoksa: 1 = Nakit, 2 = Kredi Kartı, 3 = Yemek Kartı.
    /// </summary>
    public static string GetMediator(CashRegisterConfig config, string kind)
    {
        var stored = GetStoredMediator(config, kind);
        if (!string.IsNullOrWhiteSpace(stored))
            return stored;

        // Fallback codes apply when nothing is stored. Each type is matched only by its two exact
        // spellings, and any other kind yields an empty string.
        return kind switch
        {
            "NAKIT" or "Nakit" => "1",
            "KREDI_KARTI" or "Kredi Kartı" => "2",
            "YEMEK_KARTI" or "Yemek Kartı" => "3",
            _ => string.Empty
        };
    }

    public static void SetMediator(CashRegisterConfig config, string kind, string mediatorId)
    {
        var e = Read(config);
        // An unrecognised kind changes nothing, but AdditionalJson is still rewritten in the DTO
        // shape.
        if (kind is "NAKIT" or "Nakit") e.MediatorNakit = mediatorId;
        else if (kind is "KREDI_KARTI" or "Kredi Kartı") e.MediatorKrediKarti = mediatorId;
        else if (kind is "YEMEK_KARTI" or "Yemek Kartı") e.MediatorYemekKarti = mediatorId;
        Write(config, e);
    }

    public static string GetLastTransactionDate(CashRegisterConfig config)
        => Read(config).LastTransactionDate ?? string.Empty;

    public static void SetLastTransactionDate(CashRegisterConfig config, string? value)
    {
        var e = Read(config);
        // A blank value keeps the previous date instead of clearing it.
        e.LastTransactionDate = string.IsNullOrWhiteSpace(value) ? e.LastTransactionDate : value.Trim();
        Write(config, e);
    }

    private static ExtraDto Read(CashRegisterConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.AdditionalJson))
            return new ExtraDto();
        // Malformed JSON is treated like no extras, so the next setter overwrites it.
        try { return JsonSerializer.Deserialize<ExtraDto>(config.AdditionalJson) ?? new ExtraDto(); }
        catch { return new ExtraDto(); }
    }

    private static void Write(CashRegisterConfig config, ExtraDto extras)
        => config.AdditionalJson = JsonSerializer.Serialize(extras);
}

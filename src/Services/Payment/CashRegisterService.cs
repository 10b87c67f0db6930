/*
 * Persists point-of-sale cash register settings in two places: an enabled flag and an active brand
 * in app preferences, and one configuration row per brand in a SQLite table reached through the EF
 * context's raw connection. GetConfigAsync returns a brand's entry from an in-memory cache for up
 * to 30 seconds. Otherwise it reads the row, and it falls back to built-in defaults when no row
 * exists or the read fails. SaveConfigAsync evicts the cache entry, upserts the row keyed by
 * brand, then optionally stores a per-brand secret in secure storage with a preferences fallback.
 * Both database methods first await database initialization.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using IxveRo.Data;
using IxveRo.Models;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxveRo.Services.Payment;

public class CashRegisterService : ICashRegisterService
{
    private const string PrefKeyIsEnabled = "melvotro.pos.is_enabled";
    private const string PrefKeyActiveBrand = "melvotro.pos.active_brand";

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IDatabaseInitializationService _dbInitService;
    private readonly ILogger<CashRegisterService> _logger;
    /// <summary>
    /// Guards _configCache. The lock is held only around dictionary access and never across an
    /// await, so the database read runs unlocked and two concurrent cache misses may both load; the
    /// later write to the dictionary stands.
    /// </summary>
    private readonly object _configCacheGate = new();
    /// <summary>
    /// Maps each brand to the config last read from the database and the UTC time it was read.
    /// GetConfigAsync ignores entries older than 30 seconds and replaces them on the next
    /// successful read. Defaults are never stored here.
    /// </summary>
    private readonly Dictionary<CashRegisterBrand, (DateTime LoadedAtUtc, CashRegisterConfig Config)> _configCache = new();

    public CashRegisterService(
        IServiceScopeFactory scopeFactory,
        IDatabaseInitializationService dbInitService,
        ILogger<CashRegisterService> logger)
    {
        _scopeFactory = scopeFactory;
        _dbInitService = dbInitService;
        _logger = logger;
    }

    /// <summary>
    /// Reads both master keys synchronously and wraps them in an already completed task. The status
    /// text depends only on the enabled flag; no device is contacted.
    /// </summary>
    public Task<CashRegisterMasterSettings> GetMasterSettingsAsync()
    {
        bool isEnabled = Preferences.Default.Get(PrefKeyIsEnabled, false);
        string brandStr = Preferences.Default.Get(PrefKeyActiveBrand, CashRegisterBrand.Hugin.ToString());
        // A stored name that fails to parse falls back to the same default used when the key is
        // absent. This TryParse overload is case-sensitive and also accepts numeric text, so "99"
        // yields an undefined enum value instead of the fallback.
        if (!Enum.TryParse(brandStr, out CashRegisterBrand activeBrand))
        {
            activeBrand = CashRegisterBrand.Hugin;
        }

        string connectionStatus = isEnabled ? "Henüz bağlanmadı" : "Devre Dışı";

        return Task.FromResult(new CashRegisterMasterSettings
        {
            IsEnabled = isEnabled,
            ActiveBrand = activeBrand,
            ConnectionStatusText = connectionStatus
        });
    }

    /// <summary>
    /// The brand is stored by enum name, which is the form GetMasterSettingsAsync parses back.
    /// </summary>
    public Task SaveMasterSettingsAsync(bool isEnabled, CashRegisterBrand activeBrand)
    {
        Preferences.Default.Set(PrefKeyIsEnabled, isEnabled);
        Preferences.Default.Set(PrefKeyActiveBrand, activeBrand.ToString());
        return Task.CompletedTask;
    }

    /// <summary>
    /// Updates only the enabled flag and always reports true. A preference write that throws
    /// propagates rather than returning false.
    /// </summary>
    public async Task<bool> SetEnabledAsync(bool enabled)
    {
        Preferences.Default.Set(PrefKeyIsEnabled, enabled);
        return await Task.FromResult(true);
    }

    /// <summary>
    /// Updates only the active brand, stored by enum name, and always reports true.
    /// </summary>
    public async Task<bool> SetActiveBrandAsync(CashRegisterBrand brand)
    {
        Preferences.Default.Set(PrefKeyActiveBrand, brand.ToString());
        return await Task.FromResult(true);
    }

    /// <summary>
    /// On a cache hit younger than 30 seconds it returns without touching the database. On a miss
    /// it reads the row by brand name, maps nullable columns to defaults, caches the result and
    /// returns it. A missing row or any exception yields GetDefaultConfig instead.
    /// </summary>
    public async Task<CashRegisterConfig> GetConfigAsync(CashRegisterBrand brand)
    {
        lock (_configCacheGate)
        {
            if (_configCache.TryGetValue(brand, out var cached) &&
                DateTime.UtcNow - cached.LoadedAtUtc < TimeSpan.FromSeconds(30))
            {
                return cached.Config;
            }
        }

        // Awaited on every cache miss before any connection is opened.
        await _dbInitService.EnsureInitializedAsync();

        try
        {
            // The scope supplies and disposes the DbContext whose connection is borrowed below.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
            var conn = db.Database.GetDbConnection();
            // Raw ADO.NET commands need an open connection, and they do not open it themselves the
            // way EF queries do.
            if (conn.State != System.Data.ConnectionState.Open)
            {
                await conn.OpenAsync();
            }

            using var cmd = conn.CreateCommand();
            // The column order in this SELECT fixes the ordinals read below: 0 is Brand through 10
            // UpdatedAt, then 11 to 17 for the later fields. Adding or reordering columns means
            // shifting every index.
            cmd.CommandText = @"SELECT ""Brand"", ""DeviceName"", ""IpAddress"", ""Port"", ""ConnectionType"", ""TerminalId"", ""MerchantId"", ""RestServiceUrl"", ""TimeoutSeconds"", ""AdditionalJson"", ""UpdatedAt"", ""MaliSicilNo"", ""SoftwareId"", ""HardwareId"", ""SerialNo"", ""IsPaired"", ""LastPairedAt"", ""LastStatusMessage"" 
                                FROM ""CashRegisterConfigs"" WHERE ""Brand"" = @brand LIMIT 1;";
            var p1 = cmd.CreateParameter();
            p1.ParameterName = "@brand";
            // Brand is matched by enum name, the same text SaveConfigAsync writes.
            p1.Value = brand.ToString();
            cmd.Parameters.Add(p1);

            using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                // Brand comes from the argument, not column 0. Null columns map to defaults: an
                // empty device name, port 0, a fixed connection type text, a 30-second timeout and
                // the current UTC time for UpdatedAt. A non-null UpdatedAt that DateTime.Parse
                // rejects throws, and the catch turns that into a logged error and the brand
                // defaults.
                var loadedConfig = new CashRegisterConfig
                {
                    Brand = brand,
                    DeviceName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                    IpAddress = reader.IsDBNull(2) ? null : reader.GetString(2),
                    Port = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                    ConnectionType = reader.IsDBNull(4) ? "Ethernet (TCP/IP)" : reader.GetString(4),
                    TerminalId = reader.IsDBNull(5) ? null : reader.GetString(5),
                    MerchantId = reader.IsDBNull(6) ? null : reader.GetString(6),
                    RestServiceUrl = reader.IsDBNull(7) ? null : reader.GetString(7),
                    TimeoutSeconds = reader.IsDBNull(8) ? 30 : reader.GetInt32(8),
                    AdditionalJson = reader.IsDBNull(9) ? null : reader.GetString(9),
                    UpdatedAt = reader.IsDBNull(10) ? DateTime.UtcNow : DateTime.Parse(reader.GetString(10))
                };

                // Each later column is read only when the reader exposes that ordinal and the
                // value is not null. Otherwise the property keeps whatever CashRegisterConfig
                // initializes it to.
                if (reader.FieldCount > 11 && !reader.IsDBNull(11))
                {
                    loadedConfig.MaliSicilNo = reader.GetString(11);
                }

                if (reader.FieldCount > 12 && !reader.IsDBNull(12))
                {
                    loadedConfig.SoftwareId = reader.GetString(12);
                }

                if (reader.FieldCount > 13 && !reader.IsDBNull(13))
                {
                    loadedConfig.HardwareId = reader.GetString(13);
                }

                if (reader.FieldCount > 14 && !reader.IsDBNull(14))
                {
                    loadedConfig.SerialNo = reader.GetString(14);
                }

                if (reader.FieldCount > 15 && !reader.IsDBNull(15))
                {
                    // Stored as an integer, so any nonzero value means paired, which matches the
                    // 1/0 that SaveConfigAsync writes.
                    loadedConfig.IsPaired = reader.GetInt32(15) != 0;
                }

                // Unlike UpdatedAt, an unparsable LastPairedAt is skipped silently and does not
                // fail the whole read.
                if (reader.FieldCount > 16 && !reader.IsDBNull(16) && DateTime.TryParse(reader.GetString(16), out DateTime lastPaired))
                {
                    loadedConfig.LastPairedAt = lastPaired;
                }

                if (reader.FieldCount > 17 && !reader.IsDBNull(17))
                {
                    loadedConfig.LastStatusMessage = reader.GetString(17);
                }

                // Only rows that were read successfully reach the cache.
                lock (_configCacheGate)
                {
                    _configCache[brand] = (DateTime.UtcNow, loadedConfig);
                }

                return loadedConfig;
            }
        }
        catch (Exception ex)
        {
            // The error is logged and swallowed, so the caller receives defaults and cannot tell a
            // failed read from a missing row.
            _logger.LogError(ex, "{Brand} yazarkasa ayarları SQLite'tan okunurken hata oluştu.", brand);
        }

        // Reached when no row matches the brand or the read failed. Defaults are built fresh on
        // each call and never cached.
        return GetDefaultConfig(brand);
    }

    /// <summary>
    /// The ON CONFLICT clause on Brand makes a second save for the same brand overwrite every
    /// column instead of adding a row. Unlike GetConfigAsync, failures here are logged and then
    /// rethrown.
    /// </summary>
    public async Task SaveConfigAsync(CashRegisterConfig config, string? sensitiveSecret = null)
    {
        await _dbInitService.EnsureInitializedAsync();

        lock (_configCacheGate)
        {
            // Evicting before the write makes the next GetConfigAsync reread the row instead of
            // returning an entry up to 30 seconds old.
            _configCache.Remove(config.Brand);
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
            var conn = db.Database.GetDbConnection();
            if (conn.State != System.Data.ConnectionState.Open)
            {
                await conn.OpenAsync();
            }

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                INSERT INTO ""CashRegisterConfigs"" (""Brand"", ""DeviceName"", ""IpAddress"", ""Port"", ""ConnectionType"", ""TerminalId"", ""MerchantId"", ""RestServiceUrl"", ""TimeoutSeconds"", ""MaliSicilNo"", ""SoftwareId"", ""HardwareId"", ""SerialNo"", ""IsPaired"", ""LastPairedAt"", ""LastStatusMessage"", ""AdditionalJson"", ""UpdatedAt"")
                VALUES (@brand, @devName, @ip, @port, @connType, @termId, @merchId, @restUrl, @timeout, @maliSicil, @softId, @hwId, @serial, @isPaired, @lastPaired, @lastStatus, @addJson, @updatedAt)
                ON CONFLICT(""Brand"") DO UPDATE SET
                    ""DeviceName"" = excluded.""DeviceName"",
                    ""IpAddress"" = excluded.""IpAddress"",
                    ""Port"" = excluded.""Port"",
                    ""ConnectionType"" = excluded.""ConnectionType"",
                    ""TerminalId"" = excluded.""TerminalId"",
                    ""MerchantId"" = excluded.""MerchantId"",
                    ""RestServiceUrl"" = excluded.""RestServiceUrl"",
                    ""TimeoutSeconds"" = excluded.""TimeoutSeconds"",
                    ""MaliSicilNo"" = excluded.""MaliSicilNo"",
                    ""SoftwareId"" = excluded.""SoftwareId"",
                    ""HardwareId"" = excluded.""HardwareId"",
                    ""SerialNo"" = excluded.""SerialNo"",
                    ""IsPaired"" = excluded.""IsPaired"",
                    ""LastPairedAt"" = excluded.""LastPairedAt"",
                    ""LastStatusMessage"" = excluded.""LastStatusMessage"",
                    ""AdditionalJson"" = excluded.""AdditionalJson"",
                    ""UpdatedAt"" = excluded.""UpdatedAt"";";

            AddParam(cmd, "@brand", config.Brand.ToString());
            AddParam(cmd, "@devName", config.DeviceName);
            // Optional strings are sent as DBNull.Value when null so the column stores SQL NULL,
            // which GetConfigAsync maps back to null.
            AddParam(cmd, "@ip", (object?)config.IpAddress ?? DBNull.Value);
            AddParam(cmd, "@port", config.Port);
            AddParam(cmd, "@connType", config.ConnectionType);
            AddParam(cmd, "@termId", (object?)config.TerminalId ?? DBNull.Value);
            AddParam(cmd, "@merchId", (object?)config.MerchantId ?? DBNull.Value);
            AddParam(cmd, "@restUrl", (object?)config.RestServiceUrl ?? DBNull.Value);
            // Non-positive timeouts are normalized: 0 or -5 is stored as 30, while 45 is stored
            // unchanged.
            AddParam(cmd, "@timeout", config.TimeoutSeconds > 0 ? config.TimeoutSeconds : 30);
            AddParam(cmd, "@maliSicil", (object?)config.MaliSicilNo ?? DBNull.Value);
            AddParam(cmd, "@softId", (object?)config.SoftwareId ?? DBNull.Value);
            AddParam(cmd, "@hwId", (object?)config.HardwareId ?? DBNull.Value);
            AddParam(cmd, "@serial", (object?)config.SerialNo ?? DBNull.Value);
            AddParam(cmd, "@isPaired", config.IsPaired ? 1 : 0);
            // Written as a round-trip "o" string, which the DateTime parsing in GetConfigAsync
            // reads back.
            AddParam(cmd, "@lastPaired", config.LastPairedAt.HasValue ? config.LastPairedAt.Value.ToString("o") : (object)DBNull.Value);
            AddParam(cmd, "@lastStatus", (object?)config.LastStatusMessage ?? DBNull.Value);
            AddParam(cmd, "@addJson", (object?)config.AdditionalJson ?? DBNull.Value);
            // UpdatedAt is always the save time in UTC; any UpdatedAt value set on config is
            // ignored.
            AddParam(cmd, "@updatedAt", DateTime.UtcNow.ToString("o"));

            await cmd.ExecuteNonQueryAsync();

            // A null secret leaves the stored secret untouched, while an empty or whitespace
            // secret clears it. The secret is written only after the upsert succeeds, so a failed
            // database write stores no secret.
            if (sensitiveSecret is not null)
            {
                await SaveSensitiveSecretAsync(config.Brand, sensitiveSecret);
            }

            return;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Brand} yazarkasa ayarları kaydedilirken hata oluştu.", config.Brand);
            throw;
        }
    }

    /// <summary>
    /// If secure storage throws, the value is read from the preferences key that
    /// SaveSensitiveSecretAsync writes when secure storage fails.
    /// </summary>
    public async Task<string?> GetSensitiveSecretAsync(CashRegisterBrand brand)
    {
        try
        {
            return await SecureStorage.Default.GetAsync($"melvotro.pos.secret.{brand}");
        }
        catch
        {
            return Preferences.Default.Get($"melvotro.pos.secret.{brand}", (string?)null);
        }
    }

    /// <summary>
    /// Stores the trimmed secret, or removes it when blank. If secure storage throws, the trimmed
    /// value, possibly empty, is written to preferences under the same key instead.
    /// </summary>
    private async Task SaveSensitiveSecretAsync(CashRegisterBrand brand, string secret)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(secret))
            {
                await SecureStorage.Default.SetAsync($"melvotro.pos.secret.{brand}", secret.Trim());
            }
            else
            {
                SecureStorage.Default.Remove($"melvotro.pos.secret.{brand}");
            }
        }
        catch
        {
            Preferences.Default.Set($"melvotro.pos.secret.{brand}", secret?.Trim() ?? string.Empty);
        }
    }

    /// <summary>
    /// The provider infers the parameter type from the value, so callers pass DBNull.Value rather
    /// than null for a missing value.
    /// </summary>
    private static void AddParam(System.Data.Common.DbCommand cmd, string name, object? value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }

    /// <summary>
    /// Supplies per-brand values used when no row exists; a brand not listed gets a config with
    /// only Brand set. One brand's HardwareId is resolved at call time rather than being a fixed
    /// value.
    /// </summary>
    private static CashRegisterConfig GetDefaultConfig(CashRegisterBrand brand)
    {
        return brand switch
        {
            CashRegisterBrand.Hugin => new CashRegisterConfig
            {
                Brand = CashRegisterBrand.Hugin,
                DeviceName = "Hugin FP-300 / VX675 / S1",
                ConnectionType = "Yerel Ağ / HTTPS REST",
                IpAddress = "192.168.1.100",
                Port = 4443,
                TerminalId = "0001",
                HardwareId = IxveRo.Services.Payment.Hugin.HuginPcLinkHardwareId.ResolveOrCreate(null),
                TimeoutSeconds = 90
            },
            CashRegisterBrand.Pavo => new CashRegisterConfig
            {
                Brand = CashRegisterBrand.Pavo,
                DeviceName = "PAVO POS Terminali",
                ConnectionType = Pavo.PavoConfigExtras.SchemeHttps,
                IpAddress = "192.168.1.105",
                Port = Pavo.PavoConfigExtras.HttpsPort,
                SoftwareId = "dev",
                TimeoutSeconds = 30
            },
            CashRegisterBrand.ProPay => new CashRegisterConfig
            {
                Brand = CashRegisterBrand.ProPay,
                DeviceName = "IxveRo",
                ConnectionType = "WebSocket (WSS)",
                IpAddress = "192.168.1.110",
                Port = 3001,
                TimeoutSeconds = 30
            },
            CashRegisterBrand.Odeal => new CashRegisterConfig
            {
                Brand = CashRegisterBrand.Odeal,
                DeviceName = "Ödeal POS / Cepte Şipşak",
                ConnectionType = "Ödeal Bulut API",
                RestServiceUrl = "https://api.odeal.com",
                Port = 443,
                TerminalId = "ODEAL-TERM",
                MerchantId = "ODEAL-ORG",
                TimeoutSeconds = 30
            },
            _ => new CashRegisterConfig { Brand = brand }
        };
    }
}

/*
 * Returns a hardware id in a fixed order: a non-blank caller value, trimmed; otherwise the value
 * saved in Preferences; otherwise a new id, which is saved so later calls return it.
 */
using System;
using Microsoft.Maui.Storage;

namespace IxveRo.Services.Payment.Hugin;

/// <summary>
/// PC Link: Her kurulumda bağımsız hardwareId. Boşsa <see cref="Preferences"/> deki kalıcı UUID.
/// </summary>
public static class HuginPcLinkHardwareId
{
    private const string PrefKeyHuginHwId = "melvotro.pos.hugin.hardware_id";

    public static string ResolveOrCreate(string? existing)
    {
        if (!string.IsNullOrWhiteSpace(existing))
            return existing.Trim();

        var saved = Preferences.Default.Get(PrefKeyHuginHwId, string.Empty);
        if (!string.IsNullOrWhiteSpace(saved))
            return saved.Trim();

        // The "N" format gives 32 hex digits with no hyphens. The first 12 are upper-cased and
        // prefixed, so ids are 25 characters long.
        var id = "MELVOTRO-POS-" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
        Preferences.Default.Set(PrefKeyHuginHwId, id);
        return id;
    }
}

namespace IxveRo.Services.Cloud;

/// <summary>
/// PelvaZa API anahtarı değiştiğinde yerel veritabanı sıfırlanmalı mı?
/// </summary>
public static class ApiKeyChangePolicy
{
    /// <summary>
    /// Önceki anahtar boş değilse ve yeni anahtar farklıysa — eski firma verisi temizlenmeli.
    /// İlk kez bağlanma (boş &#8594; anahtar) sıfırlama gerektirmez.
    /// </summary>
    public static bool RequiresLocalFirmReset(string? previousApiKey, string? newApiKey)
    {
        // Both keys are trimmed first, so a change in surrounding whitespace alone never triggers
        // a reset.
        var prev = (previousApiKey ?? "").Trim();
        var next = (newApiKey ?? "").Trim();
        if (prev.Length == 0)
        {
            return false;
        }

        // The comparison is ordinal, so a key that differs only in letter case counts as a
        // different key. Clearing a key (previous set, new empty) also returns true.
        return !string.Equals(prev, next, StringComparison.Ordinal);
    }
}

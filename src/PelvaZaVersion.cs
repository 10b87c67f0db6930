/*
 * Reads install version strings from AssemblyMetadata attributes embedded in the assembly and
 * formats one for display. Display picks ReleaseTag on Android or WindowsVersion elsewhere,
 * normalizes it, and falls back to the app version string when the result is "—".
 */
using System.Linq;
using System.Reflection;

namespace IxveRo;

/// <summary>Kurulum sürümü; derlemeye gömülen AssemblyMetadata değerlerinden okunur.</summary>
public static class PelvaZaVersion
{
  public const string ReleaseTagMetadataKey = "PelvaZaReleaseTag";
  public const string WindowsVersionMetadataKey = "PelvaZaWindowsVersion";

  /// <summary>
  /// A missing key or null value yields an empty string, which Normalize turns into "—".
  /// </summary>
  public static string ReleaseTag =>
    typeof(PelvaZaVersion).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
      .FirstOrDefault(a => a.Key == ReleaseTagMetadataKey)?.Value?.Trim() ?? string.Empty;

  public static string WindowsVersion =>
    typeof(PelvaZaVersion).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
      .FirstOrDefault(a => a.Key == WindowsVersionMetadataKey)?.Value?.Trim() ?? string.Empty;

  /// <summary>Ekranda gösterilen kurulum sürümü — Android'de ReleaseTag, diğer platformlarda WindowsVersion;
  /// bulunamazsa uygulamanın sürüm bilgisi kullanılır.</summary>
  public static string Display
  {
    get
    {
      // Any exception from the platform or app info lookups returns "—".
      try
      {
        if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.Android)
        {
          var android = Normalize(ReleaseTag);
          if (android != "—") return android;
        }
        else
        {
          var windows = Normalize(WindowsVersion);
          if (windows != "—") return windows;
        }

        return Normalize(Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString);
      }
      catch { return "—"; }
    }
  }

  /// <summary>Baştaki 'v' kaldırılır ve değer 'V' önekiyle döndürülür; boşsa '—'.</summary>
  public static string Normalize(string raw)
  {
    if (string.IsNullOrWhiteSpace(raw)) return "—";
    var t = raw.Trim();
    // Strips one leading v or V, so "v12" becomes "12".
    if (t.StartsWith("v", StringComparison.OrdinalIgnoreCase)) t = t[1..].Trim();
    if (string.IsNullOrWhiteSpace(t)) return "—";
    // A positive integer is re-emitted from its parsed value, so "007" becomes "V7", while "0" or
    // "1.2.3" fall through to "V0" and "V1.2.3".
    if (int.TryParse(t, out var number) && number > 0)
      return $"V{number}";
    return $"V{t}";
  }
}

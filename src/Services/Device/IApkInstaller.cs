namespace IxveRo.Services.Device;

/// <summary>İndirilen güncelleme paketini kurar.</summary>
public interface IApkInstaller
{
    string LastError { get; }

    Task<bool> InstallApkAsync(string apkPath);
}

/// <summary>APK kurulumu olmayan platformlar için: her kurulum başarısız döner.</summary>
public sealed class NullApkInstaller : IApkInstaller
{
    public string LastError { get; private set; } = string.Empty;

    public Task<bool> InstallApkAsync(string apkPath)
    {
        LastError = "Bu cihazda APK kurulumu desteklenmiyor.";
        return Task.FromResult(false);
    }
}

/*
 * Declares the one call that leaves the app and says how it ended.
 */
namespace IxveRo.Services.Device;

/// <summary>Uygulamadan çıkış.</summary>
public interface ITabletExitService
{
    Task<AppExitResult> ExitAppAsync();
}

public enum AppExitResult
{
    Exited,
    AwaitingHomeChange,
    Failed
}

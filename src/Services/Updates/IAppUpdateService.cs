/*
 * Contract for checking for an app update, optionally forcing a fresh check, and for downloading
 * and installing a version with progress and status callbacks.
 */
namespace IxveRo.Services.Updates
{
    public interface IAppUpdateService
    {
        Task<UpdateCheckResult> CheckForUpdateAsync(bool forceRefresh = false);

        Task<bool> DownloadAndInstallAsync(
            AppVersionDto versionInfo,
            IProgress<int>? progress = null,
            Action<string>? statusCallback = null);
    }
}

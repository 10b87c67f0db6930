/*
 * Outcome of one update check: the installed version, any newer server version, and error text
 * with a failure kind when the query did not succeed.
 */
namespace IxveRo.Services.Updates
{
    public class UpdateCheckResult
    {
        public bool HasUpdate { get; set; }

        public string CurrentVersion { get; set; } = string.Empty;

        public long CurrentVersionCode { get; set; }

        public AppVersionDto? VersionInfo { get; set; }

        public string ErrorMessage { get; set; } = string.Empty;

        public UpdateCheckFailure Failure { get; set; }

        /// <summary>
        /// Requires both no failure kind and blank error text; CheckForUpdateAsync caches a result
        /// only when this holds.
        /// </summary>
        public bool IsSuccessfulQuery => Failure == UpdateCheckFailure.None &&
                                         string.IsNullOrWhiteSpace(ErrorMessage);
    }
}

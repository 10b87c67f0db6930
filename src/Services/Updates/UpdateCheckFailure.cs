namespace IxveRo.Services.Updates
{
    /// <summary>
    /// Why a check failed; None must stay the default value, UpdateCheckResult treats it as success.
    /// </summary>
    public enum UpdateCheckFailure
    {
        None = 0,
        ApiError,
        NoInternet,
        Timeout
    }
}

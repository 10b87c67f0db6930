namespace IxveRo.Services.Cloud;

/// <summary>Bulut arka plan servisleri tek başlatmayı garanti eder.</summary>
public static class HostedServiceStartGate
{
    /// <summary>
    /// Atomically moves the flag from 0 to 1; only the first caller gets true, and later or
    /// concurrent callers get false until the flag is reset to 0.
    /// </summary>
    public static bool TryEnter(ref int startedFlag)
    {
        return Interlocked.CompareExchange(ref startedFlag, 1, 0) == 0;
    }
}

namespace IxveRo.Services.Cloud;

/// <summary>
/// Result of one cloud API call. Offline means the server could not be reached (network error or
/// timeout); callers then leave their rows untouched and retry on the next cycle.
/// </summary>
public sealed class OmniApiCallResult<T>
{
    public bool Ok { get; init; }
    public bool Offline { get; init; }
    public string? Error { get; init; }
    public string? Code { get; init; }
    public T? Value { get; init; }

    public static OmniApiCallResult<T> Success(T? value) => new() { Ok = true, Value = value };

    public static OmniApiCallResult<T> Fail(string error, string? code = null) => new() { Error = error, Code = code };

    public static OmniApiCallResult<T> Unreachable(string error) => new() { Offline = true, Error = error };
}

namespace IxveRo.Services.Gemini;

/// <summary>
/// One bubble of the assistant chat. IsStreaming stays true while transcript chunks are still
/// being appended to Text.
/// </summary>
public class LiveChatMessage
{
    public bool IsUser { get; set; }
    public string Text { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public bool IsStreaming { get; set; }
}

public enum MicPermissionState
{
    Ready,
    PermissionNeeded,
    Error
}

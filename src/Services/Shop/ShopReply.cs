/*
 * Result object for shop operations, with factory methods for success, failure, confirmation and
 * choice replies.
 */
namespace IxveRo.Services.Shop;

public sealed class ShopReply
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public bool NeedsConfirmation { get; init; }
    public bool NeedsChoice { get; init; }

    public static ShopReply Ok(string message) => new() { Success = true, Message = message };
    public static ShopReply Fail(string message) => new() { Message = message };
    /// <summary>
    /// Confirm and Choice also set Success true, so callers must check the flags before treating a
    /// reply as finished.
    /// </summary>
    public static ShopReply Confirm(string message) => new()
    {
        Success = true,
        NeedsConfirmation = true,
        Message = message,
    };

    public static ShopReply Choice(string message) => new()
    {
        Success = true,
        NeedsChoice = true,
        Message = message,
    };
}

namespace IxveRo.Services.Help;

/// <summary>
/// An ID-addressable, multi-step procedure with the trigger phrases that
/// point to it.
/// </summary>
public sealed record GuideProcedure(
    string Id,
    string Title,
    string[] Triggers,
    string[] Steps);

namespace IxveRo.Services.Help;

/// <summary>
/// One how-to topic inside the guide, made up of a list of sections.
/// </summary>
public sealed record GuideTopic(
    string Id,
    string Title,
    string Subtitle,
    string IconKey,
    string Accent,
    string Lead,
    GuideSection[] Sections);

/// <summary>
/// One header block inside a topic, with its steps, a screenshot label and
/// caption, and optional red and blue callouts.
/// </summary>
public sealed record GuideSection(
    string? Title = null,
    string? Media = null,
    string? Intro = null,
    string[]? Steps = null,
    string? CalloutRed = null,
    string? CalloutBlue = null);

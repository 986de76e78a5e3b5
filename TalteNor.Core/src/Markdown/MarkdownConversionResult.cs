/*
 * Bundles the original text, produced Markdown and notices, plus whether AI was used and which
 * model.
 */
namespace TalteNor.Core.Markdown;

public sealed record MarkdownConversionResult(
    string OriginalText,
    string Markdown,
    IReadOnlyList<MarkdownNotice> Notices,
    bool UsedAi = false,
    string? ModelName = null)
{
    public MarkdownAiFailure AiFailure { get; init; }

    /// <summary>
    /// Stays null unless an object initializer sets it.
    /// </summary>
    public int? AiHttpStatusCode { get; init; }

    public MarkdownConversionMode ConversionMode { get; init; }

    public MarkdownStatistics? Statistics { get; init; }
}

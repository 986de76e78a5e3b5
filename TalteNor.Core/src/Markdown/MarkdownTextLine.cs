/*
 * Describes one line of text with its position, size and estimated font size, which defaults to 0.
 */
namespace TalteNor.Core.Markdown;

public sealed record MarkdownTextLine(
    string Text,
    double X,
    double Y,
    double Width,
    double Height,
    double EstimatedFontSize = 0);

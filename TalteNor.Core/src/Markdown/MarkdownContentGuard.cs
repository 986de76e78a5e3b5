/*
 * Decides whether rewritten Markdown still carries the same content as a source document.
 * PreservesMarkdownContent runs three checks in order and returns false at the first difference.
 * PreservesContent first converts raw input with MarkdownConverter, then runs the same checks.
 */
using System.Text.RegularExpressions;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace TalteNor.Core.Markdown;

public static partial class MarkdownContentGuard
{
    public static bool PreservesContent(string original, string candidate)
    {
        var originalMarkdown = MarkdownConverter.Convert(original, null).Markdown;
        return PreservesMarkdownContent(originalMarkdown, candidate);
    }

    public static bool PreservesMarkdownContent(string originalMarkdown, string candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate) && !string.IsNullOrWhiteSpace(originalMarkdown))
        {
            return false;
        }

        // The plain text, with each whitespace run collapsed to one space, must match exactly, so
        // only layout and markup may change.
        if (!string.Equals(
            CanonicalVisibleText(originalMarkdown),
            CanonicalVisibleText(candidate),
            StringComparison.Ordinal))
        {
            return false;
        }

        // Every non-empty link URL in the candidate must appear in the original, but a dropped or
        // repeated link passes this check.
        var originalLinks = MarkdownPreview.Parse(originalMarkdown).Descendants<LinkInline>()
            .Select(link => link.Url).Where(url => !string.IsNullOrEmpty(url)).ToHashSet(StringComparer.Ordinal);
        foreach (var link in MarkdownPreview.Parse(candidate).Descendants<LinkInline>())
        {
            if (!string.IsNullOrEmpty(link.Url) && !originalLinks.Contains(link.Url))
            {
                return false;
            }
        }

        // Ordered list numbers must keep the same sequence: 1. a, 2. b against 1. a, 1. b fails.
        var originalMarkers = OrderedMarkerRegex().Matches(originalMarkdown)
            .Select(match => match.Groups[1].Value).ToArray();
        var candidateMarkers = OrderedMarkerRegex().Matches(candidate)
            .Select(match => match.Groups[1].Value).ToArray();
        if (!originalMarkers.SequenceEqual(candidateMarkers, StringComparer.Ordinal))
        {
            return false;
        }

        return true;
    }

    private static string CanonicalVisibleText(string markdown) =>
        WhitespaceRegex().Replace(MarkdownPreview.ToPlainText(markdown).Trim(), " ");

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    [GeneratedRegex(@"(?m)^\s*(\d{1,9})[.)]\s+")]
    private static partial Regex OrderedMarkerRegex();
}

/*
 * Splits announcement text into plain and link segments. The regex finds http and https runs,
 * TrimPunctuation drops trailing punctuation and unbalanced closing brackets, and only candidates
 * accepted by IsSafeBrowserLink become links; rejected ones stay inside the surrounding plain
 * text.
 */
using System.Text.RegularExpressions;

namespace TalteNor.Core.Announcements;

public sealed record AnnouncementTextSegment(string Text, Uri? Link);

public static partial class AnnouncementTextLinks
{
    public static bool IsSafeBrowserLink(Uri? link)
        => link is { IsAbsoluteUri: true } &&
           AnnouncementFeedCodec.TrySafeLink(link.AbsoluteUri, out _, true);

    public static IReadOnlyList<AnnouncementTextSegment> Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Empty text gives no segments; null throws.
        if (text.Length == 0)
        {
            return [];
        }
        var segments = new List<AnnouncementTextSegment>();
        int position = 0;
        foreach (Match match in UrlPattern().Matches(text))
        {
            string value = TrimPunctuation(match.Value);
            if (!Uri.TryCreate(value, UriKind.Absolute, out var link) ||
                !IsSafeBrowserLink(link))
            {
                continue;
            }
            if (match.Index > position)
            {
                segments.Add(new AnnouncementTextSegment(text[position..match.Index], null));
            }
            segments.Add(new AnnouncementTextSegment(value, link));
            // The cursor moves past the trimmed value only, so the trimmed punctuation starts the
            // next plain segment.
            position = match.Index + value.Length;
        }
        if (position < text.Length)
        {
            segments.Add(new AnnouncementTextSegment(text[position..], null));
        }
        return segments;
    }

    /// <summary>
    /// Bracket balance is counted over the whole value, and a closing bracket is stripped only
    /// while that kind is unbalanced. For example, a value ending in "(b))." has round at -1, so
    /// "." and one ")" are removed and "(b)" is kept.
    /// </summary>
    private static string TrimPunctuation(string value)
    {
        int end = value.Length;
        int round = 0, square = 0, curly = 0;
        foreach (char character in value)
        {
            switch (character)
            {
                case '(': round++; break;
                case ')': round--; break;
                case '[': square++; break;
                case ']': square--; break;
                case '{': curly++; break;
                case '}': curly--; break;
            }
        }
        while (end > 0)
        {
            char character = value[end - 1];
            if (".,;:!?，。；：！？、。）》】」』”’".IndexOf(character) >= 0)
            {
                end--;
            }
            else if (character == ')' && round < 0)
            {
                round++;
                end--;
            }
            else if (character == ']' && square < 0)
            {
                square++;
                end--;
            }
            else if (character == '}' && curly < 0)
            {
                curly++;
                end--;
            }
            else
            {
                break;
            }
        }
        return value[..end];
    }

    [GeneratedRegex(
        "https?://[^\\s<>\\\"'\\u0000-\\u001f，。；：！？、（）《》【】「」『』“”‘’]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex UrlPattern();
}

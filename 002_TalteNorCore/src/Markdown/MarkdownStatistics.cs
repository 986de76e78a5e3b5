namespace TalteNor.Core.Markdown;

public sealed record MarkdownStatistics(
    int Characters,
    int Lines,
    int Headings,
    int ListItems,
    int TableRows,
    int CodeBlocks)
{
    public static MarkdownStatistics Compute(string markdown)
    {
        int lines = 0, headings = 0, listItems = 0, tableRows = 0, fences = 0;
        var inCode = false;
        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimStart();
            if (line.Length == 0)
            {
                continue;
            }

            lines++;
            if (line.StartsWith("```", StringComparison.Ordinal) || line.StartsWith("~~~", StringComparison.Ordinal))
            {
                inCode = !inCode;
                if (inCode) fences++;
                continue;
            }

            if (inCode) continue;
            if (line.StartsWith('#')) headings++;
            else if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal) || line.StartsWith("+ ", StringComparison.Ordinal) || (line.IndexOf(". ", StringComparison.Ordinal) is > 0 and var dot && line[..dot].All(char.IsAsciiDigit))) listItems++;
            else if (line.StartsWith('|')) tableRows++;
        }

        return new(markdown.Length, lines, headings, listItems, tableRows, fences);
    }
}

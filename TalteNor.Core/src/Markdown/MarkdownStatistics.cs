/*
 * Counts a Markdown text's characters and non-blank lines, plus the headings, list items, table
 * rows and code blocks in the syntax tree from MarkdownPreview.Parse. Math blocks are excluded
 * because Markdig models them as code blocks.
 */
using Markdig.Extensions.Mathematics;
using Markdig.Extensions.Tables;
using Markdig.Syntax;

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
        var document = MarkdownPreview.Parse(markdown);
        // Line endings are normalized first, so "a\r\n\r\nb" counts as 2 lines.
        return new(
            markdown.Length,
            markdown.Replace("\r\n", "\n").Split('\n').Count(line => !string.IsNullOrWhiteSpace(line)),
            document.Descendants<HeadingBlock>().Count(),
            document.Descendants<ListItemBlock>().Count(),
            document.Descendants<TableRow>().Count(),
            document.Descendants<CodeBlock>().Count(block => block is not MathBlock));
    }
}

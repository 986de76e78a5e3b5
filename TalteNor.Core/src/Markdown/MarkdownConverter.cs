/*
 * Converts OCR-recognized text into a Markdown source string, adding structure only where the text
 * or layout supports it. Convert sends tab-aligned tables to ConvertTsv. Without layout boxes, it
 * returns text that already looks like Markdown unchanged. Otherwise it walks the lines, copying
 * fenced code and $$ math verbatim and turning other lines into headings, bullets or code blocks,
 * or escaping them. Optional layout boxes supply font sizes and positions: BuildLayout merges
 * boxes on one visual row, and per-text geometry confirms middle-dot lists. ConvertTsv falls back
 * to Convert after replacing tabs with spaces, so that text no longer passes the TSV test and the
 * two do not loop.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace TalteNor.Core.Markdown;

/// <summary>从 OCR 行框架保守恢复 Markdown 源码字符串。</summary>
public static partial class MarkdownConverter
{
    /// <summary>转换识别文本，并仅在显式材料存在时添加结构提示。</summary>
    public static MarkdownConversionResult Convert(
        string text,
        IReadOnlyList<MarkdownTextLine>? lines = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(text);
        cancellationToken.ThrowIfCancellationRequested();

        // CRLF and lone CR both become '\n' before splitting. A trailing newline yields a final
        // empty element, which AppendLine keeps, so "a\n" comes back as "a\n".
        var sourceLines = NormalizeNewlines(text).Split('\n');
        // Runs before the authored-Markdown and layout checks, so a fully tab-aligned table is
        // always converted even when layout boxes are supplied.
        if (LooksLikeTsv(sourceLines))
            return ConvertTsv(text, cancellationToken);

        // Only without layout boxes: a single line with block, fence, table or inline Markdown
        // makes the whole text pass through unchanged with no notices, so existing Markdown is not
        // escaped.
        if (lines is null && sourceLines.Any(IsAuthoredMarkdown))
        {
            return new(text, text, [], false);
        }

        var layoutLines = BuildLayout(lines, cancellationToken);
        var validLines = ValidLayout(lines).ToArray();
        // The median font size of the raw boxes is the body size; with no boxes it is 0, which
        // disables heading detection below.
        var bodySize = Median(validLines.Select(FontSize));
        // Merged rows and single boxes are both tested, so a heading split across boxes still
        // matches. With body size 12 the threshold is 16.8. Identical texts are grouped so
        // ToDictionary cannot throw on duplicate keys, and each key keeps its largest size.
        var headingLines = layoutLines.Concat(validLines)
            .Where(line => bodySize > 0 && FontSize(line) >= bodySize * 1.4 && IsHeadingCandidate(line.Text))
            .GroupBy(line => CollapseWhitespace(line.Text))
            .ToDictionary(group => group.Key, group => group.Max(FontSize));
        // Only texts that occur once keep geometry, because a repeated text could not be tied to
        // one box; IsMiddleDotList then cannot confirm such a line when geometry exists.
        var listGeometry = validLines
            .GroupBy(line => CollapseWhitespace(line.Text))
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single());
        var inferredStructure = false;
        var output = new StringBuilder(text.Length + sourceLines.Length * 4);
        // openFence holds the opening marker while inside a fenced block; displayMath flips on
        // each bare $$ line.
        string? openFence = null;
        var displayMath = false;

        for (var index = 0; index < sourceLines.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var raw = sourceLines[index];
            var trimmed = raw.TrimStart();

            // $$ is recognized only outside a fence, and while math is open every line, including
            // fence-like ones, is copied as is.
            if (openFence is null && trimmed.TrimEnd() == "$$")
            {
                displayMath = !displayMath;
                AppendLine(output, raw, index, sourceLines.Length);
                continue;
            }
            if (displayMath)
            {
                AppendLine(output, raw, index, sourceLines.Length);
                continue;
            }

            var fence = FenceRegex().Match(trimmed);
            if (fence.Success)
            {
                var marker = fence.Groups[1].Value;
                // A fence closes only with the same character and at least the same length: a
                // block opened by four backticks is not closed by three, and ~~~ never closes a
                // backtick fence.
                if (openFence is null)
                    openFence = marker;
                else if (marker[0] == openFence[0] && marker.Length >= openFence.Length)
                    openFence = null;
                AppendLine(output, raw, index, sourceLines.Length);
                continue;
            }
            if (openFence is not null)
            {
                AppendLine(output, raw, index, sourceLines.Length);
                continue;
            }

            if (string.IsNullOrWhiteSpace(raw))
            {
                AppendLine(output, string.Empty, index, sourceLines.Length);
                continue;
            }

            // Requires at least three valid boxes. Level 1 needs 1.9 times the body size: with
            // body 10, size 20 gives #, 15 gives ##, and 13 falls below the 14 heading threshold.
            if (headingLines.TryGetValue(CollapseWhitespace(raw), out var lineSize) && validLines.Length >= 3)
            {
                inferredStructure = true;
                var level = lineSize >= bodySize * 1.9 ? 1 : 2;
                // Forces a blank line before the heading; a blank line follows it unless it is the
                // last source line.
                if (output.Length > 0 && !EndsWithBlankLine(output))
                    output.Append('\n');
                output.Append(new string('#', level)).Append(' ').Append(EscapePlainText(raw.Trim()));
                if (index < sourceLines.Length - 1)
                    output.Append("\n\n");
                continue;
            }

            // Filled, square, hollow and bullet glyphs are converted without geometry, keeping the
            // captured indentation before "- ".
            var bullet = BulletRegex().Match(raw);
            if (bullet.Success)
            {
                inferredStructure = true;
                AppendLine(output, bullet.Groups[1].Value + "- " + EscapePlainText(bullet.Groups[2].Value), index, sourceLines.Length);
                continue;
            }

            // '·' also serves as ordinary punctuation, so it becomes a bullet only when
            // IsMiddleDotList finds a matching list neighbour. validLines.Length > 0 is passed as
            // whether geometry exists.
            var middleDotBullet = MiddleDotBulletRegex().Match(raw);
            if (middleDotBullet.Success && IsMiddleDotList(
                sourceLines,
                index,
                listGeometry,
                validLines.Length > 0,
                bodySize))
            {
                inferredStructure = true;
                AppendLine(output, middleDotBullet.Groups[1].Value + "- " + EscapePlainText(middleDotBullet.Groups[2].Value), index, sourceLines.Length);
                continue;
            }

            // A block needs at least two consecutive code-like lines; a lone one stays text.
            if (IsCodeLine(raw) && index + 1 < sourceLines.Length && IsCodeLine(sourceLines[index + 1]))
            {
                if (output.Length > 0 && !EndsWithBlankLine(output))
                    output.Append('\n');
                var code = new List<string>();
                do
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The do-while leaves index one past the run; the index-- below offsets the
                    // for loop's increment so the next line is not skipped.
                    code.Add(sourceLines[index++]);
                } while (index < sourceLines.Length && IsCodeLine(sourceLines[index]));
                // If any captured line contains three backticks, a tilde fence is used so the
                // content cannot close the block early.
                var marker = code.Any(item => item.Contains("```", StringComparison.Ordinal)) ? "~~~~" : "```";
                output.Append(marker).Append('\n').AppendJoin('\n', code).Append('\n').Append(marker);
                if (index < sourceLines.Length)
                    output.Append("\n\n");
                index--;
                inferredStructure = true;
                continue;
            }

            if (IsExistingMarkdown(raw, sourceLines, index))
                AppendLine(output, raw, index, sourceLines.Length);
            else
                AppendLine(output, EscapePlainText(raw), index, sourceLines.Length);
        }

        var notices = new List<MarkdownNotice>();
        if (inferredStructure)
            notices.Add(MarkdownNotice.InferredStructure);
        // The two notices exclude each other: PlainTextStructure appears only when nothing was
        // inferred and no line starts with a block marker.
        if (!inferredStructure && !sourceLines.Any(line => ExplicitMarkdownRegex().IsMatch(line)))
            notices.Add(MarkdownNotice.PlainTextStructure);
        return new(text, output.ToString(), notices, false);
    }

    /// <summary>将完全对齐的制表符表格转换为 Markdown 表格。</summary>
    public static MarkdownConversionResult ConvertTsv(string tsv, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tsv);
        cancellationToken.ThrowIfCancellationRequested();

        var lines = NormalizeNewlines(tsv).Split('\n');
        // Drops the empty element left by one trailing newline, so the table output ends without a
        // newline.
        if (lines.Length > 1 && lines[^1].Length == 0)
            lines = lines[..^1];
        if (!LooksLikeTsv(lines))
            return Convert(tsv.Replace("\t", "    ", StringComparison.Ordinal), cancellationToken: cancellationToken) with { OriginalText = tsv };

        var output = new StringBuilder(tsv.Length + lines.Length * 8);
        // LooksLikeTsv has already ensured every row has this many cells.
        var columns = lines[0].Split('\t').Length;
        for (var index = 0; index < lines.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Cells are escaped, so a '|' inside a cell becomes "\|" and cannot split it.
            // "a\tb\n1\t2" yields "| a | b |", "| --- | --- |", "| 1 | 2 |".
            output.Append("| ").AppendJoin(" | ", lines[index].Split('\t').Select(EscapePlainText)).Append(" |");
            if (index == 0)
                output.Append('\n').Append("| ").AppendJoin(" | ", Enumerable.Repeat("---", columns)).Append(" |");
            if (index < lines.Length - 1)
                output.Append('\n');
        }

        return new(tsv, output.ToString(), [MarkdownNotice.TableStructure], false);
    }

    /// <summary>按 CommonMark 规则转义普通 OCR 文字。</summary>
    public static string EscapePlainText(string text)
    {
        var output = new StringBuilder(text.Length);
        // Counts leading whitespace so '#', '+' and '-' are escaped only as the first non-space
        // character.
        var leading = text.TakeWhile(char.IsWhiteSpace).Count();
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            // The last clause escapes '.' or ')' when the trimmed text before it is all digits:
            // "1. item" becomes "1\. item", while "1.2.3" escapes only its first dot. An all-space
            // prefix trims to empty, which also counts.
            var needsEscape = character is '\\' or '`' or '*' or '_' or '[' or ']' or '<' or '>' or '|' or '$'
                || (index == leading && character is '#' or '+' or '-')
                || ((character is '.' or ')') && index > 0 && text[..index].Trim().All(char.IsDigit));
            if (needsEscape)
                output.Append('\\');
            output.Append(character);
        }

        return output.ToString();
    }

    private static bool IsExistingMarkdown(string line, string[] source, int index)
    {
        if (ExplicitMarkdownRegex().IsMatch(line))
            return true;
        // Once any earlier line is a table separator, every later line containing '|' is treated
        // as a table row.
        if (line.Contains('|') && (TableSeparatorRegex().IsMatch(line)
            || (index + 1 < source.Length && TableSeparatorRegex().IsMatch(source[index + 1]))
            || source.Take(index).Any(item => TableSeparatorRegex().IsMatch(item))))
            return true;
        // Four-space indentation counts as an indented code block only when a neighbouring line is
        // indented the same way.
        if (line.StartsWith("    ", StringComparison.Ordinal)
            && ((index > 0 && source[index - 1].StartsWith("    ", StringComparison.Ordinal))
                || (index + 1 < source.Length && source[index + 1].StartsWith("    ", StringComparison.Ordinal))))
            return true;
        return InlineMarkdownRegex().IsMatch(line) || InlineMathRegex().IsMatch(line);
    }

    /// <summary>
    /// Inline patterns are ignored on code-like lines, so backticks or dollar signs in code do not
    /// mark the whole text as authored.
    /// </summary>
    private static bool IsAuthoredMarkdown(string line) =>
        ExplicitMarkdownRegex().IsMatch(line)
        || FenceRegex().IsMatch(line.TrimStart())
        || TableSeparatorRegex().IsMatch(line)
        || (!IsCodeLine(line) && (InlineMathRegex().IsMatch(line) || InlineMarkdownRegex().IsMatch(line)));

    private static bool IsCodeLine(string line) =>
        CodeLineRegex().IsMatch(line.TrimStart()) || ShellCommandRegex().IsMatch(line.TrimStart());

    private static bool IsHeadingCandidate(string text)
    {
        var trimmed = text.Trim();
        // Headings are at most 80 characters, do not end with sentence punctuation, and carry no
        // block marker, except numbered ones such as "2) Scope".
        return trimmed.Length is > 0 and <= 80
            && !Regex.IsMatch(trimmed, @"[。！？；.!?;:]$")
            && (!ExplicitMarkdownRegex().IsMatch(text) || NumberedListRegex().IsMatch(text));
    }

    private static bool IsMiddleDotList(
        string[] source,
        int index,
        IReadOnlyDictionary<string, MarkdownTextLine> geometry,
        bool hasGeometry,
        double bodySize)
    {
        var marker = MiddleDotBulletRegex().Match(source[index]);
        // Checks only the previous and next lines; a neighbour counts if it is any bullet with
        // exactly the same indentation.
        foreach (var adjacentIndex in new[] { index - 1, index + 1 })
        {
            if (adjacentIndex < 0 || adjacentIndex >= source.Length)
                continue;
            var adjacent = MiddleDotBulletRegex().Match(source[adjacentIndex]);
            if (!adjacent.Success)
                adjacent = BulletRegex().Match(source[adjacentIndex]);
            if (!adjacent.Success || marker.Groups[1].Value != adjacent.Groups[1].Value)
                continue;

            if (!hasGeometry)
                return true;

            // Both texts must have unique geometry. The pair is rejected when sizes differ by more
            // than 25%, either exceeds 1.25 times the body size, left edges differ by more than
            // 0.75 of the larger size, or centers are under 0.7 of the smaller height apart (same
            // row) or over 3 times the larger height. Heights 10 with centers 12 apart pass.
            if (geometry.TryGetValue(CollapseWhitespace(source[index]), out var current)
                && geometry.TryGetValue(CollapseWhitespace(source[adjacentIndex]), out var adjacentLine))
            {
                var smaller = Math.Min(FontSize(current), FontSize(adjacentLine));
                var larger = Math.Max(FontSize(current), FontSize(adjacentLine));
                var centerDelta = Math.Abs((current.Y + current.Height / 2d) - (adjacentLine.Y + adjacentLine.Height / 2d));
                if (smaller <= 0
                    || larger > smaller * 1.25
                    || (bodySize > 0 && larger > bodySize * 1.25)
                    || Math.Abs(current.X - adjacentLine.X) > larger * 0.75
                    || centerDelta < Math.Min(current.Height, adjacentLine.Height) * 0.7
                    || centerDelta > Math.Max(current.Height, adjacentLine.Height) * 3)
                    continue;
                return true;
            }
        }
        return false;
    }

    private static IEnumerable<MarkdownTextLine> ValidLayout(IReadOnlyList<MarkdownTextLine>? lines) =>
        (lines ?? [])
            .Where(line => !string.IsNullOrWhiteSpace(line.Text)
                && double.IsFinite(line.X)
                && double.IsFinite(line.Y)
                && double.IsFinite(line.Width)
                && line.Width > 0
                && double.IsFinite(line.Height)
                && line.Height > 0);

    private static List<MarkdownTextLine> BuildLayout(IReadOnlyList<MarkdownTextLine>? lines, CancellationToken token)
    {
        if (lines is null)
            return [];
        // Boxes are sorted top to bottom, then left to right, so each box is compared only with
        // the row started most recently.
        var sorted = ValidLayout(lines).OrderBy(line => line.Y).ThenBy(line => line.X).ToArray();
        var rows = new List<List<MarkdownTextLine>>();
        foreach (var line in sorted)
        {
            token.ThrowIfCancellationRequested();
            var row = rows.LastOrDefault();
            // Joins the current row when its vertical center is within half the smaller height of
            // the row's first box: heights 20 and 16 allow 8 units.
            if (row is null || Math.Abs(line.Y + line.Height / 2d - (row[0].Y + row[0].Height / 2d)) > Math.Min(line.Height, row[0].Height) * 0.5)
                rows.Add([line]);
            else
                row.Add(line);
        }

        return rows.Select(row =>
        {
            var ordered = row.OrderBy(line => line.X).ToArray();
            var text = new StringBuilder();
            foreach (var item in ordered)
            {
                // Text[0] is readable because ValidLayout removed boxes with blank text.
                if (text.Length > 0 && NeedsSpace(text[^1], item.Text[0]))
                    text.Append(' ');
                text.Append(item.Text);
            }
            var sizes = ordered.Select(FontSize).ToArray();
            // When sizes in a row differ by more than 25%, the smallest is used so one large glyph
            // does not make a body row look like a heading; otherwise the median.
            var fontSize = sizes.Max() > sizes.Min() * 1.25 ? sizes.Min() : Median(sizes);
            return new MarkdownTextLine(
                text.ToString(),
                ordered.Min(line => line.X),
                ordered.Min(line => line.Y),
                ordered.Max(line => line.X + line.Width) - ordered.Min(line => line.X),
                ordered.Max(line => line.Height),
                fontSize);
        }).ToList();
    }

    /// <summary>
    /// A space goes between pieces unless both are CJK, either side is whitespace, the right starts
    /// with closing punctuation, or the left ends with an opening bracket or quote.
    /// </summary>
    private static bool NeedsSpace(char left, char right) =>
        (!IsCjk(left) || !IsCjk(right)) && !char.IsWhiteSpace(left) && !char.IsWhiteSpace(right)
        && ",.;:!?，。；：！？)]}".IndexOf(right) < 0 && "([{“".IndexOf(left) < 0;

    /// <summary>
    /// One range from U+2E80 to U+9FFF; characters outside it, such as full-width forms, count as
    /// non-CJK.
    /// </summary>
    private static bool IsCjk(char character) => character is >= '\u2E80' and <= '\u9FFF';

    /// <summary>
    /// Falls back to the box height when no usable font size was estimated.
    /// </summary>
    private static double FontSize(MarkdownTextLine line) =>
        double.IsFinite(line.EstimatedFontSize) && line.EstimatedFontSize > 0 ? line.EstimatedFontSize : line.Height;

    private static double Median(IEnumerable<double> numbers)
    {
        var values = numbers.Order().ToArray();
        // For an even count this takes the upper middle: [10, 12, 14, 16] gives 14. Empty input
        // gives 0.
        return values.Length == 0 ? 0 : values[values.Length / 2];
    }

    private static bool LooksLikeTsv(string[] source)
    {
        var lines = source.Length > 1 && source[^1].Length == 0 ? source[..^1] : source;
        // Needs two or more rows, a tab in the first, and the same cell count in every row, so
        // "a\tb\n1" fails.
        if (lines.Length < 2 || !lines[0].Contains('\t'))
            return false;
        var columns = lines[0].Split('\t').Length;
        return columns >= 2 && lines.All(line => line.Split('\t').Length == columns);
    }

    /// <summary>
    /// CRLF is replaced before lone CR so one CRLF does not become two newlines.
    /// </summary>
    private static string NormalizeNewlines(string text) => text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
    /// <summary>
    /// Used as the key that matches source lines to layout text despite spacing differences.
    /// </summary>
    private static string CollapseWhitespace(string text) => WhitespaceRegex().Replace(text.Trim(), " ");
    private static bool EndsWithBlankLine(StringBuilder text) => text.Length >= 2 && text[^1] == '\n' && text[^2] == '\n';
    /// <summary>
    /// No newline follows the last line, so the output keeps the source's line count.
    /// </summary>
    private static void AppendLine(StringBuilder output, string line, int index, int count)
    {
        output.Append(line);
        if (index < count - 1)
            output.Append('\n');
    }

    /// <summary>
    /// Block markers: ATX heading, blockquote, -, + or * bullet, or an ordered marker of up to nine
    /// digits, each followed by whitespace.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:#{1,6}\s+|>\s+|[-+*]\s+|\d{1,9}[.)]\s+)")]
    private static partial Regex ExplicitMarkdownRegex();
    [GeneratedRegex(@"^(`{3,}|~{3,})")]
    private static partial Regex FenceRegex();
    [GeneratedRegex(@"^(\s*)[•●▪◦]\s*(\S.*)$")]
    private static partial Regex BulletRegex();
    [GeneratedRegex(@"^(\s*)·\s+(\S.*)$")]
    private static partial Regex MiddleDotBulletRegex();
    [GeneratedRegex(@"^\s*\d{1,9}[.)]\s+\S")]
    private static partial Regex NumberedListRegex();
    /// <summary>
    /// At least two dash cells of three or more dashes, optionally colon-aligned.
    /// </summary>
    [GeneratedRegex(@"^\s*\|?\s*:?-{3,}:?\s*(?:\|\s*:?-{3,}:?\s*)+\|?\s*$")]
    private static partial Regex TableSeparatorRegex();
    [GeneratedRegex(@"(?:\*\*[^*\r\n]+\*\*|`[^`\r\n]+`|\[[^\]\r\n]+\]\([^\)\r\n]+\))")]
    private static partial Regex InlineMarkdownRegex();
    /// <summary>
    /// Not preceded by a backslash, non-space just inside both delimiters, and no letter or digit
    /// after the closing one, so "$5 and $6" is not math.
    /// </summary>
    [GeneratedRegex(@"(?<!\\)\${1,2}(?=\S)[^$\r\n]+?(?<=\S)\${1,2}(?![\p{L}\p{N}])")]
    private static partial Regex InlineMathRegex();

    /// <summary>识别真正的代码语句，避免普通叙述被误判为代码块。</summary>
    [GeneratedRegex(@"^(?:(?:public|private|protected|internal|static|const|var|let|function|class|using|import|from|def|return)\b.+(?:[;{}:]|\bimport\b)|(?:if|for|while)\s*\(.+\)\s*\{?|[{}]\s*;?)$")]
    private static partial Regex CodeLineRegex();

    /// <summary>识别常见 Linux shell 命令行，避免 OCR 文本里的路径或选项被转义。</summary>
    [GeneratedRegex(@"^(?:sudo\s+(?:-\S+\s+)*)?(?:systemctl\s+(?:status|start|stop|restart|reload|enable|disable|mask|unmask|daemon-reload|list-units|is-active|is-enabled)(?:\s|$)|curl\s+(?:-\S+|https?://\S+)(?:\s|$)|(?:apt(?:-get)?|dnf|yum)\s+(?:update|upgrade|install|remove|search)(?:\s|$)|(?:chmod|chown|mkdir|cp|mv|rm|tee)\s+\S)")]
    private static partial Regex ShellCommandRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();
}

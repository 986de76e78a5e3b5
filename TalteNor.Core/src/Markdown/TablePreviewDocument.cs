/*
 * Builds a table preview from clipboard TSV. It adopts the merged-cell layout of accompanying HTML
 * only when every HTML cell agrees with the TSV text; otherwise it falls back to a plain grid of
 * single cells. FromClipboardHtml checks the HTML against the TSV matrix through an occupancy
 * grid, and any mismatch, overlap, nested table, hidden content or regex timeout returns the grid.
 * The matrix is kept as SourceMatrix so WithTsv can apply edited TSV to the same layout, flagging
 * StructureChanged when the shape no longer fits. ToClipboardHtml writes the cells back as an HTML
 * table with rowspan and colspan.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace TalteNor.Core.Markdown;

public sealed partial record TablePreviewDocument(
    int RowCount,
    int ColumnCount,
    IReadOnlyList<TablePreviewCell> Cells,
    bool StructureChanged = false)
{
    /// <summary>
    /// Both sides may reach 4096 but the product may not pass 100,000; for example, 400 × 300 =
    /// 120,000 is rejected.
    /// </summary>
    public const int MaximumDimension = 4096;
    public const int MaximumCells = 100_000;
    /// <summary>
    /// Longer TSV throws TablePreviewSizeException, while longer HTML is ignored and the grid is
    /// used.
    /// </summary>
    private const int MaximumSourceCharacters = 2_000_000;

    public bool UsedHtmlStructure { get; init; }
    public bool HasMergedCells => Cells.Any(static cell => cell.RowSpan > 1 || cell.ColumnSpan > 1);
    /// <summary>
    /// These are the TSV rows the current cells came from. WithTsv compares new text with them to
    /// keep unchanged cells.
    /// </summary>
    private string[][]? SourceMatrix { get; init; }

    public static TablePreviewDocument FromClipboardHtml(string? html, string tsv)
    {
        ArgumentNullException.ThrowIfNull(tsv);
        // ParseTsv throws for oversized input and returns at least one row, so Max below always
        // has an element.
        var rows = ParseTsv(tsv);
        var maximumColumns = rows.Max(static row => row.Length);
        // The grid is built first so that every rejection below can return it.
        var fallback = Rectangle(rows);
        if (string.IsNullOrWhiteSpace(html) || html.Length > MaximumSourceCharacters)
        {
            return fallback;
        }

        try
        {
            var tableMatch = TableRegex().Match(html);
            if (!tableMatch.Success)
            {
                return fallback;
            }

            var rowMatches = RowRegex().Matches(tableMatch.Groups[1].Value);
            // HTML rows must match TSV lines one to one; for example, an extra HTML header row
            // gives the grid.
            if (rowMatches.Count != rows.Length)
            {
                return fallback;
            }

            // Marks each slot claimed by an earlier cell or by a rowspan from a row above.
            var occupied = new bool[rows.Length, maximumColumns];
            var cells = new List<TablePreviewCell>();
            for (var rowIndex = 0; rowIndex < rowMatches.Count; rowIndex++)
            {
                var column = 0;
                foreach (Match cellMatch in CellRegex().Matches(rowMatches[rowIndex].Groups[1].Value))
                {
                    // Slots taken by rowspans from earlier rows are skipped, as in HTML table
                    // layout.
                    while (column < maximumColumns && occupied[rowIndex, column])
                    {
                        column++;
                    }
                    // The cell is rejected if no column is left, a span is malformed or zero, or
                    // the span runs past the TSV; for example, rowspan 3 on the last of 3 rows
                    // exceeds 3 − 2 = 1.
                    if (column >= maximumColumns || !TryReadSpan(cellMatch.Groups[1].Value, "rowspan", out var rowSpan) ||
                        !TryReadSpan(cellMatch.Groups[1].Value, "colspan", out var columnSpan) ||
                        rowSpan > rows.Length - rowIndex || columnSpan > maximumColumns - column)
                    {
                        return fallback;
                    }
                    for (var spanRow = rowIndex; spanRow < rowIndex + rowSpan; spanRow++)
                    {
                        for (var spanColumn = column; spanColumn < column + columnSpan; spanColumn++)
                        {
                            // Overlapping spans make the layout ambiguous, so the grid is used.
                            if (occupied[spanRow, spanColumn])
                            {
                                return fallback;
                            }
                            occupied[spanRow, spanColumn] = true;
                        }
                    }
                    var innerHtml = cellMatch.Groups[2].Value;
                    // A cell that contains another table is not represented, so it gives the grid.
                    if (TableOpenRegex().IsMatch(innerHtml))
                    {
                        return fallback;
                    }
                    // Script and style bodies are dropped, br becomes a newline, other tags are
                    // stripped and entities decoded.
                    var text = WebUtility.HtmlDecode(TagRegex().Replace(
                        BrRegex().Replace(UnsafeContentRegex().Replace(innerHtml, string.Empty), "\n"),
                        string.Empty));
                    // TSV text at the cell's origin must match the HTML text, ignoring whitespace
                    // differences and an escape apostrophe, or the HTML describes different data.
                    var value = Value(rows, rowIndex, column);
                    if (!TextEquivalent(text, RemoveSpreadsheetEscape(value, text)))
                    {
                        return fallback;
                    }
                    // Covered slots other than the origin must be blank in the TSV, since the
                    // merge would hide their text.
                    for (var coveredRow = rowIndex; coveredRow < rowIndex + rowSpan; coveredRow++)
                    {
                        for (var coveredColumn = column; coveredColumn < column + columnSpan; coveredColumn++)
                        {
                            if ((coveredRow != rowIndex || coveredColumn != column) &&
                                !string.IsNullOrWhiteSpace(Value(rows, coveredRow, coveredColumn)))
                            {
                                return fallback;
                            }
                        }
                    }
                    cells.Add(new TablePreviewCell(rowIndex, column, rowSpan, columnSpan, text));
                    column += columnSpan;
                }
            }
            // Slots no HTML cell claimed become empty single cells, but only where the TSV is
            // blank there too.
            for (var row = 0; row < rows.Length; row++)
            {
                for (var column = 0; column < maximumColumns; column++)
                {
                    if (!occupied[row, column])
                    {
                        if (!string.IsNullOrWhiteSpace(Value(rows, row, column)))
                        {
                            return fallback;
                        }
                        cells.Add(new TablePreviewCell(row, column, 1, 1, string.Empty));
                    }
                }
            }
            // Cells are sorted by row and then column, the same order Rectangle produces.
            return new TablePreviewDocument(rows.Length, maximumColumns, cells.OrderBy(static cell => cell.Row).ThenBy(static cell => cell.Column).ToArray())
            {
                UsedHtmlStructure = true,
                SourceMatrix = rows
            };
        }
        catch (RegexMatchTimeoutException)
        {
            // Every pattern has a 200 ms timeout, and a timeout yields the grid instead of an
            // error.
            return fallback;
        }
    }

    /// <summary>
    /// Applies edited TSV to this layout. With the same shape, cells and spans stay and texts
    /// update; otherwise a fresh grid with StructureChanged set is returned.
    /// </summary>
    public TablePreviewDocument WithTsv(string tsv)
    {
        ArgumentNullException.ThrowIfNull(tsv);
        var matrix = ParseTsv(tsv);
        // Shape means the row count and the widest row, so one extra tab on any line changes it.
        if (matrix.Length != RowCount || matrix.Max(static row => row.Length) != ColumnCount)
        {
            return Rectangle(matrix) with { StructureChanged = true };
        }
        // A covered slot whose text is now non-blank and differs from the source would be hidden
        // by its merge, so the grid is returned.
        if (HasMergedCells)
        {
            foreach (var cell in Cells)
            {
                for (var row = cell.Row; row < cell.Row + cell.RowSpan; row++)
                {
                    for (var column = cell.Column; column < cell.Column + cell.ColumnSpan; column++)
                    {
                        if ((row != cell.Row || column != cell.Column) &&
                            !string.Equals(Value(matrix, row, column), Value(SourceMatrix, row, column), StringComparison.Ordinal) &&
                            !string.IsNullOrWhiteSpace(Value(matrix, row, column)))
                        {
                            return Rectangle(matrix) with { StructureChanged = true };
                        }
                    }
                }
            }
        }
        // A cell whose TSV text is unchanged is kept whole, so text taken from HTML, such as its
        // line breaks, survives the edit.
        var cells = Cells.Select(cell =>
        {
            var text = Value(matrix, cell.Row, cell.Column);
            if (SourceMatrix is not null && text == Value(SourceMatrix, cell.Row, cell.Column))
            {
                return cell;
            }
            // For HTML-based tables, an apostrophe before +, -, = or @ is dropped again when the
            // old cell text began with such a sign.
            return cell with { Text = UsedHtmlStructure ? RemoveSpreadsheetEscape(text, cell.Text) : text };
        }).ToArray();
        // The new matrix becomes SourceMatrix, so the next WithTsv compares against this edit;
        // StructureChanged keeps its current value.
        return this with { Cells = cells, SourceMatrix = matrix };
    }

    public string ToClipboardHtml()
    {
        ValidateDimensions(RowCount, ColumnCount);
        // ToDictionary throws if two cells share an origin.
        var byOrigin = Cells.ToDictionary(static cell => (cell.Row, cell.Column));
        var occupied = new HashSet<(int Row, int Column)>();
        var html = new StringBuilder("<table style=\"border-collapse:collapse\">");
        for (var row = 0; row < RowCount; row++)
        {
            html.Append("<tr>");
            for (var column = 0; column < ColumnCount; column++)
            {
                // A slot covered by an earlier span emits no td, matching HTML table layout.
                if (occupied.Contains((row, column)))
                {
                    continue;
                }
                var cell = byOrigin.GetValueOrDefault((row, column)) ??
                    new TablePreviewCell(row, column, 1, 1, string.Empty);
                // Spans are clamped to the table edge; for example, rowspan 5 at row 8 of 10
                // becomes 2.
                var rowSpan = Math.Clamp(cell.RowSpan, 1, RowCount - row);
                var columnSpan = Math.Clamp(cell.ColumnSpan, 1, ColumnCount - column);
                for (var spanRow = row; spanRow < row + rowSpan; spanRow++)
                {
                    for (var spanColumn = column; spanColumn < column + columnSpan; spanColumn++)
                    {
                        occupied.Add((spanRow, spanColumn));
                    }
                }
                html.Append("<td style=\"border:1px solid #888;padding:4px;white-space:pre-wrap\"");
                if (rowSpan > 1)
                {
                    html.Append(" rowspan=\"").Append(rowSpan.ToString(CultureInfo.InvariantCulture)).Append('"');
                }
                if (columnSpan > 1)
                {
                    html.Append(" colspan=\"").Append(columnSpan.ToString(CultureInfo.InvariantCulture)).Append('"');
                }
                // Text is HTML-encoded, then CRLF, lone CR and LF each become one br, so "a\r\nb"
                // is written as a<br>b.
                html.Append('>')
                    .Append(WebUtility.HtmlEncode(cell.Text).Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n')
                        .Replace("\n", "<br>", StringComparison.Ordinal))
                    .Append("</td>");
            }
            html.Append("</tr>");
        }
        return html.Append("</table>").ToString();
    }

    /// <summary>
    /// Builds the fallback grid with one single cell per slot up to the widest row, and Value pads
    /// short rows with empty text.
    /// </summary>
    private static TablePreviewDocument Rectangle(string[][] matrix)
    {
        var columns = matrix.Max(static row => row.Length);
        ValidateDimensions(matrix.Length, columns);
        var cells = new List<TablePreviewCell>(matrix.Length * columns);
        for (var row = 0; row < matrix.Length; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                cells.Add(new TablePreviewCell(row, column, 1, 1, Value(matrix, row, column)));
            }
        }
        return new TablePreviewDocument(matrix.Length, columns, cells) { SourceMatrix = matrix };
    }

    private static string[][] ParseTsv(string tsv)
    {
        if (tsv.Length > MaximumSourceCharacters)
        {
            throw new TablePreviewSizeException();
        }
        var lines = tsv.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
        // A final line break adds no empty row, so "a\tb\n" is one row of two cells.
        if (lines.Length > 1 && lines[^1].Length == 0)
        {
            lines = lines[..^1];
        }
        var columns = 1;
        foreach (var line in lines)
        {
            // Columns are the tab count plus one. Checking on each line throws as soon as the
            // widest line so far breaks the limits.
            columns = Math.Max(columns, line.Count(static character => character == '\t') + 1);
            ValidateDimensions(lines.Length, columns);
        }
        // Rows keep their own lengths; short rows are padded later through Value.
        return lines.Select(static line => line.Split('\t')).ToArray();
    }

    private static void ValidateDimensions(int rows, int columns)
    {
        // Empty shapes fail as well as oversized ones, so 0 columns is rejected just like 5000.
        if (rows <= 0 || columns <= 0 || rows > MaximumDimension || columns > MaximumDimension ||
            (long)rows * columns > MaximumCells)
        {
            throw new TablePreviewSizeException();
        }
    }

    /// <summary>
    /// A null matrix or a slot beyond a short row reads as empty text; negative indices are not
    /// handled.
    /// </summary>
    private static string Value(string[][]? matrix, int row, int column)
        => matrix is not null && row < matrix.Length && column < matrix[row].Length ? matrix[row][column] : string.Empty;

    /// <summary>
    /// Both sides are trimmed and each whitespace run is collapsed to one space, so " a\n b "
    /// equals "a b".
    /// </summary>
    private static bool TextEquivalent(string left, string right)
        => WhitespaceRegex().Replace(left.Trim(), " ") == WhitespaceRegex().Replace(right.Trim(), " ");

    /// <summary>
    /// The apostrophe is removed only when the reference text also starts with a sign. For example,
    /// "'=1" against "=1" gives "=1", but against "x" it stays "'=1".
    /// </summary>
    private static string RemoveSpreadsheetEscape(string value, string originalText)
        => value.Length >= 2 && value[0] == '\'' && value[1] is '+' or '-' or '=' or '@' &&
            originalText.TrimStart() is { Length: > 0 } original && original[0] is '+' or '-' or '=' or '@'
                ? value[1..]
                : value;

    /// <summary>
    /// A missing attribute leaves span 1 and returns true. The first attribute with the name
    /// decides, and its value must be plain digits above zero, so "2" passes while "+2", "0" and "
    /// 2" fail.
    /// </summary>
    private static bool TryReadSpan(string attributes, string name, out int span)
    {
        span = 1;
        foreach (Match match in SpanRegex().Matches(attributes))
        {
            if (match.Groups[1].Value.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                var raw = match.Groups[2].Success
                    ? match.Groups[2].Value
                    : match.Groups[3].Success ? match.Groups[3].Value : match.Groups[4].Value;
                return int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out span) && span > 0;
            }
        }
        return true;
    }

    /// <summary>
    /// Only this pattern uses backtracking; lazy .*? with Singleline stops at the first closing tag
    /// across line breaks.
    /// </summary>
    [GeneratedRegex(@"<table\b[^>]*>(.*?)</table\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline, 200)]
    private static partial Regex TableRegex();
    [GeneratedRegex(@"<tr\b[^>]*>(.*?)</tr\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.NonBacktracking, 200)]
    private static partial Regex RowRegex();
    /// <summary>
    /// Group 1 holds the attributes and group 2 the inner HTML, and th and td are treated alike.
    /// </summary>
    [GeneratedRegex(@"<t[dh]\b([^>]*)>(.*?)</t[dh]\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.NonBacktracking, 200)]
    private static partial Regex CellRegex();
    /// <summary>
    /// A double-quoted, single-quoted or bare value lands in group 2, 3 or 4.
    /// </summary>
    [GeneratedRegex(@"\b(rowspan|colspan)\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase | RegexOptions.NonBacktracking, 200)]
    private static partial Regex SpanRegex();
    [GeneratedRegex(@"<(?:script|style)\b[^>]*>.*?</(?:script|style)\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.NonBacktracking, 200)]
    private static partial Regex UnsafeContentRegex();
    [GeneratedRegex(@"<br\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.NonBacktracking, 200)]
    private static partial Regex BrRegex();
    [GeneratedRegex(@"<[^>]*>", RegexOptions.NonBacktracking, 200)]
    private static partial Regex TagRegex();
    [GeneratedRegex(@"<table\b", RegexOptions.IgnoreCase | RegexOptions.NonBacktracking, 200)]
    private static partial Regex TableOpenRegex();
    [GeneratedRegex(@"\s+", RegexOptions.NonBacktracking, 200)]
    private static partial Regex WhitespaceRegex();
}

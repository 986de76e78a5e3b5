/*
 * Places one preview cell by its top-left row and column with spans, and defines the error for a
 * table too large to preview.
 */
namespace TalteNor.Core.Markdown;

public sealed record TablePreviewCell(int Row, int Column, int RowSpan, int ColumnSpan, string Text);

public sealed class TablePreviewSizeException : InvalidOperationException
{
    public TablePreviewSizeException()
        : base("The table is too large to preview. Keep the source and use a smaller table.")
    {
    }
}

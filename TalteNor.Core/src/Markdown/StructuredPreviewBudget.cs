/*
 * Enforces a size limit for the preview that depends on available memory. The limit caps a table's
 * rows, columns and cells, or the weighted node count of a parsed Markdig document. Going past it
 * throws StructuredPreviewSizeException.
 */
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace TalteNor.Core.Markdown;

public sealed class StructuredPreviewSizeException : InvalidOperationException
{
    public StructuredPreviewSizeException()
        : base("The document exceeds the native preview budget. Keep the complete source and skip the preview.")
    {
    }
}

public static class StructuredPreviewBudget
{
    /// <summary>
    /// Gives one unit per 256 KiB, clamped to 512..16,384, and 4,096 when memory is non-positive.
    /// For example, 1 GiB gives 4,096.
    /// </summary>
    public static int Limit(long currentAvailableMemory) =>
        currentAvailableMemory <= 0
            ? 4_096
            : (int)Math.Clamp(currentAvailableMemory / 262_144, 512, 16_384);

    public static void Ensure(TablePreviewDocument table, long currentAvailableMemory)
    {
        ArgumentNullException.ThrowIfNull(table);
        var limit = Limit(currentAvailableMemory);
        if (table.RowCount < 0 || table.ColumnCount < 0) throw new StructuredPreviewSizeException();
        var rowsPlusColumns = (long)table.RowCount + table.ColumnCount;
        var gridCells = (long)table.RowCount * table.ColumnCount;
        // Each grid cell costs four units. With a limit of 4,096 and 40×10, the grid may hold up
        // to (4,096−50)/4 = 1,011 cells, so 400 passes. Cells.Count also may not exceed the grid.
        if (rowsPlusColumns > limit || gridCells > (limit - rowsPlusColumns) / 4 || table.Cells.Count > gridCells)
        {
            throw new StructuredPreviewSizeException();
        }
    }

    public static void Ensure(MarkdownDocument document, long currentAvailableMemory)
    {
        ArgumentNullException.ThrowIfNull(document);
        var limit = Limit(currentAvailableMemory);
        var visited = 0;
        // Walks the tree depth-first with a stack of enumerators instead of recursion, and stops
        // as soon as the count passes the limit. The finally block disposes the enumerators left
        // on the stack.
        var enumerators = new Stack<IEnumerator<MarkdownObject>>();
        MarkdownObject? current = document;
        try
        {
            while (current is not null)
            {
                visited += current is TableCell ? 4 : 1;
                if (visited > limit) throw new StructuredPreviewSizeException();
                var children = Children(current).GetEnumerator();
                if (children.MoveNext())
                {
                    enumerators.Push(children);
                    current = children.Current;
                    continue;
                }

                children.Dispose();
                current = null;
                // Climbs the stack to the next sibling. An empty stack leaves current null, which
                // ends the walk.
                while (enumerators.TryPeek(out var enumerator))
                {
                    if (enumerator.MoveNext())
                    {
                        current = enumerator.Current;
                        break;
                    }

                    enumerators.Pop().Dispose();
                }
            }
        }
        finally
        {
            while (enumerators.TryPop(out var enumerator)) enumerator.Dispose();
        }
    }

    private static IEnumerable<MarkdownObject> Children(MarkdownObject node)
    {
        if (node is ContainerBlock container)
        {
            foreach (var child in container) yield return child;
            yield break;
        }

        if (node is LeafBlock { Inline: { } inline })
        {
            yield return inline;
            yield break;
        }

        if (node is ContainerInline inlineContainer)
        {
            foreach (var child in inlineContainer) yield return child;
        }
    }
}

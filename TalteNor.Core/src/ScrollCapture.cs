/*
 * Crops the selected rows out of each full capture and records how many rows the view has scrolled
 * since the first frame, by matching each new capture against the last one that was placed. The
 * position and a per-context session object are attached to the cropped image through a side
 * table, so they stay with the image without changing its type. ScrollCaptureFixedRegions keeps
 * copies of the fixed top and bottom rows, strips them from frames, and later wraps a stitched
 * body with them. Small helpers pick a middle frame and describe wheel input.
 */
using System;
using System.Runtime.CompilerServices;

namespace TalteNor.Core;

public sealed record ScrollCapturePosition(object Session, int? Rows)
{
    /// <summary>
    /// Entries are weakly keyed, so an image's position disappears once the image is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<PixelImage, ScrollCapturePosition> Positions = new();

    public static ScrollCapturePosition? Read(PixelImage image) =>
        Positions.TryGetValue(image, out var position) ? position : null;

    internal static void Set(PixelImage image, ScrollCapturePosition position)
    {
        // ConditionalWeakTable.Add throws for an existing key, so any old entry is removed first.
        Positions.Remove(image);
        Positions.Add(image, position);
    }

    internal static void Copy(PixelImage source, PixelImage destination)
    {
        var position = Read(source);
        // If the source has no entry, the destination keeps whatever entry it already had.
        if (position is not null) Set(destination, position);
    }
}

public sealed class ScrollCaptureContext : IDisposable
{
    private readonly int selectionTop;
    private readonly int selectionHeight;
    /// <summary>
    /// Shared by every image from this context, so positions from different contexts can be told
    /// apart.
    /// </summary>
    private readonly object _session;
    private ManualScrollFrame? _previous;
    /// <summary>
    /// Rows scrolled since the first frame, which starts at 0.
    /// </summary>
    private int _position;
    private int _fixedTop;
    private int _fixedBottom;

    public ScrollCaptureContext(int selectionTop, int selectionHeight)
    {
        this.selectionTop = selectionTop;
        this.selectionHeight = selectionHeight;
        _session = new object();
    }

    public PixelImage Extract(PixelImage surrounding)
    {
        var content = surrounding.CropRows(selectionTop, selectionHeight);
        ManualScrollFrame? frame = new ManualScrollFrame(surrounding);
        try
        {
            int? position = null;
            if (_previous is null)
            {
                // The first frame is placed at 0 without matching and becomes the reference.
                position = _position;
            }
            else
            {
                // Fixed headers and footers are searched only until a nonzero pair is found; that
                // pair is then kept for the rest of the session.
                if (_fixedTop + _fixedBottom == 0 && _previous.FindFixedRegions(frame, 48) is { } regions)
                    (_fixedTop, _fixedBottom) = regions;
                if (_previous.Locate(frame, 48, _fixedTop, _fixedBottom) is { } match)
                    position = checked(_position + match.Shift);
            }
            // An unmatched frame gets null Rows and is disposed in finally, so the next frame is
            // still compared with the last matched one.
            if (position is { } value)
            {
                _position = value;
                _previous?.Dispose();
                _previous = frame;
                // Ownership moves to _previous; clearing the local stops finally from disposing
                // it.
                frame = null;
            }
            ScrollCapturePosition.Set(content, new ScrollCapturePosition(_session, position));
            return content;
        }
        finally
        {
            frame?.Dispose();
        }
    }

    public void Dispose()
    {
        _previous?.Dispose();
        _previous = null;
    }
}

internal sealed class ScrollCaptureFixedRegions
{
    private readonly PixelImage? _top;
    private readonly PixelImage? _bottom;

    internal int TopRows { get; }

    internal int BottomRows { get; }

    internal int TotalRows => TopRows + BottomRows;

    internal ScrollCaptureFixedRegions(PixelImage initial, int topRows, int bottomRows)
    {
        TopRows = topRows;
        BottomRows = bottomRows;
        if (topRows > 0) _top = initial.CropRows(0, topRows);
        if (bottomRows > 0) _bottom = initial.CropRows(initial.Height - bottomRows, bottomRows);
    }

    internal PixelImage CropContent(PixelImage image)
    {
        // Example: height 1000, top 60, bottom 40 keeps rows 60 to 959, which is 900 rows.
        var content = image.CropRows(TopRows, image.Height - TotalRows);
        ScrollCapturePosition.Copy(image, content);
        return content;
    }

    internal PixelImage Wrap(PixelImage body)
    {
        // At least one region must be nonzero, or both bars are null and this throws.
        var originalWidth = (_top ?? _bottom)!.Width;

        // Bar height scales with width: an 80-row bar captured 1200 wide, fitted to 600, becomes
        // round(80*600/1200) = 40 rows, never less than 1.
        PixelImage? Fit(PixelImage? bar) =>
            bar is not null && bar.Width != body.Width
                ? bar.DownscaleTo(body.Width, Math.Max(1, (int)Math.Round((double)(bar.Height * body.Width) / originalWidth)))
                : bar;

        var top = Fit(_top);
        var bottom = Fit(_bottom);
        var topHeight = top?.Height ?? 0;
        // Layout from top: header, body, footer.
        var result = new PixelImage(body.Width, checked(body.Height + topHeight + (bottom?.Height ?? 0)));
        top?.BlitRowsTo(result, 0, topHeight, 0, 0);
        body.BlitRowsTo(result, 0, body.Height, topHeight, 0);
        bottom?.BlitRowsTo(result, 0, bottom.Height, topHeight + body.Height, 0);
        return result;
    }
}

public static class ScrollFrameSelection
{
    public static int SelectDecimationIndex(int count)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 3);
        // Example: 5 gives index 2, 4 gives index 2.
        return count / 2;
    }
}

public readonly record struct ScrollWheelMotionSample(ScrollCaptureDirection Direction, int? ExpectedRows, int Delta)
{
    public bool HasFreshInput => Delta != 0;
}

/*
 * Detects whether a captured frame differs from the last accepted one, using two pooled buffers.
 * HasChanged copies the frame into pending and compares it with accepted. AcceptPending then swaps
 * pending in as the new baseline, so HasChanged must come first; Accept does both. Dispose returns
 * both buffers to the pool.
 */
namespace TalteNor.Core;

/// <summary>
/// Tracks exact captured pixels in pooled buffers.
/// Pending bytes become the committed comparison baseline only once accepted.
/// </summary>
public sealed class CapturedFrameGate : IDisposable
{
    private byte[]? _accepted;
    private byte[]? _pending;
    private (int Width, int Height) _acceptedSize, _pendingSize;

    public bool HasChanged(PixelImage frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Rented arrays can be longer than requested, so only the first Pixels.Length bytes are
        // meaningful.
        if (_pending is null || _pending.Length < frame.Pixels.Length)
        {
            if (_pending is not null) System.Buffers.ArrayPool<byte>.Shared.Return(_pending);
            _pending = System.Buffers.ArrayPool<byte>.Shared.Rent(frame.Pixels.Length);
        }

        frame.Pixels.CopyTo(_pending, 0);
        _pendingSize = (frame.Width, frame.Height);
        // A size mismatch or a missing baseline counts as a change before any bytes are compared.
        return _accepted is null || _acceptedSize != _pendingSize ||
            !frame.Pixels.AsSpan().SequenceEqual(_accepted.AsSpan(0, frame.Pixels.Length));
    }

    public void AcceptPending()
    {
        // With nothing pending, this does nothing. The swap keeps the old baseline buffer for
        // reuse as the next pending buffer.
        if (_pendingSize == (0, 0)) return;
        (_accepted, _pending) = (_pending, _accepted);
        _acceptedSize = _pendingSize;
        _pendingSize = default;
    }

    public void Accept(PixelImage frame)
    {
        HasChanged(frame);
        AcceptPending();
    }

    /// <summary>True when input is pending and the pending frame between the fixed rows is one flat color.</summary>
    public bool ShouldRetainBlankMotion(
        bool hasPendingInput, int fixedTopRows, int fixedBottomRows)
    {
        if (!hasPendingInput || _pending is null || _pendingSize == (0, 0)) return false;
        var (width, height) = _pendingSize;
        int topLimit = Math.Clamp(fixedTopRows, 0, height);
        int bottomStart = Math.Clamp(height - fixedBottomRows, topLimit, height);
        if (bottomStart <= topLimit) return false;
        // Excludes a right-edge strip of width/80, clamped to 10..24, for widths of at least 80;
        // 1920 gives 24.
        int sideMargin = width >= 80 ? Math.Clamp(width / 80, 10, 24) : 0;
        // The reference is the first pixel of the first unfixed row. Pixels are four bytes each,
        // only the first three are compared, and a summed difference above 2 fails.
        int reference = topLimit * width * 4;
        for (int y = topLimit; y < bottomStart; y++)
            for (int x = 0; x < width - sideMargin; x++)
            {
                int p = (y * width + x) * 4;
                if (Math.Abs(_pending[p] - _pending[reference]) +
                    Math.Abs(_pending[p + 1] - _pending[reference + 1]) +
                    Math.Abs(_pending[p + 2] - _pending[reference + 2]) > 2) return false;
            }
        return true;
    }

    public void Dispose()
    {
        // Returns both buffers and resets the sizes, so the gate starts empty again.
        if (_accepted is not null) System.Buffers.ArrayPool<byte>.Shared.Return(_accepted);
        if (_pending is not null) System.Buffers.ArrayPool<byte>.Shared.Return(_pending);
        _accepted = _pending = null;
        _acceptedSize = _pendingSize = default;
    }
}

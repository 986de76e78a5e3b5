/*
 * Caches one GIF frame reader per file path in least-recently-used order. The cache is capped at
 * 32 readers and at a byte budget, measured by each reader's reserve rather than by its actual
 * retained bytes. Non-GIF reads go straight to StickerAnimationFrames and are not cached.
 */
namespace TalteNor.Core;

public sealed class StickerAnimationReaderPool(long? maximumRetainedBytes = null) : IDisposable
{
    private sealed record Slot(StickerAnimationFrameReader Reader, long Reserve);
    private readonly Dictionary<string, Slot> _readers = new(StringComparer.Ordinal);
    private readonly LinkedList<string> _order = [];
    private bool _disposed;
    /// <summary>
    /// The given value, or 1/128 of available memory, is clamped to 8–64 MiB.
    /// </summary>
    public long MaximumRetainedBytes { get; } = Math.Clamp(maximumRetainedBytes ?? GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 128, 8_388_608, 67_108_864);
    public long RetainedBytes => _readers.Values.Sum(slot => slot.Reader.RetainedBytes);

    public PixelImage Read(UserEmojiStickerLease lease, int frame, CancellationToken cancellation = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellation.ThrowIfCancellationRequested();
        if (lease.Entry.Format != "gif") return StickerAnimationFrames.Read(lease.OriginalPath, frame, cancellation);
        var path = lease.OriginalPath;
        if (!_readers.TryGetValue(path, out var slot))
        {
            // For example, a 100×100 GIF of 50_000 bytes reserves 80_000 + 50_000 = 130_000 bytes.
            var reserve = checked((long)lease.Entry.Width * lease.Entry.Height * 8 + lease.Entry.OriginalBytes);
            // Evicts the oldest readers until fewer than 32 remain and the new reserve fits. The
            // loop stops when the list is empty, so a single oversized reader is still admitted.
            while (_order.First is { } oldest && (_readers.Count >= 32 || _readers.Values.Sum(static item => item.Reserve) + reserve > MaximumRetainedBytes))
            {
                _readers[oldest.Value].Reader.Dispose(); _readers.Remove(oldest.Value); _order.RemoveFirst();
            }
            _readers[path] = slot = new(new(), reserve);
        }
        // Moving the path to the tail marks it as most recently used; the head is evicted first.
        _order.Remove(path); _order.AddLast(path);
        return slot.Reader.Read(path, frame, cancellation);
    }

    public void Dispose()
    {
        _disposed = true;
        foreach (var slot in _readers.Values) slot.Reader.Dispose();
        _readers.Clear(); _order.Clear();
    }
}

/*
 * Keeps decoded animation frames for visible sticker entities in step with what the display shows.
 * Synchronize takes the current visible set and retires assets that are no longer shown. It
 * acquires a store lease for each new token on a background task. It also recomputes which frame
 * each asset should show. Tick advances the wanted frames between synchronizations.
 * RebalanceFrames fits assets into a byte budget and suppresses any that do not fit. A worker task
 * is started whenever some unsuppressed asset needs a frame. All mutable state is guarded by
 * _sync, and Version increments whenever the set of assets or their suppression changes.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace TalteNor.Core;

public sealed partial class StickerAnimationPlayer(long? maximumDecodedFrameBytes = null) : IDisposable
{
    private readonly object _sync = new();
    private readonly Dictionary<string, Asset> _assets = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _wanted = new(StringComparer.Ordinal);
    private readonly HashSet<string> _pending = new(StringComparer.Ordinal);
    private readonly HashSet<string> _failed = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _cancellation = new();
    private readonly HashSet<Asset> _retiring = [];
    private readonly List<Task> _leaseTasks = [];
    private long _version;
    private Task? _loading;
    private bool _disposed;
    /// <summary>
    /// An explicit value is clamped to 64 KiB–64 MiB, so 10_000 becomes 65_536. Without one, the
    /// budget is derived from GC memory figures.
    /// </summary>
    public long MaximumDecodedFrameBytes { get; } = maximumDecodedFrameBytes is { } bytes ? Math.Clamp(bytes, 65_536, 67_108_864) : DefaultFrameBudget();
    private long _decodeSequence;

    /// <summary>
    /// Takes total available memory, limited to the headroom below the high-load threshold when
    /// both load figures are reported, divides it by 128 and clamps the result to 8–64 MiB. For
    /// example, 4 GiB with no load data gives 33_554_432, while 512 MiB of headroom gives 4 MiB,
    /// which is raised to 8_388_608.
    /// </summary>
    private static long DefaultFrameBudget()
    {
        var memory = GC.GetGCMemoryInfo();
        var available = memory.TotalAvailableMemoryBytes;
        if (memory.MemoryLoadBytes > 0 && memory.HighMemoryLoadThresholdBytes > 0)
            available = Math.Min(available, Math.Max(0, memory.HighMemoryLoadThresholdBytes - memory.MemoryLoadBytes));
        return Math.Clamp(available / 128, 8_388_608, 67_108_864);
    }

    public long DecodedFrameBytes
    {
        // Counts only live assets; frames held by retiring assets are excluded here but included
        // in PreviewMemoryBytes.
        get { lock (_sync) return _assets.Values.Sum(asset => asset.Frame?.Pixels.Length ?? 0); }
    }
    public long PreviewMemoryBytes
    {
        get
        {
            lock (_sync)
                return _assets.Values.Concat(_retiring).Sum(asset => (asset.Frame?.Pixels.Length ?? 0) + (asset.Reader?.RetainedBytes ?? 0));
        }
    }
    public int SuppressedCount
    {
        // Failed assets are also suppressed, so they are excluded to count only assets held back
        // by the budget.
        get { lock (_sync) return _assets.Values.Count(static asset => asset.Suppressed && !asset.Failed); }
    }

    /// <summary>
    /// Holds the per-token state. Loaded is -1 while no frame is held. Suppressed starts true, so
    /// the first RebalanceFrames that admits the asset flips it and bumps Version.
    /// </summary>
    private sealed class Asset
    {
        internal UserEmojiStickerLease Lease;
        internal StickerAnimationTiming Timing;
        internal long Started;
        internal int Wanted;
        internal int Loaded;
        internal int Side;
        internal int LoadedSide;
        internal PixelImage? Frame;
        internal bool Failed;
        internal bool Suppressed;
        internal long LastDecode;
        internal StickerAnimationFrameReader? Reader;
        internal bool Decoding;
        internal readonly CancellationTokenSource Lifetime;
        public Asset(UserEmojiStickerLease lease)
        {
            Lease = lease;
            Timing = new(lease.Entry.FrameDurationsMilliseconds, lease.Entry.RepeatCount);
            Started = Environment.TickCount64;
            Loaded = -1;
            Side = 64;
            Suppressed = true;
            Lifetime = new();
        }
    }

    public event EventHandler? Ready;
    public long Version { get { lock (_sync) return _version; } }
    public bool Active
    {
        get
        {
            lock (_sync)
                return !_disposed && _assets.Values.Any(asset => !asset.Failed && !asset.Suppressed && (asset.Loaded != asset.Wanted ||
                asset.Timing.NextBoundary(Environment.TickCount64 - asset.Started) != long.MaxValue));
        }
    }

    public PixelImage? Frame(string token) { lock (_sync) return _assets.GetValueOrDefault(token)?.Frame; }
    public long Elapsed(string token) { lock (_sync) return _assets.TryGetValue(token, out var asset) ? Math.Max(0, Environment.TickCount64 - asset.Started) : 0; }

    public void Synchronize(IEnumerable<(string Entity, int Side)> visible)
    {
        lock (_sync)
        {
            if (_disposed) return;
            // Keeps only entities prefixed "sticker:" and collapses duplicates to their largest
            // side, so ("sticker:a",32) and ("sticker:a",96) yield 96.
            var wanted = visible.Where(static item => item.Entity.StartsWith("sticker:", StringComparison.Ordinal))
                .GroupBy(static item => item.Entity, StringComparer.Ordinal).ToDictionary(static group => group.Key, static group => group.Max(item => item.Side), StringComparer.Ordinal);
            _wanted.Clear();
            foreach (var entry in wanted) _wanted.Add(entry.Key, entry.Value);
            // Failures are forgotten for tokens that are no longer visible, so those tokens are
            // retried if they reappear.
            _failed.IntersectWith(wanted.Keys);
            foreach (var token in _assets.Keys.Where(token => !wanted.ContainsKey(token)).ToArray())
            {
                // A retired asset drops its frame, cancels its lifetime and releases its lease.
                // Its reader survives in _retiring if a decode is still running; otherwise the
                // reader is disposed now.
                var retired = _assets[token]; retired.Frame = null; retired.Lifetime.Cancel(); retired.Lease.Dispose(); _assets.Remove(token);
                _version++;
                if (retired.Decoding) _retiring.Add(retired); else { retired.Reader?.Dispose(); retired.Reader = null; retired.Lifetime.Dispose(); }
            }
            foreach (var (token, side) in wanted)
            {
                // New tokens only start a lease; their side is read from _wanted when the lease
                // arrives.
                if (!_assets.TryGetValue(token, out var asset)) { StartLease(token); continue; }
                asset.Side = Math.Clamp(side, 1, 4096);
                asset.Wanted = asset.Timing.FrameAt(Environment.TickCount64 - asset.Started);
            }
            // Rebalancing runs before the worker starts so that suppression reflects the new
            // sides.
            RebalanceFrames();
            StartWorker();
        }
    }
    private void StartLease(string token)
    {
        // Skips tokens that already failed, and skips tokens already pending because Add returns
        // false for a duplicate.
        if (_failed.Contains(token) || !_pending.Add(token)) return;
        // Completed tasks are pruned so the list holds only tasks that Dispose still needs to wait
        // for.
        _leaseTasks.RemoveAll(static task => task.IsCompleted);
        _leaseTasks.Add(Task.Run(async () =>
        {
            try
            {
                // A null lease is turned into an exception so the general catch marks the token as
                // failed.
                var lease = await UserEmojiStickerStore.Current!.AcquireAsync(token, _cancellation.Token).ConfigureAwait(false) ?? throw new KeyNotFoundException(token);
                lock (_sync)
                {
                    _pending.Remove(token);
                    // The lease is kept only if the player is still alive, the token is still
                    // wanted and no asset exists for it; otherwise it is released immediately.
                    if (_disposed) lease.Dispose();
                    else if (_wanted.TryGetValue(token, out var side) && !_assets.ContainsKey(token))
                    { _assets[token] = new(lease) { Side = side }; _version++; RebalanceFrames(); StartWorker(); }
                    else lease.Dispose();
                }
            }
            catch (OperationCanceledException) { lock (_sync) _pending.Remove(token); }
            catch { lock (_sync) { _pending.Remove(token); _failed.Add(token); } }
        }));
    }
    public void Tick()
    {
        lock (_sync)
        {
            if (_disposed) return;
            // Wanted frames come from the elapsed time since each asset started; the worker starts
            // only if some asset now differs.
            foreach (var asset in _assets.Values) asset.Wanted = asset.Timing.FrameAt(Environment.TickCount64 - asset.Started);
            StartWorker();
        }
    }
    /// <summary>
    /// Scales the sticker down to fit Side and never up, at 4 bytes per pixel. For example, 512×256
    /// at side 128 gives a scale of 0.25 and 128·64·4 = 32_768 bytes.
    /// </summary>
    private static long DisplayFrameBytes(Asset asset)
    {
        var sticker = asset.Lease.Entry;
        var scale = Math.Min(1d, asset.Side / (double)Math.Max(sticker.Width, sticker.Height));
        return checked((long)Math.Ceiling(sticker.Width * scale) * (long)Math.Ceiling(sticker.Height * scale) * 4);
    }
    /// <summary>
    /// Reserves width·height·8 plus the file size for GIF readers, the same formula the reader pool
    /// uses; other formats count 0.
    /// </summary>
    private static long ReaderBytes(Asset asset) => asset.Lease.Entry.Format == "gif" ? checked((long)asset.Lease.Entry.Width * asset.Lease.Entry.Height * 8 + asset.Lease.Entry.OriginalBytes) : 0L;
    private void RebalanceFrames()
    {
        // Retiring GIF readers stay alive until their background read
        // observes cancellation, so they count against the budget.
        var used = _retiring.Sum(ReaderBytes);
        // Assets that are not suppressed get the budget first; suppressed
        // ones only fill what is left.
        foreach (var asset in _assets.Values.OrderBy(static asset => asset.Suppressed))
        {
            // Uses the larger of the target frame and the frame currently held, because the held
            // frame remains until it is replaced.
            long frameBytes = checked(Math.Max(DisplayFrameBytes(asset), asset.Frame?.Pixels.Length ?? 0) + ReaderBytes(asset));
            // The comparison subtracts from the budget instead of adding to used, which avoids
            // overflow. For example, with an 8_388_608 budget and 8_000_000 used, a 524_288-byte
            // asset is suppressed.
            var accepted = !asset.Failed && !(frameBytes > MaximumDecodedFrameBytes - used);
            if (accepted) used += frameBytes;
            if (asset.Suppressed != !accepted) { asset.Suppressed = !accepted; _version++;
                // Resetting Loaded and LoadedSide makes NeedsFrame true again once the asset is
                // readmitted. The reader is kept while a decode is using it.
                if (!accepted) { asset.Frame = null; asset.Loaded = -1; asset.LoadedSide = 0; if (!asset.Decoding) { asset.Reader?.Dispose(); asset.Reader = null; } } }
        }
    }
    private void StartWorker()
    {
        // A loop that is still running is left alone, so this method starts at most one loop at a
        // time.
        if (_loading is { IsCompleted: false }) return;
        if (!_assets.Values.Any(NeedsFrame)) return;
        _loading = Task.Run(WorkLoop, _cancellation.Token);
    }
    private static bool NeedsFrame(Asset asset) => !asset.Failed && !asset.Suppressed && (asset.Wanted != asset.Loaded || asset.Side != asset.LoadedSide);
    public void Dispose()
    {
        Asset[] assets;
        UserEmojiStickerLease[] leases;
        lock (_sync)
        {
            // Repeated calls return early, so cleanup runs only once.
            if (_disposed) return;
            _disposed = true;
            _cancellation.Cancel();
            Ready = null;
            assets = _assets.Values.Concat(_retiring).Distinct().ToArray();
            // Only live assets' leases are collected, because retiring assets already released
            // theirs when they were retired.
            leases = _assets.Values.Select(asset => asset.Lease).ToArray();
            // Moving every asset into _retiring keeps PreviewMemoryBytes counting them until the
            // deferred cleanup runs.
            foreach (var asset in assets) { asset.Frame = null; asset.Lifetime.Cancel(); _retiring.Add(asset); }
            _assets.Clear();
            // Readers, lifetimes, leases and the cancellation source are disposed only after the
            // lease tasks and the worker finish, because those tasks may still use them.
            Task.WhenAll([.. _leaseTasks, .. _loading is { } load ? [load] : Array.Empty<Task>()]).ContinueWith(_ =>
            {
                lock (_sync)
                {
                    foreach (var asset in assets) { asset.Reader?.Dispose(); asset.Reader = null; asset.Lifetime.Dispose(); }
                    _retiring.Clear();
                }
                foreach (var lease in leases) lease.Dispose();
                _cancellation.Dispose();
            }, TaskScheduler.Default);
        }
    }
}

/*
 * Keeps one sticker lease per wanted token for a document, acquiring missing leases in the
 * background from UserEmojiStickerStore.Current and releasing leases whose tokens are no longer
 * referenced. Every collection is guarded by _sync. Start runs under that lock and removes
 * duplicate loads through _pending. _failed remembers tokens whose acquisition threw, so plain
 * synchronization does not keep retrying them. Ready fires after each lease is stored.
 */
namespace TalteNor.Core;

public sealed class StickerDocumentAssets : IDisposable
{
    private readonly object _sync = new();
    private readonly Dictionary<string, UserEmojiStickerLease> _leases = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Task<bool>> _pending = new(StringComparer.Ordinal);
    private readonly HashSet<string> _wanted = new(StringComparer.Ordinal), _failed = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _lifetime = new();
    private bool _disposed;

    public event EventHandler? Ready;
    public bool IsDisposed { get { lock (_sync) return _disposed; } }
    public IReadOnlyCollection<UserEmojiStickerLease> Leases { get { lock (_sync) return _leases.Values.ToArray(); } }
    public bool Contains(string token) { lock (_sync) return _leases.ContainsKey(token); }

    public void Synchronize(IEnumerable<string> tokens)
    {
        var retained = tokens.Where(UserEmojiStickerStore.IsToken).ToHashSet(StringComparer.Ordinal);
        lock (_sync)
        {
            if (_disposed) return;
            // Intersecting and then unioning makes _wanted exactly the retained set, and failures
            // recorded for dropped tokens are forgotten.
            _wanted.IntersectWith(retained); _wanted.UnionWith(retained); _failed.IntersectWith(retained);
            // Retry is false here, so tokens that already failed stay failed until EnsureAsync
            // asks for them again.
            foreach (var token in retained) Start(token, false);
            foreach (var stale in _leases.Keys.Where(token => !retained.Contains(token)).ToArray()) { _leases[stale].Dispose(); _leases.Remove(stale); }
        }
    }

    public Task<bool> EnsureAsync(string token, CancellationToken cancellation = default)
    {
        // Strings that are not sticker tokens need no lease and count as success.
        if (!UserEmojiStickerStore.IsToken(token)) return Task.FromResult(true);
        lock (_sync)
        {
            if (_disposed) return Task.FromResult(false);
            _wanted.Add(token);
            // The cancellation token ends only this wait; the load itself stops only on Dispose.
            return Start(token, true).WaitAsync(cancellation);
        }
    }

    public async Task SynchronizeAsync(IEnumerable<string> tokens, CancellationToken cancellation = default)
    {
        var wanted = tokens.Where(UserEmojiStickerStore.IsToken).Distinct(StringComparer.Ordinal).ToArray();
        Synchronize(wanted);
        // Any token that could not be loaded turns into an InvalidManifest failure, including a
        // token that was no longer wanted when its lease arrived.
        if ((await Task.WhenAll(wanted.Select(token => EnsureAsync(token, cancellation))).ConfigureAwait(false)).Any(result => !result))
            throw new UserEmojiStickerException(UserEmojiStickerFailure.InvalidManifest, null, null);
    }

    /// <summary>
    /// Callers hold _sync. Because the task's finally also takes _sync, the task cannot remove
    /// itself from _pending before it has been stored there.
    /// </summary>
    private Task<bool> Start(string token, bool retry)
    {
        if (_leases.ContainsKey(token)) return Task.FromResult(true);
        if (_pending.TryGetValue(token, out var pending)) return pending;
        if (!retry && _failed.Contains(token)) return Task.FromResult(false);
        _failed.Remove(token);
        return _pending[token] = Task.Run(async () =>
        {
            try
            {
                // A null lease is handled like a thrown failure and marks the token failed.
                var lease = await UserEmojiStickerStore.Current!.AcquireAsync(token, _lifetime.Token).ConfigureAwait(false) ?? throw new KeyNotFoundException(token);
                lock (_sync)
                {
                    // A lease that arrives after Dispose, or after its token was dropped, is
                    // released at once; this returns false without marking the token failed.
                    if (_disposed || !_wanted.Contains(token)) { lease.Dispose(); return false; }
                    if (_leases.TryGetValue(token, out var stale)) stale.Dispose();
                    _leases[token] = lease;
                }
                // Ready is raised outside the lock so handlers can call back into this object.
                Ready?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch { lock (_sync) _failed.Add(token); return false; }
            finally { lock (_sync) _pending.Remove(token); }
        });
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return; _disposed = true; _lifetime.Cancel(); Ready = null;
            foreach (var lease in _leases.Values) lease.Dispose(); _leases.Clear(); _wanted.Clear();
            // The token source is disposed only after pending loads finish, because they still
            // observe its token.
            Task.WhenAll(_pending.Values.ToArray()).ContinueWith(_ => _lifetime.Dispose(), TaskScheduler.Default);
        }
    }
}

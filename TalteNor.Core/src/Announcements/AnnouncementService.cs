/*
 * Fetches the announcement feed from one or two mirror sources, picks a single copy, stores it
 * through AnnouncementStore, and returns a snapshot filtered by locale, version and platform.
 * RefreshAsync runs one call at a time through a one-slot semaphore and is throttled by an
 * in-memory last-attempt time. GetCachedAsync and MarkReadAsync read the store directly and do not
 * take that gate. Storage failures of a fixed set of exception types become status values rather
 * than exceptions, while cancellation still propagates. Dispose cancels in-flight refreshes
 * through a lifetime token that is linked into each one.
 */
using System.Text.Json;

namespace TalteNor.Core.Announcements;

public sealed partial class AnnouncementService : IDisposable
{
    /// <summary>
    /// Release-asset location on the first mirror; by default it is fetched alongside the Gitee
    /// location.
    /// </summary>
    public static Uri GitHubChannelUri { get; } = new(
        "https://github.com/example-owner/Screenshot/releases/download/" +
        "announcements/TalteNor-Announcements.json");
    public static Uri GiteeChannelUri { get; } = new(
        "https://gitee.com/example-owner/screenshot/releases/download/" +
        "announcements/TalteNor-Announcements.json");
    private readonly AnnouncementStore _store;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    /// <summary>
    /// Allows one refresh at a time, so the throttle check, the write to _lastAttempt and the store
    /// writes never interleave between callers.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose; each refresh links this token with the caller's token, so disposal
    /// aborts pending waits and fetches.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly IReadOnlyList<Uri> _sources;
    /// <summary>
    /// Kept in memory only, so a new service instance always performs its first refresh regardless
    /// of what the store holds.
    /// </summary>
    private DateTimeOffset? _lastAttempt;
    /// <summary>
    /// An int so that Interlocked.Exchange in Dispose can make disposal run once.
    /// </summary>
    private int _disposed;
    private readonly AnnouncementPlatform _platform;
    private readonly Version _appVersion;

    internal AnnouncementService(
        AnnouncementStore store,
        HttpClient http,
        AnnouncementPlatform platform,
        Version appVersion,
        Func<DateTimeOffset>? utcNow = null,
        IReadOnlyList<Uri>? sources = null,
        bool ownsHttp = false)
    {
        _store = store;
        _http = http;
        _ownsHttp = ownsHttp;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        ArgumentNullException.ThrowIfNull(appVersion);
        _platform = platform;
        // Drops the revision and turns an unset build (-1) into 0, so Version(2, 3) is stored as
        // 2.3.0.
        _appVersion = new Version(
            appVersion.Major,
            appVersion.Minor,
            Math.Max(0, appVersion.Build));
        AnnouncementFeedCodec.PlatformKey(platform);
        // Copies the caller's list so later changes to it have no effect; the default order is
        // Gitee first, then GitHub.
        _sources = sources?.ToArray() ?? [GiteeChannelUri, GitHubChannelUri];
        // An empty list, more than two sources, or any source rejected by IsSafeLink makes
        // construction fail.
        if (_sources.Count is < 1 or > 2 || _sources.Any(source => !IsSafeLink(source)))
            throw new ArgumentException("Invalid announcement sources.", nameof(sources));
    }

    /// <summary>
    /// Raised synchronously on the calling thread when a refresh replaces or clears a stored feed,
    /// or when a read mark changes the store.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Presents whatever is stored without touching the network or the throttle; if the store
    /// cannot be read, it returns an empty snapshot marked StorageUnavailable.
    /// </summary>
    public async Task<AnnouncementSnapshot> GetCachedAsync(string locale, Version currentVersion, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        try
        {
            var state = await _store.ReadAsync(cancellationToken).ConfigureAwait(false);
            return Present(state, locale, currentVersion, AnnouncementFetchStatus.Cached, true);
        }
        catch (Exception exception) when (StorageError(exception))
        {
            return AnnouncementSnapshot.Empty with
            {
                Status = AnnouncementFetchStatus.StorageUnavailable
            };
        }
    }

    public async Task<AnnouncementSnapshot> RefreshAsync(
        string locale,
        Version currentVersion,
        CancellationToken cancellationToken,
        bool force = false)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _lifetime.Token);
        // Waiting happens before the try block, so a cancelled wait never releases a slot it did
        // not acquire.
        await _refreshGate.WaitAsync(operation.Token).ConfigureAwait(false);
        try
        {
            AnnouncementStoredState cached;
            try
            {
                cached = await _store.ReadAsync(operation.Token).ConfigureAwait(false);
            }
            catch (Exception exception) when (StorageError(exception))
            {
                return AnnouncementSnapshot.Empty with
                {
                    Status = AnnouncementFetchStatus.StorageUnavailable
                };
            }
            var now = _utcNow();
            // Example: last attempt at 10:00:00 and now 10:00:40 gives 40 s, under the one-minute
            // interval, so the cached state is returned; force skips this check.
            if (!force && _lastAttempt is { } attempt &&
                now - attempt < AnnouncementPollingPolicy.CheckInterval)
                return Present(cached, locale, currentVersion, AnnouncementFetchStatus.Cached, true);
            // Set before fetching, so a failed fetch still throttles the next non-forced call.
            _lastAttempt = now;
            // Both sources are queried in parallel; a source that fails produces a result with no
            // feed.
            var results = await Task.WhenAll(_sources.Select(source => FetchAsync(source, operation.Token)))
                .ConfigureAwait(false);
            // Discards feeds stamped more than five minutes after the local clock.
            var valid = results.Select(result => result.Feed).OfType<AnnouncementFeed>()
                .Where(feed => feed.GeneratedAt <= now.AddMinutes(5)).ToArray();
            if (valid.Length == 0)
            {
                // Previous stable deployments have no announcement asset.
                // Only clean NotFound proves its absence; forbidden/rate/
                // network/body problems must still reveal mirror drift.
                if (results.All(result => result.Missing))
                {
                    try
                    {
                        // Every source reported the asset missing, so the stored feed is removed,
                        // and Changed fires only if a feed was stored before.
                        await _store.ClearFeedAsync(operation.Token).ConfigureAwait(false);
                    }
                    catch (Exception exception) when (StorageError(exception))
                    {
                        return Present(cached, locale, currentVersion,
                            AnnouncementFetchStatus.StorageUnavailable, true);
                    }
                    if (cached.Feed is not null)
                        Changed?.Invoke(this, EventArgs.Empty);
                    return AnnouncementSnapshot.Empty with
                    {
                        Status = AnnouncementFetchStatus.Updated,
                        IsCached = false
                    };
                }
            }
            if (valid.Length == 0)
                return Present(cached, locale, currentVersion, AnnouncementFetchStatus.Unavailable, true);
            // Picks the newest timestamp and then the highest sequence at that timestamp; for
            // example, A at 12:00 with sequence 5 and B at 12:00 with sequence 7 selects B.
            var newest = valid.Max(feed => feed.GeneratedAt);
            var newestFeeds = valid.Where(feed => feed.GeneratedAt == newest).ToArray();
            var highest = newestFeeds.Max(feed => feed.Sequence);
            var switchFeeds = newestFeeds.Where(feed => feed.Sequence == highest).ToArray();
            // Timestamp collision means source divergence, not mirror lag.
            if (switchFeeds.Select(feed => feed.Fingerprint).Distinct(StringComparer.Ordinal).Count() != 1)
                return Present(cached, locale, currentVersion, AnnouncementFetchStatus.Unavailable, true);
            var feedToStore = switchFeeds[0];
            bool changed;
            AnnouncementStoredState state;
            try
            {
                changed = await _store.SaveFeedAsync(feedToStore, now, operation.Token).ConfigureAwait(false);
                // Re-reads the store so the snapshot reflects the persisted feed, fetch time and
                // read keys rather than the in-memory candidate.
                state = await _store.ReadAsync(operation.Token).ConfigureAwait(false);
            }
            catch (Exception exception) when (StorageError(exception))
            {
                return Present(cached, locale, currentVersion,
                    AnnouncementFetchStatus.StorageUnavailable, true);
            }
            // Raised while the gate is still held, so a handler that awaits RefreshAsync on this
            // instance would wait until this call returns.
            if (changed) Changed?.Invoke(this, EventArgs.Empty);
            var status = changed
                ? AnnouncementFetchStatus.Updated
                : AnnouncementFetchStatus.NotModified;
            return Present(state, locale, currentVersion, status, false);
        }
        finally { _refreshGate.Release(); }
    }

    public async Task<bool> MarkReadAsync(string id, int revision, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        try
        {
            // Reuse the persisted feed, not only the current presented slice:
            // exposed notice controls can mark an entry beyond visible capacity.
            var state = await _store.ReadAsync(cancellationToken).ConfigureAwait(false);
            // Matches id, revision and the service platform; when an entry matches, its codec read
            // identity is stored with revision 1, otherwise the raw id and revision are stored.
            var entry = state.Feed?.Entries.FirstOrDefault(entry =>
                entry.Id == id && entry.Revision == revision && entry.Platform == _platform);
            var readId = entry is null ? id : AnnouncementFeedCodec.EntryReadIdentity(entry);
            var changed = await _store.MarkReadAsync(readId, entry is null ? revision : 1,
                _utcNow(), cancellationToken).ConfigureAwait(false);
            if (changed) Changed?.Invoke(this, EventArgs.Empty);
            return changed;
        }
        catch (Exception exception) when (StorageError(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// A null or relative URI fails before the codec check; asset links are not accepted here.
    /// </summary>
    public static bool IsSafeLink(Uri? link) =>
        link is { IsAbsoluteUri: true } &&
        AnnouncementFeedCodec.TrySafeLink(link.AbsoluteUri, out _, allowAssets: false);

    /// <summary>
    /// The version argument is the caller's, not _appVersion; the feed identity is null when no
    /// feed is stored.
    /// </summary>
    private AnnouncementSnapshot Present(
        AnnouncementStoredState state,
        string locale,
        Version version,
        AnnouncementFetchStatus status,
        bool cached) => new(
            AnnouncementFeedCodec.Select(
                state.Feed, locale, version, _platform,
                _utcNow(), state.ReadKeys),
            cached,
            state.FetchedAt,
            status,
            state.Feed is null ? null : AnnouncementFeedCodec.Identity(state.Feed));

    /// <summary>
    /// OperationCanceledException is not in this list, so cancellation always reaches the caller
    /// instead of becoming a status.
    /// </summary>
    private static bool StorageError(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or JsonException or
            InvalidOperationException or NotSupportedException or ArgumentException;

    /// <summary>
    /// The dot prefix makes api.github.com match while notgithub.com does not.
    /// </summary>
    private static bool TrustedAssetHost(string host) =>
        new[] { "github.com", "githubusercontent.com", "gitee.com", "giteeusercontent.com" }
            .Any(domain => host.Equals(domain, StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A null Feed means nothing usable was fetched; Missing marks the results that count as the
    /// asset being absent in RefreshAsync.
    /// </summary>
    private sealed record FetchResult(AnnouncementFeed? Feed, bool Missing = false);

    public void Dispose()
    {
        // Only the first call proceeds; later or concurrent calls return immediately.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _lifetime.Cancel();
        // The HttpClient is disposed only when this instance was given ownership of it.
        if (_ownsHttp) _http.Dispose();
        _lifetime.Dispose();
    }
}

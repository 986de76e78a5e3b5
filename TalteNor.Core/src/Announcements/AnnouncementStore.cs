/*
 * Keeps a per-directory JSON record of which announcements were read, while the current feed and
 * its fetch time live only in this instance's fields. Every public operation runs on the thread
 * pool inside WithLease, which holds an exclusive lock file for the whole read-modify-write cycle.
 * ReadState loads and validates the file, moving schema 1 keys to schema 2 identities, and
 * WriteState replaces it through a temporary file. PromoteReceipts copies older read keys onto
 * per-entry identities of the known feed. Link and reparse-point checks run before each file
 * access.
 */
using System.Diagnostics;
using System.IO;

namespace TalteNor.Core.Announcements;

internal sealed record AnnouncementStoredState(
    AnnouncementFeed? Feed,
    DateTimeOffset? FetchedAt,
    IReadOnlySet<string> ReadKeys);

internal sealed class AnnouncementStore
{
    /// <summary>
    /// Caps the number of stored read keys; receipts and promotions stop being added once the
    /// dictionary reaches this size.
    /// </summary>
    internal const int MaximumReadKeys = 4096;
    /// <summary>
    /// Upper bound, 1 MiB, for both the file read back and the serialized bytes about to be
    /// written.
    /// </summary>
    private const int MaximumStateBytes = 1024 * 1024;
    private readonly string _directory;
    private readonly string _path;
    private readonly string _lockPath;
    private readonly AnnouncementPlatform _platform;
    private AnnouncementFeed? _feed;
    private DateTimeOffset? _fetchedAt;

    internal AnnouncementStore(string directory, AnnouncementPlatform platform = AnnouncementPlatform.Windows)
    {
        // The path must be fully qualified with no "." or ".." segments, so the directory used is
        // the one given rather than one resolved from the working directory.
        if (!Path.IsPathFullyQualified(directory) ||
            directory.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar])
                .Any(static part => part is "." or ".."))
        {
            throw new ArgumentException("An absolute announcement storage directory is required.", nameof(directory));
        }

        _directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        _path = Path.Combine(_directory, "state.json");
        _lockPath = Path.Combine(_directory, "state.lock");
        _platform = platform;
        // The result is discarded; the call is kept only for whatever checking it does on the
        // platform value.
        _ = AnnouncementFeedCodec.PlatformKey(platform);
    }

    internal Task<AnnouncementStoredState> ReadAsync(CancellationToken cancellationToken)
        => Task.Run(() => WithLease(cancellationToken, () =>
        {
            StateFile state = ReadState();
            // Promotion depends on the in-memory feed, so a store that has not saved a feed yet
            // returns the file's keys unchanged.
            if (PromoteReceipts(state, _feed))
            {
                WriteState(state, cancellationToken);
            }
            return Snapshot(state);
        }), cancellationToken);

    internal Task<bool> SaveFeedAsync(
        AnnouncementFeed feed,
        DateTimeOffset fetchedAt,
        CancellationToken cancellationToken)
        => Task.Run(() => WithLease(cancellationToken, () =>
        {
            StateFile state = ReadState();
            // The non-short-circuit | runs both promotions, so receipts for the previous feed and
            // the new one are both added before a single write.
            if (PromoteReceipts(state, _feed) | PromoteReceipts(state, feed))
            {
                WriteState(state, cancellationToken);
            }
            // Only the in-memory fields change here; a first save compares against null and
            // reports a change.
            bool changed = _feed?.Fingerprint != feed.Fingerprint;
            _feed = feed;
            _fetchedAt = fetchedAt;
            return changed;
        }), cancellationToken);

    internal Task ClearFeedAsync(CancellationToken cancellationToken)
        => Task.Run(() => WithLease(cancellationToken, () =>
        {
            // The state is read only so that a damaged or linked file still fails this call under
            // the lease.
            _ = ReadState();
            _feed = null;
            _fetchedAt = null;
            return true;
        }), cancellationToken);

    internal Task<bool> MarkReadAsync(
        string id,
        int revision,
        DateTimeOffset readAt,
        CancellationToken cancellationToken)
    {
        // Bad ids and revisions outside 1 to 1,000,000 return false without taking the lease or
        // touching disk.
        if (!AnnouncementFeedCodec.ValidId(id) || revision is < 1 or > 1_000_000)
        {
            return Task.FromResult(false);
        }
        return Task.Run(() => WithLease(cancellationToken, () =>
        {
            StateFile state = ReadState();
            // GUID ids are normalised to their lowercase "D" form; any other id goes through the
            // legacy identity for this store's platform and revision.
            string identity = Guid.TryParseExact(id, "D", out var receiptId) && receiptId != Guid.Empty
                ? receiptId.ToString("D")
                : AnnouncementFeedCodec.LegacyReadIdentity(_platform, id, revision);
            // An existing receipt returns true without rewriting the file, so the first read time
            // is kept.
            if (state.Read.ContainsKey(identity))
            {
                return true;
            }
            // At the cap a new receipt is refused and false is returned.
            if (state.Read.Count >= MaximumReadKeys)
            {
                return false;
            }
            state.Read.Add(identity, readAt);
            PromoteReceipts(state, _feed);
            WriteState(state, cancellationToken);
            return true;
        }), cancellationToken);
    }

    /// <summary>
    /// Waits for an exclusive handle on the lock file, retrying every 25 ms; after about 2 seconds
    /// the next IOException propagates to the caller. Disposing the handle at the end of the using
    /// block releases the lock for other processes.
    /// </summary>
    private T WithLease<T>(CancellationToken cancellationToken, Func<T> operation)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!SafeAncestors(_directory))
        {
            throw new IOException("Announcement storage is linked.");
        }
        Directory.CreateDirectory(_directory);
        var clock = Stopwatch.StartNew();
        FileStream? lease = null;
        while (lease is null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Checked on every attempt because the lock file or a parent may be replaced by a link
            // while waiting.
            if (!SafeAncestors(_directory) || !SafeFile(_lockPath))
            {
                throw new IOException("Announcement storage is linked.");
            }
            try
            {
                lease = new FileStream(
                    _lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException) when (clock.Elapsed < TimeSpan.FromSeconds(2))
            {
                Thread.Sleep(25);
            }
        }
        using (lease)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return operation();
        }
    }

    /// <summary>
    /// A missing file yields an empty schema 2 state; an empty, oversized, unparsable or invalid
    /// file throws IOException rather than being reset.
    /// </summary>
    private StateFile ReadState()
    {
        if (!SafeAncestors(_directory) || !SafeFile(_path))
        {
            throw new IOException("Announcement state is linked.");
        }
        if (!File.Exists(_path))
        {
            return new StateFile();
        }
        StateFile? state;
        using (var stream = new FileStream(
            _path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read))
        {
            long length = stream.Length;
            if (length <= 0 || length > MaximumStateBytes)
            {
                throw new IOException("Invalid announcement state size.");
            }
            state = System.Text.Json.JsonSerializer.Deserialize<StateFile>(
                stream,
                AnnouncementFeedCodec.JsonOptions);
        }
        // Schema 1 keys must match the legacy text form, schema 2 keys must be non-empty GUIDs in
        // "D" form, and the key count must stay within the cap.
        if (state is null or not ({ SchemaVersion: 1 or 2 }) ||
            state.Read is null ||
            state.Read.Count > MaximumReadKeys ||
            state.Read.Keys.Any(key => state.SchemaVersion == 1
                ? !ValidReadKey(key)
                : !Guid.TryParseExact(key, "D", out var identity) || identity == Guid.Empty))
        {
            throw new IOException("Invalid announcement state.");
        }
        if (state.SchemaVersion == 1)
        {
            AnnouncementFeed? cached = CachedFeed(state);
            // ToDictionary throws ArgumentException if two legacy keys map to the same identity.
            var migrated = state.Read.ToDictionary(
                pair => LegacyKeyIdentity(pair.Key),
                pair => pair.Value,
                StringComparer.Ordinal);
            // The new state keeps only the receipts with the default schema 2, so the cached feed
            // JSON and fetch time are dropped once they have been used for promotion.
            state = new StateFile { Read = migrated };
            PromoteReceipts(state, cached);
            WriteState(state, CancellationToken.None);
        }
        return state;
    }

    /// <summary>
    /// For each entry of this platform without its own receipt, a receipt is added when the whole
    /// feed's legacy identity, the entry's legacy revision key or its legacy batch key was read.
    /// The feed-wide time is preferred. For example, if the feed identity was read at time T, every
    /// entry of this platform gets a receipt stamped T. Returns true if anything was added.
    /// </summary>
    private bool PromoteReceipts(StateFile state, AnnouncementFeed? feed)
    {
        if (feed is null)
        {
            return false;
        }
        bool hasLegacyBatch = state.Read.TryGetValue(
            AnnouncementFeedCodec.Identity(feed),
            out DateTimeOffset batchReadAt);
        var promoted = false;
        foreach (AnnouncementEntry entry in feed.Entries.Where(entry => entry.Platform == _platform))
        {
            string identity = AnnouncementFeedCodec.EntryReadIdentity(entry);
            if (state.Read.ContainsKey(identity))
            {
                continue;
            }
            bool hasRevision = state.Read.TryGetValue(
                AnnouncementFeedCodec.LegacyReadIdentity(_platform, entry.Id, entry.Revision),
                out DateTimeOffset revisionReadAt);
            if (!hasRevision)
            {
                string? platformBatch = AnnouncementFeedCodec.LegacyBatchIdentity(entry);
                if (platformBatch is not null)
                {
                    hasRevision = state.Read.TryGetValue(platformBatch, out revisionReadAt);
                }
            }
            if ((hasLegacyBatch || hasRevision) && state.Read.Count < MaximumReadKeys)
            {
                state.Read.Add(identity, hasLegacyBatch ? batchReadAt : revisionReadAt);
                promoted = true;
            }
        }
        return promoted;
    }

    private void WriteState(StateFile state, CancellationToken cancellationToken)
    {
        // The size check is done on the serialized bytes before any file is created, so an
        // oversized state leaves the current file untouched.
        byte[] data = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            state,
            AnnouncementFeedCodec.JsonOptions);
        if (data.Length > MaximumStateBytes)
        {
            throw new IOException("Announcement state exceeds its limit.");
        }
        // A random name makes each write use a new temporary file, and CreateNew fails instead of
        // reusing an existing one.
        string temporary = Path.Combine(
            _directory,
            "state-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            if (!SafeAncestors(_directory) || !SafeFile(_path))
            {
                throw new IOException("Announcement state is linked.");
            }
            using (var stream = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                stream.Write(data);
                // Flushing to disk before the move means the renamed file already holds the full
                // data.
                stream.Flush(flushToDisk: true);
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!SafeAncestors(_directory) || !SafeFile(_path))
            {
                throw new IOException("Announcement state changed.");
            }
            // The file is replaced in one move, so readers see either the old or the new state,
            // never a partial write.
            File.Move(temporary, _path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists and File.Delete has
            // nothing to remove; after a failure it clears the leftover.
            if (SafeAncestors(_directory) && SafeFile(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    private AnnouncementStoredState Snapshot(StateFile state)
        => new(_feed, _fetchedAt, new HashSet<string>(state.Read.Keys, StringComparer.Ordinal));

    private sealed class StateFile
    {
        /// <summary>
        /// Defaults to 2, so new and migrated states are written as schema 2.
        /// </summary>
        public int SchemaVersion { get; set; } = 2;
        public Dictionary<string, DateTimeOffset> Read { get; set; } = new(StringComparer.Ordinal);
        [System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string? FeedJson { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public DateTimeOffset? FetchedAt { get; set; }
    }

    /// <summary>
    /// Only called on keys that already passed ValidReadKey, so both colons exist and the revision
    /// parses. For example "windows:abc:3" gives Windows, "abc" and 3.
    /// </summary>
    private static string LegacyKeyIdentity(string key)
    {
        int first = key.IndexOf(':'), last = key.LastIndexOf(':');
        var platform = key[..first] == "windows" ? AnnouncementPlatform.Windows : AnnouncementPlatform.MacOS;
        return AnnouncementFeedCodec.LegacyReadIdentity(
            platform,
            key[(first + 1)..last],
            int.Parse(key[(last + 1)..], System.Globalization.CultureInfo.InvariantCulture));
    }

    private static AnnouncementFeed? CachedFeed(StateFile state)
    {
        if (state.FeedJson is null)
        {
            return null;
        }
        try
        {
            // Listed parse failures return null, so a bad cached feed only skips promotion; other
            // exceptions propagate.
            return AnnouncementFeedCodec.Parse(System.Text.Encoding.UTF8.GetBytes(state.FeedJson));
        }
        catch (Exception error) when (error is System.Text.Json.JsonException or
            InvalidOperationException or KeyNotFoundException or FormatException or OverflowException)
        {
            return null;
        }
    }

    private static bool ValidReadKey(string key)
    {
        int first = key.IndexOf(':'), last = key.LastIndexOf(':');
        if (first <= 0 || last <= first)
        {
            return false;
        }
        AnnouncementPlatform? platform = key[..first] switch
        {
            "windows" => AnnouncementPlatform.Windows,
            "macos" => AnnouncementPlatform.MacOS,
            _ => null
        };
        // The final comparison requires the key to equal exactly what ReadKey builds from its
        // parsed parts, so any other spelling of the same values is rejected.
        return platform is { } value
            && AnnouncementFeedCodec.ValidId(key[(first + 1)..last])
            && int.TryParse(
                key[(last + 1)..],
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out int revision)
            && revision is >= 1 and <= 1_000_000
            && key == AnnouncementFeedCodec.ReadKey(value, key[(first + 1)..last], revision);
    }

    private static bool SafeFile(string path)
    {
        // A directory at a file path counts as unsuitable.
        if (Directory.Exists(path))
        {
            return false;
        }
        // A missing path is still checked for a link target because a dangling link reports
        // File.Exists as false.
        return !File.Exists(path)
            ? new FileInfo(path).LinkTarget is null
            : (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;
    }

    /// <summary>
    /// Walks from the directory up to the root and fails if any level is a reparse point; levels
    /// that do not exist yet are still checked for a dangling link.
    /// </summary>
    private static bool SafeAncestors(string directory)
    {
        for (DirectoryInfo? current = new(directory); current is not null; current = current.Parent)
        {
            if (!current.Exists)
            {
                if (current.LinkTarget is not null)
                {
                    return false;
                }
                continue;
            }
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }
        }
        return true;
    }
}

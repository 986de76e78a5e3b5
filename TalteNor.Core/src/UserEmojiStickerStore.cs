/*
 * Keeps a per-directory library of sticker images: originals under Originals, PNG previews under
 * Previews, and a JSON manifest that lists active and retired entries. Each change takes
 * EnterAsync's two locks (an in-process semaphore, then an exclusive lock file shared with other
 * processes), reads and validates the manifest, edits it, and writes it back through a temp file,
 * which also publishes an immutable snapshot that readers use without locking. Imports take
 * prepared assets that carry staged file paths and commit them together, deleting what they moved
 * if the commit fails. Removal only retires an entry; PruneRetired deletes its files once no live
 * process holds a lease on them.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.ComponentModel;
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.Metadata;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using TalteNor.Core.Backups;

namespace TalteNor.Core;

public sealed partial class UserEmojiStickerStore
{
    /// <summary>
    /// Limits enforced by ReadWebpAnimation, Validate and the import paths. GIFs may have up to
    /// MaximumGifFrames frames; every other format is held to MaximumFrames.
    /// </summary>
    public const int MaximumItems = 2048, MaximumImportFiles = 128, MaximumFrames = 128, MaximumGifFrames = 4096;
    public const int MaximumDimension = 4096, MaximumPreviewDimension = 256;
    /// <summary>
    /// 16 MiB per original or preview file. The canvas limit is 8,388,608 pixels, so 4096x2048 is
    /// allowed exactly and 4096x4096 is rejected.
    /// </summary>
    public const long MaximumFileBytes = 16L * 1024 * 1024, MaximumCanvasPixels = 8L * 1024 * 1024;
    /// <summary>
    /// The animation budget is width * height * frames: 500x500 with 128 frames is exactly
    /// 32,000,000 and passes. The library budget sums original and preview bytes over active and
    /// retired entries.
    /// </summary>
    public const long MaximumAnimationPixels = 32_000_000L, MaximumLibraryBytes = 512L * 1024 * 1024;
    public const string BackupPrefix = "emoji-stickers";
    /// <summary>
    /// Serializes work inside this process. EnterAsync pairs it with the lock file that guards
    /// against other processes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// One store per resolved directory. On Windows, paths that differ only in case share an
    /// instance.
    /// </summary>
    private static readonly ConcurrentDictionary<string, UserEmojiStickerStore> Stores =
    new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };
    /// <summary>
    /// Written into lease files together with the PID, so PruneRetired can tell a live owner from a
    /// later process that reuses the same PID.
    /// </summary>
    private static readonly long ProcessStarted = Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks;
    private static UserEmojiStickerStore? _current;
    /// <summary>
    /// Always replaced whole by PublishSnapshot and never edited in place. It stays empty until a
    /// refresh or a write publishes the manifest.
    /// </summary>
    private Snapshot _snapshot = new(Array.Empty<UserEmojiSticker>(),
                                     FrozenDictionary<string, Resolved>.Empty);
    private UserEmojiStickerStore(string root) => DirectoryPath = root;
    public string DirectoryPath { get; }
    public event EventHandler? Changed;

    /// <summary>
    /// Reads the latest published snapshot without taking any lock. Items are in manifest order and
    /// exclude retired entries.
    /// </summary>
    public IReadOnlyList<UserEmojiSticker> Items => Volatile.Read(in _snapshot).Items;

    private string ManifestPath => Path.Combine(DirectoryPath, "manifest.json");
    private string Originals => Path.Combine(DirectoryPath, "Originals");
    private string Previews => Path.Combine(DirectoryPath, "Previews");
    private string Leases => Path.Combine(DirectoryPath, "Leases");

    /// <summary>
    /// Reloads the manifest and drops retired entries that are no longer leased. WriteManifest
    /// publishes the snapshot itself, so PublishSnapshot is only needed when nothing was pruned.
    /// </summary>
    public Task RefreshAsync(CancellationToken token = default) => Task.Run(async () =>
    {
        // The block closes before NotifyChanged, so Changed handlers run without either lock held.
        using (var gate = await EnterAsync(token).ConfigureAwait(false))
        {
            var manifest = ReadManifest();
            if (PruneRetired(manifest)) WriteManifest(manifest); else PublishSnapshot(manifest);
        }
        NotifyChanged();
    }, token);

    /// <summary>
    /// Copies the manifest and each active item's original and preview into an existing workspace
    /// folder, and returns their archive names under BackupPrefix. The lock is held for the whole
    /// copy, so the library cannot change partway through.
    /// </summary>
    public Task<IReadOnlyList<BackupFile>> ExportSnapshotAsync(
        string workspace, CancellationToken token = default) => Task.Run<IReadOnlyList<BackupFile>>(async () =>
    {
        // Every path component is checked for reparse points before anything is written.
        var folder = Path.GetFullPath(workspace); CheckPath(folder);
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
        using var gate = await EnterAsync(token).ConfigureAwait(false);
        var manifest = ReadManifest();
        if (PruneRetired(manifest)) WriteManifest(manifest); else PublishSnapshot(manifest);
        var files = new List<BackupFile>();
        // Every file written is recorded so the finally block can delete it unless the export
        // reaches the commit point.
        var created = new List<string>(); bool committed = false;
        try
        {
            var manifestPath = Path.Combine(folder, "emoji-stickers-manifest.json");
            await using (var manifestFile = new FileStream(manifestPath, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 65536, FileOptions.Asynchronous))
            {
                // Recorded before serialization starts, so a partially written manifest is removed
                // too.
                created.Add(manifestPath);
                // Retired entries are left out and the Retired list is written empty, which
                // ImportArchiveAsync requires.
                await JsonSerializer.SerializeAsync(manifestFile, new Manifest(1, manifest.Items.ToList(), new()),
                    Json, token).ConfigureAwait(false);
            }
            files.Add(new BackupFile(BackupCategory.EmojiStickers, $"{BackupPrefix}/manifest.json", manifestPath));
            // The local names use .original and .preview so both files can sit in one flat folder.
            // The archive names match what ImportArchiveAsync looks up. An item's Id serves as the
            // original's digest because import requires Id to equal the SHA-256 of the original
            // bytes.
            foreach (var currentItem in manifest.Items)
            {
                token.ThrowIfCancellationRequested();
                await CopyEntryAsync(Original(currentItem), $"{currentItem.Id}.original.{currentItem.Format}",
                    $"originals/{currentItem.Id}.{currentItem.Format}", currentItem.Id,
                    currentItem.OriginalBytes).ConfigureAwait(false);
                await CopyEntryAsync(Preview(currentItem), $"{currentItem.Id}.preview.png",
                    $"previews/{currentItem.Id}.png", currentItem.PreviewSha256,
                    currentItem.PreviewBytes).ConfigureAwait(false);
            }
            token.ThrowIfCancellationRequested(); committed = true; return files;
        }
        finally { if (!committed) foreach (var path in created) if (File.Exists(path)) File.Delete(path); }

        // Checks the source length against the manifest before copying, then hashes the copy and
        // compares it with the digest. Either mismatch throws InvalidManifest.
        async Task CopyEntryAsync(string source, string name, string archive, string digest, long length)
        {
            CheckPath(source);
            var target = Path.Combine(folder, name);
            await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
                FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                if (input.Length != length) throw new UserEmojiStickerException(
                    UserEmojiStickerFailure.InvalidManifest);
                await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 65536, FileOptions.Asynchronous);
                created.Add(target); await input.CopyToAsync(output, token).ConfigureAwait(false);
            }
            if (await HashFileAsync(target, token).ConfigureAwait(false) != digest) throw
                new UserEmojiStickerException(UserEmojiStickerFailure.InvalidManifest);
            files.Add(new BackupFile(BackupCategory.EmojiStickers, $"{BackupPrefix}/{archive}", target));
        }
    }, token);

    /// <summary>
    /// Accepts only a zip shaped like ExportSnapshotAsync output. It validates entry names, the
    /// manifest, each item's declared and actual sizes and its hashes, and re-derives each item's
    /// metadata from its original before committing.
    /// </summary>
    public Task<IReadOnlyList<UserEmojiSticker>> ImportArchiveAsync(
        string archivePath, CancellationToken token = default) => Task.Run(async () =>
    {
        CheckPath(archivePath); EnsureRoot();
        var stage = NewStage();
        try
        {
            using var archive = ZipFile.OpenRead(archivePath);
            if (archive.Entries.Count > 100_000) throw new UserEmojiStickerException(
                UserEmojiStickerFailure.TooLarge);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in archive.Entries)
            {
                // A trailing slash is trimmed, so the directory entry "emoji-stickers/" is checked
                // as "emoji-stickers".
                var name = entry.FullName.TrimEnd('/');
                // Rejects absolute names, backslashes, empty, "." or ".." segments and colons.
                // Names that differ only in case count as duplicates: "a/B" next to "a/b" fails.
                if (name.Length == 0 || name.StartsWith('/') || name.Contains('\\') ||
                    name.Split('/').Any(part => part is "" or "." or ".." ||
                        part.Contains(':', StringComparison.Ordinal)) || !names.Add(name))
                    throw new UserEmojiStickerException(UserEmojiStickerFailure.InvalidArchive);
            }
            var manifestEntry = archive.GetEntry($"{BackupPrefix}/manifest.json");
            if (manifestEntry == null) throw new UserEmojiStickerException(
                UserEmojiStickerFailure.InvalidArchive);
            var manifest = JsonSerializer.Deserialize<Manifest>(
                await ReadEntryBytesAsync(manifestEntry, 2L * 1024 * 1024).ConfigureAwait(false), Json)
                ?? throw new UserEmojiStickerException(UserEmojiStickerFailure.InvalidArchive);
            // The item cap here counts only active entries, and an archive may not carry retired
            // ones.
            if (manifest.SchemaVersion != 1 || manifest.Items == null || manifest.Retired == null ||
                manifest.Retired.Count != 0 || manifest.Items.Count > MaximumItems)
                throw new UserEmojiStickerException(UserEmojiStickerFailure.InvalidArchive);
            foreach (var item in manifest.Items) Validate(item);
            if (manifest.Items.Select(item => item.Id).Distinct(StringComparer.Ordinal).Count() !=
                manifest.Items.Count)
                throw new UserEmojiStickerException(UserEmojiStickerFailure.InvalidArchive);
            // Records every entry name the manifest accounts for, so the later scan can reject any
            // extra file under the prefix.
            var expectedEntries = new HashSet<string>(StringComparer.Ordinal) { manifestEntry.FullName };
            var prepared = new List<Prepared>(); long totalBytes = 0;
            foreach (var currentItem in manifest.Items)
            {
                token.ThrowIfCancellationRequested();
                var originalName = $"{BackupPrefix}/originals/{currentItem.Id}.{currentItem.Format}";
                var previewName = $"{BackupPrefix}/previews/{currentItem.Id}.png";
                expectedEntries.Add(originalName); expectedEntries.Add(previewName);
                var originalEntry = archive.GetEntry(originalName) ?? throw new UserEmojiStickerException(
                    UserEmojiStickerFailure.InvalidArchive);
                var previewEntry = archive.GetEntry(previewName);
                if (previewEntry == null) throw new UserEmojiStickerException(
                    UserEmojiStickerFailure.InvalidArchive);
                // Compares the zip's declared sizes with the manifest. The running total uses
                // checked arithmetic, and an overflow is turned into InvalidArchive by the catch
                // below.
                if (originalEntry.Length != currentItem.OriginalBytes || previewEntry.Length != currentItem.PreviewBytes ||
                    (totalBytes = checked(totalBytes + originalEntry.Length + previewEntry.Length)) > MaximumLibraryBytes)
                    throw new UserEmojiStickerException(UserEmojiStickerFailure.TooLarge);
                var originalData = await ReadEntryBytesAsync(originalEntry, MaximumFileBytes).ConfigureAwait(false);
                var preview = await ReadEntryBytesAsync(previewEntry, MaximumFileBytes).ConfigureAwait(false);
                // Ids are content addresses: the original's SHA-256 must equal Id, and the preview
                // must hash to PreviewSha256 and start with a PNG signature.
                if (Hash(originalData) != currentItem.Id || Hash(preview) != currentItem.PreviewSha256 ||
                    Format(preview) != "png") throw new UserEmojiStickerException(
                        UserEmojiStickerFailure.InvalidArchive);
                // Re-prepares the original so the archive cannot claim a format, size, frame
                // count, loop count or timing that the bytes do not have.
                var result = await PrepareAsync(originalData, currentItem.Name, stage, token).ConfigureAwait(false);
                var entry = result.Entry;
                if (entry.Format != currentItem.Format || entry.Width != currentItem.Width ||
                    entry.Height != currentItem.Height || entry.FrameCount != currentItem.FrameCount ||
                    entry.RepeatCount != currentItem.RepeatCount ||
                    !entry.FrameDurationsMilliseconds.SequenceEqual(currentItem.FrameDurationsMilliseconds))
                    throw new UserEmojiStickerException(UserEmojiStickerFailure.InvalidArchive);
                // Keeps the archive's Additional data on the freshly prepared entry, which points
                // at the staged files.
                prepared.Add(result with { Entry = entry with { Additional = currentItem.Additional } });
            }
            // Entries outside the prefix are ignored. Any file under the prefix that the manifest
            // does not account for fails the import.
            if (archive.Entries.Any(entry => entry.FullName.StartsWith($"{BackupPrefix}/", StringComparison.Ordinal) &&
                !entry.FullName.EndsWith('/') && !expectedEntries.Contains(entry.FullName)))
                throw new UserEmojiStickerException(UserEmojiStickerFailure.InvalidArchive);
            token.ThrowIfCancellationRequested();
            return await CommitPreparedAsync(prepared, token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or OverflowException)
        { throw new UserEmojiStickerException(UserEmojiStickerFailure.InvalidArchive, archivePath, exception); }
        finally { CleanStage(stage); }

        // Allocates exactly the declared length and reads that much. Any byte left after that
        // means the entry is longer than its header says, and it is rejected.
        async Task<byte[]> ReadEntryBytesAsync(ZipArchiveEntry entry, long maximum)
        {
            if (entry.Length < 0 || entry.Length > maximum) throw new UserEmojiStickerException(
                UserEmojiStickerFailure.TooLarge);
            var bytes = new byte[checked((int)entry.Length)];
            await using var input = entry.Open();
            await input.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
            var extra = new byte[1];
            if (await input.ReadAsync(extra, token).ConfigureAwait(false) != 0)
                throw new UserEmojiStickerException(UserEmojiStickerFailure.InvalidArchive);
            return bytes;
        }
    }, token);

    public Task<IReadOnlyList<UserEmojiSticker>> ImportAsync(IEnumerable<string> paths, CancellationToken token = default) =>
        Task.Run(() => ImportCoreAsync(paths, token), token);

    /// <summary>
    /// Reads whole files into memory and prepares each one in a private stage, then commits them
    /// all together.
    /// </summary>
    private async Task<IReadOnlyList<UserEmojiSticker>> ImportCoreAsync(IEnumerable<string> paths, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Takes one extra element so an oversized or endless sequence is not fully enumerated: a
        // 129th path is enough to throw TooLarge.
        var selected = paths.Take(MaximumImportFiles + 1).ToArray();
        if (selected.Length > MaximumImportFiles) throw new UserEmojiStickerException(UserEmojiStickerFailure.TooLarge);
        EnsureRoot();
        var stage = NewStage();
        try
        {
            var prepared = new List<Prepared>(); long selectedBytes = 0;
            foreach (var path in selected)
            {
                token.ThrowIfCancellationRequested();
                CheckPath(path);
                await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);
                // Empty files and files over 16 MiB are refused before reading. The running sum
                // covers only this selection; the whole library is checked at commit.
                if (file.Length is <= 0 or > MaximumFileBytes)
                    throw new UserEmojiStickerException(UserEmojiStickerFailure.TooLarge, path);
                selectedBytes = checked(selectedBytes + file.Length);
                if (selectedBytes > MaximumLibraryBytes)
                    throw new UserEmojiStickerException(UserEmojiStickerFailure.TooLarge, path);
                var bytes = new byte[checked((int)file.Length)];
                await file.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
                prepared.Add(await PrepareAsync(bytes, Path.GetFileName(path), stage, token).ConfigureAwait(false));
            }
            return await CommitPreparedAsync(prepared, token).ConfigureAwait(false);
        }
        finally { CleanStage(stage); }
    }

    /// <summary>
    /// Walks the RIFF chunks of a WebP file. Each chunk is a 4-byte type, a 4-byte little-endian
    /// length and a payload padded to an even size. Returns null for a still image; otherwise
    /// returns the canvas size, the loop count and the per-frame durations.
    /// </summary>
    private static WebpAnimation? ReadWebpAnimation(byte[] bytes)
    {
        // The RIFF size field excludes the 8-byte header, so it plus 8 must equal the file length.
        long size = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4, 4)) + 8L;
        if (size != bytes.Length) throw new UserEmojiStickerException(UserEmojiStickerFailure.InvalidImage);
        int width = 0, height = 0, repeat = 0;
        bool animated = false, animationChunk = false, canvasChunk = false;
        var delays = new List<int>();
        int offset = 12;
        while (offset < size)
        {
            if (size - offset < 8) throw new UserEmojiStickerException(UserEmojiStickerFailure.InvalidImage);
            var type = bytes.AsSpan(offset, 4);
            uint length = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + 4, 4));
            // An odd length adds one pad byte: a 5-byte payload moves the offset forward by 8 + 5
            // + 1 = 14.
            long next = offset + 8L + length + (length & 1U);
            if (next > size) throw new UserEmojiStickerException(UserEmojiStickerFailure.InvalidImage);
            var payload = bytes.AsSpan(offset + 8, checked((int)length));
            if (type.SequenceEqual("VP8X"u8))
            {
                if (canvasChunk || length != 10) throw new UserEmojiStickerException(UserEmojiStickerFailure.InvalidImage);
                // Bit 1 of the flags byte marks animation. Width and height are stored minus one
                // as 24-bit values.
                canvasChunk = true; animated = (payload[0] & 2) != 0;
                width = ReadUInt24(payload[4..]) + 1; height = ReadUInt24(payload[7..]) + 1;
                if (width > MaximumDimension || height > MaximumDimension ||
                    (long)width * height > MaximumCanvasPixels) throw new UserEmojiStickerException(UserEmojiStickerFailure.TooLarge);
            }
            else if (type.SequenceEqual("ANIM"u8))
            {
                // ANIM is only accepted after an animated VP8X, and only once.
                if (!animated || animationChunk || length != 6) throw new UserEmojiStickerException(UserEmojiStickerFailure.InvalidImage);
                animationChunk = true; repeat = BinaryPrimitives.ReadUInt16LittleEndian(payload[4..]);
            }
            else if (type.SequenceEqual("ANMF"u8))
            {
                if (!animated || !animationChunk || length < 16) throw new UserEmojiStickerException(UserEmojiStickerFailure.InvalidImage);
                // Frame offsets are stored in units of two pixels, and each frame must fit inside
                // the canvas.
                int xOffset = ReadUInt24(payload) * 2, yOffset = ReadUInt24(payload[3..]) * 2;
                int frameWidth = ReadUInt24(payload[6..]) + 1, frameHeight = ReadUInt24(payload[9..]) + 1;
                if ((long)xOffset + frameWidth > width || (long)yOffset + frameHeight > height)
                    throw new UserEmojiStickerException(UserEmojiStickerFailure.InvalidImage);
                delays.Add(ReadUInt24(payload[12..]));
                // With a 1000x1000 canvas, 32 frames fill the 32,000,000-pixel budget and a 33rd
                // throws TooLarge.
                if (delays.Count > MaximumFrames || (long)width * height * delays.Count > MaximumAnimationPixels)
                    throw new UserEmojiStickerException(UserEmojiStickerFailure.TooLarge);
            }
            offset = checked((int)next);
        }
        if (!animated) return null;
        if (!animationChunk || delays.Count == 0) throw new UserEmojiStickerException(UserEmojiStickerFailure.InvalidImage);
        return new(width, height, repeat, delays);
    }

    /// <summary>
    /// Identifies the format from leading signature bytes and returns the lowercase names Validate
    /// accepts. Anything else throws UnsupportedFormat.
    /// </summary>
    private static string Format(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length >= 8 && bytes[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) return "png";
        if (bytes.Length >= 3 && bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255) return "jpeg";
        if (bytes.Length >= 6 && bytes[..6].SequenceEqual("GIF87a"u8) || bytes.Length >= 6 && bytes[..6].SequenceEqual("GIF89a"u8)) return "gif";
        if (bytes.Length >= 12 && bytes[..4].SequenceEqual("RIFF"u8) && bytes[8..12].SequenceEqual("WEBP"u8)) return "webp";
        throw new UserEmojiStickerException(UserEmojiStickerFailure.UnsupportedFormat);
    }

    /// <summary>
    /// Little-endian 24-bit read: bytes 0x10, 0x00, 0x01 give 16 + 65536 = 65552.
    /// </summary>
    internal static int ReadUInt24(ReadOnlySpan<byte> value) => value[0] | value[1] << 8 | value[2] << 16;

    /// <summary>
    /// Merges prepared assets into the manifest under the lock. An existing active or retired entry
    /// is reused with its stored metadata; otherwise the prepared entry is added. Returns only
    /// entries that were new or revived; re-imports of active items are updated in place but not
    /// returned.
    /// </summary>
    private async Task<IReadOnlyList<UserEmojiSticker>> CommitPreparedAsync(
        IReadOnlyList<Prepared> prepared, CancellationToken token)
    {
        using var gate = await EnterAsync(token).ConfigureAwait(false);
        // Whatever pruning happens here is persisted by the WriteManifest at the end of a
        // successful commit.
        var manifest = ReadManifest(); PruneRetired(manifest);
        var added = new List<UserEmojiSticker>(); var installed = new List<string>(); bool complete = false;
        try
        {
            // Duplicate content within one batch keeps its first occurrence.
            foreach (var asset in prepared.DistinctBy(value => value.Entry.Id))
            {
                token.ThrowIfCancellationRequested();
                // At 2048 active items, re-importing an existing id still succeeds, but a new id
                // throws.
                if (!manifest.Items.Any(item => item.Id == asset.Entry.Id) && manifest.Items.Count >= MaximumItems)
                    throw new UserEmojiStickerException(UserEmojiStickerFailure.TooLarge);
                var item = manifest.Items.Concat(manifest.Retired).FirstOrDefault(value => value.Id == asset.Entry.Id)
                    ?? asset.Entry;
                if (item.Format != asset.Entry.Format)
                    throw new UserEmojiStickerException(UserEmojiStickerFailure.InvalidManifest);
                // If the original already exists it is hash-checked rather than overwritten.
                InstallAsset(asset.Original, Original(item), item.Id, installed);
                // The stored preview metadata is kept while its file exists. Otherwise the
                // prepared preview and its metadata replace it.
                if (!File.Exists(Preview(item))) item = item with
                {
                    PreviewSha256 = asset.Entry.PreviewSha256,
                    PreviewBytes = asset.Entry.PreviewBytes,
                    PreviewWidth = asset.Entry.PreviewWidth,
                    PreviewHeight = asset.Entry.PreviewHeight
                };
                InstallAsset(asset.Preview, Preview(item), item.PreviewSha256, installed);
                var index = manifest.Items.FindIndex(value => value.Id == asset.Entry.Id);
                if (index >= 0) manifest.Items[index] = item;
                else
                {
                    // A revived id leaves Retired, so PruneRetired no longer deletes its files.
                    manifest.Retired.RemoveAll(value => value.Id == asset.Entry.Id);
                    manifest.Items.Add(item);
                    added.Add(item);
                }
            }
            ValidateLibraryBudget(manifest);
            token.ThrowIfCancellationRequested(); WriteManifest(manifest); complete = true;
        }
        finally { if (!complete) foreach (var path in installed) if (File.Exists(path)) File.Delete(path); }
        NotifyChanged();
        return added;
    }

    public Task RemoveAsync(string token, CancellationToken cancellationToken = default) =>
        Task.Run(() => RemoveCoreAsync(token, cancellationToken), cancellationToken);

    /// <summary>
    /// Retires the item rather than deleting it. The first write records the retirement before any
    /// file is deleted, so the manifest never lists an active item whose files are gone.
    /// PruneRetired then deletes unleased files, and the second write records that. An unknown id
    /// still rewrites the manifest and prunes.
    /// </summary>
    private async Task RemoveCoreAsync(string token, CancellationToken cancellationToken)
    {
        var id = Id(token);
        using (var gate = await EnterAsync(cancellationToken).ConfigureAwait(false))
        {
            var manifest = ReadManifest();
            var item = manifest.Items.FirstOrDefault(value => value.Id == id);
            if (item != null) { manifest.Items.Remove(item); manifest.Retired.Add(item); }
            cancellationToken.ThrowIfCancellationRequested();
            WriteManifest(manifest); PruneRetired(manifest); WriteManifest(manifest);
        }
        NotifyChanged();
    }

    public Task MoveBeforeAsync(string token, string? beforeToken, CancellationToken cancellationToken = default) =>
        Task.Run(() => MoveCoreAsync(token, beforeToken, cancellationToken), cancellationToken);

    /// <summary>
    /// Moves an item to just before another, or to the end when beforeToken is null. With [A,B,C],
    /// moving C before A removes C to get [A,B], finds A at 0, and gives [C,A,B].
    /// </summary>
    private async Task MoveCoreAsync(string token, string? beforeToken, CancellationToken cancellationToken)
    {
        var id = Id(token);
        string? before = beforeToken == null ? null : Id(beforeToken);
        using (var gate = await EnterAsync(cancellationToken).ConfigureAwait(false))
        {
            var manifest = ReadManifest(); PruneRetired(manifest);
            var item = manifest.Items.FirstOrDefault(value => value.Id == id);
            // A missing item or a move before itself returns without writing and without raising
            // Changed.
            if (item == null || id == before) return;
            manifest.Items.Remove(item);
            int index = before == null ? manifest.Items.Count :
                manifest.Items.FindIndex(value => value.Id == before);
            // An unknown target throws before anything is written.
            if (index < 0) throw new UserEmojiStickerException(UserEmojiStickerFailure.InvalidManifest);
            manifest.Items.Insert(index, item);
            cancellationToken.ThrowIfCancellationRequested();
            WriteManifest(manifest);
        }
        NotifyChanged();
    }

    public IReadOnlyList<UserEmojiSticker> List() => Items;

    public string? FindPath(string token) => FindPreviewPath(token);
    public string? FindPreviewPath(string token) => Find(token, false);
    public string? FindOriginalPath(string token) => Find(token, true);
    /// <summary>
    /// Lock-free lookup. token[8..] strips the 8-character "sticker:" prefix. ById also holds
    /// retired entries, so a removed but still-leased sticker resolves. A path is null if its file
    /// was missing when the snapshot was published.
    /// </summary>
    private string? Find(string token, bool original)
    {
        if (!IsToken(token)) return null;
        var snapshot = Volatile.Read(in _snapshot);
        if (!snapshot.ById.TryGetValue(token[8..], out var item)) return null;
        return original ? item.Original : item.Preview;
    }

    /// <summary>
    /// Never waits: returns null if the semaphore or the lock file is busy. Unlike AcquireAsync, it
    /// does not reload the manifest for an unknown token.
    /// </summary>
    public UserEmojiStickerLease? Acquire(string token)
    {
        if (!IsToken(token) || !_gate.Wait(0)) return null;
        try { EnsureRoot(); using var file = TryFileLock(); return file == null ? null : AcquireLocked(token); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Waits for both locks. If the token is not in the snapshot, it republishes from disk in case
    /// another process added the item.
    /// </summary>
    public Task<UserEmojiStickerLease?> AcquireAsync(string token, CancellationToken cancellationToken = default) =>
        Task.Run<UserEmojiStickerLease?>(async () =>
        {
            if (!IsToken(token)) return null;
            using var gate = await EnterAsync(cancellationToken).ConfigureAwait(false);
            if (!Volatile.Read(in _snapshot).ById.ContainsKey(token[8..])) PublishSnapshot(ReadManifest());
            return AcquireLocked(token);
        }, cancellationToken);

    /// <summary>
    /// Caller must hold both locks. Writes a lease file named "&lt;id&gt;.&lt;guid&gt;.json", which
    /// matches PruneRetired's pattern and holds this process's PID and start ticks. Releasing the
    /// returned lease deletes that file in the background and prunes again.
    /// </summary>
    private UserEmojiStickerLease? AcquireLocked(string token)
    {
        var snapshot = Volatile.Read(in _snapshot);
        var item = snapshot.ById.GetValueOrDefault(token[8..])?.Entry;
        if (item == null || !File.Exists(Original(item)) || !File.Exists(Preview(item))) return null;
        CheckPath(Original(item)); CheckPath(Preview(item));
        var lease = Path.Combine(Leases, $"{item.Id}.{Guid.NewGuid():N}.json");
        File.WriteAllText(lease, JsonSerializer.Serialize(
            new LeaseOwner(Environment.ProcessId, ProcessStarted), Json));
        return new UserEmojiStickerLease(item, Original(item), Preview(item), () => _ = Task.Run(
            () => ReleaseLeaseAsync(lease)));
    }

    /// <summary>
    /// IO and access errors are swallowed because the call is fire-and-forget. A lease file left
    /// behind counts as active only while this process runs, and is then treated as stale.
    /// </summary>
    private async Task ReleaseLeaseAsync(string lease)
    {
        try
        {
            using var gate = await EnterAsync(CancellationToken.None).ConfigureAwait(false);
            CheckPath(lease); if (File.Exists(lease)) File.Delete(lease);
            var manifest = ReadManifest(); if (PruneRetired(manifest)) WriteManifest(manifest);
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// For each retired entry, looks for a live lease. A lease is live only if it parses, is at
    /// most 4096 bytes, and names a running process whose start time matches. Stale or unreadable
    /// leases are deleted. Unleased entries lose both files and leave Retired. Returns whether
    /// anything changed; the caller must write the manifest.
    /// </summary>
    private bool PruneRetired(Manifest state)
    {
        bool changed = false;
        // Iterates over a copy because entries are removed from Retired inside the loop.
        foreach (var item in state.Retired.ToArray())
        {
            bool active = false;
            foreach (var file in Directory.EnumerateFiles(Leases, $"{item.Id}.*.json"))
            {
                CheckPath(file);
                try
                {
                    var length = new FileInfo(file).Length;
                    var owner = length > 4096 ? null : JsonSerializer.Deserialize<LeaseOwner>(
                        File.ReadAllText(file), Json);
                    using var process = owner is { Pid: > 0, Started: > 0 }
                        ? Process.GetProcessById(owner.Pid)
                        : null;
                    // If PID 1200 now belongs to a process that started later, the start ticks
                    // differ and the lease is deleted as stale.
                    if (process is not { HasExited: false } ||
                        process.StartTime.ToUniversalTime().Ticks != owner!.Started)
                    {
                        File.Delete(file);
                        continue;
                    }
                }
                catch (ArgumentException) { File.Delete(file); continue; }
                catch (InvalidOperationException) { File.Delete(file); continue; }
                catch (JsonException) { File.Delete(file); continue; }
                catch (Win32Exception) { }
                active = true;
            }
            if (active) continue;
            foreach (var path in new[] { Original(item), Preview(item) })
            {
                CheckPath(path); if (File.Exists(path)) File.Delete(path);
            }
            state.Retired.Remove(item); changed = true;
        }
        return changed;
    }

    /// <summary>
    /// A missing manifest yields an empty version-1 manifest. Size, schema, count, per-entry,
    /// budget and id-uniqueness checks run over active and retired entries together. JSON-shaped
    /// failures become InvalidManifest; a budget breach stays TooLarge.
    /// </summary>
    private Manifest ReadManifest()
    {
        CheckPath(ManifestPath);
        if (!File.Exists(ManifestPath)) return new(1, new(), new());
        try
        {
            if (new FileInfo(ManifestPath).Length > 2L * 1024 * 1024) throw new JsonException();
            using var stream = new FileStream(ManifestPath, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var state = JsonSerializer.Deserialize<Manifest>(stream, Json) ?? throw new JsonException();
            if (state.SchemaVersion != 1 || state.Items == null || state.Retired == null ||
                state.Items.Count + state.Retired.Count > MaximumItems * 2) throw new JsonException();
            foreach (var item in state.Items.Concat(state.Retired))
                Validate(item);
            ValidateLibraryBudget(state);
            if (state.Items.Concat(state.Retired).Select(item => item.Id).Distinct(StringComparer.Ordinal).Count() !=
                state.Items.Count + state.Retired.Count) throw new JsonException();
            return state;
        }
        catch (JsonException exception)
        { throw new UserEmojiStickerException(UserEmojiStickerFailure.InvalidManifest, ManifestPath, exception); }
    }

    /// <summary>
    /// Both lists count: 32 entries with 16 MiB originals already reach 512 MiB, so any preview
    /// byte on top throws TooLarge.
    /// </summary>
    private static void ValidateLibraryBudget(Manifest state)
    {
        if (state.Items.Count + state.Retired.Count > MaximumItems * 2 ||
            state.Items.Concat(state.Retired).Sum(item => item.OriginalBytes + item.PreviewBytes) >
            MaximumLibraryBytes)
            throw new UserEmojiStickerException(UserEmojiStickerFailure.TooLarge);
    }

    /// <summary>
    /// Name length is capped at the same 256 used by SafeName. The &amp;&amp; clause binds before
    /// the surrounding ||s, so the pixel budget applies only to multi-frame non-GIF items: a
    /// 1000x1000 WebP with 33 frames fails, while the same GIF passes.
    /// </summary>
    private static void Validate(UserEmojiSticker item)
    {
        if (item == null || !ValidId(item.Id) || item.Format is not ("png" or "jpeg" or "gif" or "webp") ||
            !ValidId(item.PreviewSha256) || item.Name == null || item.Name.Length > MaximumPreviewDimension ||
            item.Width <= 0 || item.Height <= 0 ||
            item.Width > MaximumDimension || item.Height > MaximumDimension ||
            (long)item.Width * item.Height > MaximumCanvasPixels || item.FrameCount < 1 ||
            item.FrameCount > (item.Format == "gif" ? MaximumGifFrames : MaximumFrames) ||
            item.Format != "gif" && item.FrameCount > 1 &&
            (long)item.Width * item.Height * item.FrameCount > MaximumAnimationPixels ||
            item.FrameDurationsMilliseconds == null ||
            item.FrameDurationsMilliseconds.Count != item.FrameCount ||
            item.FrameDurationsMilliseconds.Any(value => value < 0) ||
            item.OriginalBytes is <= 0 or > MaximumFileBytes ||
            item.PreviewBytes is <= 0 or > MaximumFileBytes ||
            item.RepeatCount is < 0 or > ushort.MaxValue ||
            item.PreviewWidth is < 1 or > MaximumPreviewDimension ||
            item.PreviewHeight is < 1 or > MaximumPreviewDimension)
            throw new UserEmojiStickerException(UserEmojiStickerFailure.InvalidManifest);
    }

    /// <summary>
    /// Writes to a unique temp file beside the manifest and moves it over the manifest, so readers
    /// see either the old file or the new one in full. The snapshot is published only after the
    /// move succeeds.
    /// </summary>
    private void WriteManifest(Manifest state)
    {
        var temp = Path.Combine(DirectoryPath, $".manifest-{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(state, Json)); CheckPath(ManifestPath);
            File.Move(temp, ManifestPath, true);
            PublishSnapshot(state);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Builds the lookup from active and retired entries, copying each duration list into a
    /// read-only array so later edits to the manifest lists cannot reach the snapshot. Items
    /// follows manifest order; retired entries appear only in ById.
    /// </summary>
    private void PublishSnapshot(Manifest state)
    {
        var resolved = new Dictionary<string, Resolved>(StringComparer.Ordinal);
        foreach (var value in state.Items.Concat(state.Retired))
        {
            var item = value with { FrameDurationsMilliseconds = Array.AsReadOnly(
                value.FrameDurationsMilliseconds.ToArray()) };
            var original = Original(item); var preview = Preview(item);
            CheckPath(original); CheckPath(preview);
            resolved.Add(item.Id, new(item,
                File.Exists(original) ? original : null, File.Exists(preview) ? preview : null));
        }
        Volatile.Write(ref _snapshot, new(Array.AsReadOnly(state.Items.Select(
            item => resolved[item.Id].Entry).ToArray()), resolved.ToFrozenDictionary(StringComparer.Ordinal)));
    }
    private void EnsureRoot()
    {
        foreach (var path in new[] { DirectoryPath, Originals, Previews, Leases })
        {
            // Checked again after creation in case a link took the path's place. On Unix each
            // folder is reset to owner-only access on every call.
            CheckPath(path); Directory.CreateDirectory(path); CheckPath(path);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    /// <summary>
    /// An exclusive open of ".store.lock" across processes. Returns null when another holder has
    /// it; the lock lasts until the stream is disposed.
    /// </summary>
    private FileStream? TryFileLock()
    {
        var path = Path.Combine(DirectoryPath, ".store.lock"); CheckPath(path);
        try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Takes the semaphore first, then polls the lock file every 40 ms for up to 10 seconds before
    /// throwing Busy. If anything fails, including cancellation, the semaphore is released before
    /// rethrowing.
    /// </summary>
    private async Task<IDisposable> EnterAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            EnsureRoot();
            var watch = Stopwatch.StartNew();
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var file = TryFileLock();
                if (file != null) return new Held(file, _gate);
                if (watch.Elapsed > TimeSpan.FromSeconds(10))
                    throw new UserEmojiStickerException(UserEmojiStickerFailure.Busy);
                await Task.Delay(40, token).ConfigureAwait(false);
            }
        }
        catch { _gate.Release(); throw; }
    }

    /// <summary>
    /// Closes the lock file before releasing the semaphore, so the next waiter in this process
    /// finds the file lock free.
    /// </summary>
    private sealed class Held(FileStream file, SemaphoreSlim gate) : IDisposable
    {
        public void Dispose() { file.Dispose(); gate.Release(); }
    }
    private string NewStage()
    {
        var path = Path.Combine(DirectoryPath, $".stage-{Guid.NewGuid():N}");
        Directory.CreateDirectory(path); return path;
    }
    /// <summary>
    /// Deletes only the files in the stage, then removes the folder non-recursively.
    /// </summary>
    private static void CleanStage(string path)
    {
        CheckPath(path); if (!Directory.Exists(path)) return;
        foreach (var file in Directory.EnumerateFiles(path)) { CheckPath(file); File.Delete(file); }
        Directory.Delete(path, false);
    }

    /// <summary>
    /// Walks from the full path up to the root and throws LinkedPath at the first existing
    /// component that is a reparse point. Components that do not exist yet are skipped.
    /// </summary>
    private static void CheckPath(string path)
    {
        for (string? current = Path.GetFullPath(path); current != null;
             current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw new UserEmojiStickerException(UserEmojiStickerFailure.LinkedPath, current);
        }
    }
    /// <summary>
    /// Keeps the file-name part, drops control characters and cuts the result to 256 characters.
    /// </summary>
    private static string SafeName(string name) => new(Path.GetFileName(name)
        .Where(character => !char.IsControl(character)).Take(MaximumPreviewDimension).ToArray());
    /// <summary>
    /// Lowercase hex, 64 characters, the form ValidId accepts.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    private static async Task<string> HashFileAsync(string path, CancellationToken token)
    {
        await using var file = File.OpenRead(path);
        var digest = await SHA256.HashDataAsync(file, token).ConfigureAwait(false);
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>
    /// Content-addressed install. An existing destination must hash to digest and is reused,
    /// leaving the staged source for CleanStage. Otherwise the source is moved without overwriting,
    /// and the destination is recorded for rollback.
    /// </summary>
    private static void InstallAsset(string source, string destination, string digest, List<string> created)
    {
        CheckPath(destination);
        if (File.Exists(destination))
        {
            using var existing = File.OpenRead(destination);
            if (Convert.ToHexString(SHA256.HashData(existing)).ToLowerInvariant() != digest)
                throw new UserEmojiStickerException(UserEmojiStickerFailure.InvalidManifest, destination);
            return;
        }
        File.Move(source, destination, false); created.Add(destination);
    }

    /// <summary>
    /// Handler exceptions are swallowed so a failing subscriber cannot turn a change that is
    /// already written into a failed call.
    /// </summary>
    private void NotifyChanged() { try { Changed?.Invoke(this, EventArgs.Empty); } catch { } }
    public static UserEmojiStickerStore? Current
    {
        get => Volatile.Read(in _current);
        set => Volatile.Write(ref _current, value);
    }

    public static void Configure(string dataDirectory) => Current = Open(dataDirectory);

    /// <summary>
    /// Opens the store rooted at "&lt;dataDirectory&gt;/EmojiStickers" and returns the same
    /// instance for the same full path. No IO happens here; folders are created by EnsureRoot.
    /// </summary>
    public static UserEmojiStickerStore Open(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        return Stores.GetOrAdd(Path.Combine(Path.GetFullPath(dataDirectory), "EmojiStickers"),
            path => new UserEmojiStickerStore(path));
    }
    /// <summary>
    /// A valid token is "sticker:" followed by 64 lowercase hex digits; uppercase hex is rejected.
    /// </summary>
    public static bool IsToken(string? token) => token?.StartsWith("sticker:", StringComparison.Ordinal) == true && ValidId(token[8..]);
    private static bool ValidId(string? id) => id is { Length: 64 } && id.All(character => character is
        >= '0' and <= '9' or >= 'a' and <= 'f');
    private static string Id(string token) => IsToken(token) ? token[8..] : throw new UserEmojiStickerException(
        UserEmojiStickerFailure.InvalidManifest);
    /// <summary>
    /// Originals keep their format as the extension; previews are always .png.
    /// </summary>
    private string Original(UserEmojiSticker item) => Path.Combine(Originals, $"{item.Id}.{item.Format}");
    private string Preview(UserEmojiSticker item) => Path.Combine(Previews, $"{item.Id}.png");
    private sealed record WebpAnimation(int Width, int Height, int RepeatCount, List<int> Delays);
    /// <summary>
    /// JsonExtensionData collects unknown top-level properties so they survive a read-modify-write
    /// of the manifest.
    /// </summary>
    private sealed record Manifest(int SchemaVersion, List<UserEmojiSticker> Items, List<UserEmojiSticker> Retired)
    {
        [System.Text.Json.Serialization.JsonExtensionData]
        public Dictionary<string, JsonElement>? Additional { get; init; }
    }
    private sealed record LeaseOwner(int Pid, long Started);
    /// <summary>
    /// The entry plus the staged original and preview paths that InstallAsset moves into place.
    /// </summary>
    private sealed record Prepared(UserEmojiSticker Entry, string Original, string Preview);
    private sealed record Resolved(UserEmojiSticker Entry, string? Original, string? Preview);
    private sealed record Snapshot(IReadOnlyList<UserEmojiSticker> Items,
                                   FrozenDictionary<string, Resolved> ById);
}

/*
 * Drives the user emoji sticker store against real files in a temporary folder. It covers
 * importing several formats, reordering and removing entries, and leases that keep removed files
 * on disk until disposed. It also covers backup export and tamper-checked restore, document asset
 * synchronization, and the animation player with its decoded-memory budget. Fixtures come from
 * StickerImages and GifTests helpers and are written into the folder. Each Store name opens its
 * own subfolder, so one test can hold several independent stores or reopen one to check what was
 * persisted. Dispose clears the static Current, waits for background lease release and then
 * deletes the folder.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using TalteNor.Core;
using TalteNor.Core.Backups;
using static TalteNor.Tests.StickerImages;

namespace TalteNor.Tests;

// UserEmojiStickerStore.Current is static: every test that sets it lives in this one class, so none runs in parallel.
public sealed class StickerTests : IDisposable
{
    private static readonly PngEncoder Png = new();
    /// <summary>
    /// xUnit creates a class instance per test, so each test gets its own unique temporary folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("sticker-tests-").FullName;

    public void Dispose()
    {
        UserEmojiStickerStore.Current = null;
        // Leases are released in the background: wait for their files before the folder goes.
        var leases = $"{Path.DirectorySeparatorChar}Leases{Path.DirectorySeparatorChar}";
        // Polls for up to 200 × 25 ms, about 5 seconds, for lease .json files to disappear, then
        // goes on to the delete either way.
        for (var i = 0; i < 200 && Directory.GetFiles(_folder, "*.json", SearchOption.AllDirectories).Any(f => f.Contains(leases)); i++) Thread.Sleep(25);
        // Retries the delete for up to 40 IOExceptions, 25 ms apart. After that the filter is
        // false and the exception propagates.
        for (var i = 0; ; i++)
            try { Directory.Delete(_folder, true); return; }
            catch (IOException) when (i < 40) { Thread.Sleep(25); }
    }

    private string Write(string name, byte[] bytes) { var path = Path.Combine(_folder, name); File.WriteAllBytes(path, bytes); return path; }
    /// <summary>
    /// Opening the same name again reaches the same directory, which the archive test uses to check
    /// that a restore was persisted.
    /// </summary>
    private UserEmojiStickerStore Store(string name = "data") => UserEmojiStickerStore.Open(Path.Combine(_folder, name));
    /// <summary>
    /// Compares each of the four 8-bit channels of two packed pixels and allows a difference of at
    /// most 7. For example, 250 against 243 passes and 250 against 242 fails, which tolerates JPEG
    /// loss and resampling.
    /// </summary>
    private static bool Near(uint a, uint b) => Enumerable.Range(0, 4).All(i => Math.Abs((int)(a >> 8 * i & 255) - (int)(b >> 8 * i & 255)) < 8);
    /// <summary>
    /// Polls for up to about 5 seconds and returns quietly on timeout, so callers assert the
    /// condition afterwards.
    /// </summary>
    private static async Task Until(Func<bool> done) { for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25); }

    [Fact]
    public async Task ImportAsync_GivesEntryPreviewAndTimingsForEachFormat()
    {
        var store = Store();
        // Each entry holds a file name, the encoded bytes and the expected colour of the preview's
        // bottom-right pixel.
        var files = new (string Name, byte[] Bytes, uint Corner)[]
        {
            ("a.png", Encode(40, 30, Color.Red, Png), Red),
            ("b.jpg", Encode(600, 300, Color.Blue, new JpegEncoder()), Blue),
            ("c.gif", GifTests.Disposals(), Red),
            ("d.webp", Webp(20, 20, Color.Lime), Green),
            ("e.webp", AnimatedWebp(30, 20, 3, (Color.Blue, 70), (Color.Red, 130)), Blue),
        };
        var added = await store.ImportAsync(files.Select(file => Write(file.Name, file.Bytes)));
        // Each line reads name, format, size, frame durations, repeat count and preview size.
        // Still images report [0] and r1. The 600×300 JPEG gets a 256×128 preview with its 2:1
        // ratio kept, and the animated WebP keeps its 70 and 130 ms frames and three repeats.
        Assert.Equal(["a.png png 40x30 [0] r1 p40x30", "b.jpg jpeg 600x300 [0] r1 p256x128", "c.gif gif 4x4 [100,200,300,400] r0 p4x4",
            "d.webp webp 20x20 [0] r1 p20x20", "e.webp webp 30x20 [70,130] r3 p30x20"],
            added.Select(s => $"{s.Name} {s.Format} {s.Width}x{s.Height} [{string.Join(',', s.FrameDurationsMilliseconds)}] r{s.RepeatCount} p{s.PreviewWidth}x{s.PreviewHeight}"));
        // The store's items end up in import order.
        Assert.Equal(added.Select(item => item.Id), store.Items.Select(item => item.Id));
        for (var i = 0; i < files.Length; i++)
        {
            var item = added[i];
            // The id is the lowercase hex SHA-256 of the file bytes, and the stored original
            // matches the input byte for byte.
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(files[i].Bytes)), item.Id);
            Assert.Equal(files[i].Bytes, File.ReadAllBytes(store.FindOriginalPath(item.Token)!));
            using var preview = Image.Load<Bgra32>(store.FindPreviewPath(item.Token)!);
            Assert.Equal((item.PreviewWidth, item.PreviewHeight), (preview.Width, preview.Height));
            Assert.True(Near(files[i].Corner, preview[preview.Width - 1, preview.Height - 1].PackedValue), item.Name);
        }
        // Frame 1 of the animated WebP is read from the stored original, and its bottom-right
        // pixel at (29, 19) must be exactly red.
        Assert.Equal(Red, Px(StickerAnimationFrames.Read(store.FindOriginalPath(added[4].Token)!, 1), 29, 19));
        // Importing the same bytes again adds nothing because ids come from content, so the count
        // stays 5.
        Assert.Empty(await store.ImportAsync([Path.Combine(_folder, "a.png")]));
        Assert.Equal(5, store.Items.Count);
        // 129 copies of an already-imported file are refused as TooLarge, so the size of the
        // request is checked before duplicates are merged.
        var many = await Assert.ThrowsAsync<UserEmojiStickerException>(() => store.ImportAsync(Enumerable.Repeat(Path.Combine(_folder, "a.png"), 129)));
        Assert.Equal(UserEmojiStickerFailure.TooLarge, many.Reason);
    }

    [Theory]
    [InlineData("big", UserEmojiStickerFailure.TooLarge)]
    [InlineData("text", UserEmojiStickerFailure.UnsupportedFormat)]
    [InlineData("broken", UserEmojiStickerFailure.InvalidImage)]
    [InlineData("wide", UserEmojiStickerFailure.TooLarge)]
    [InlineData("gif", UserEmojiStickerFailure.InvalidImage)]
    [InlineData("webp", UserEmojiStickerFailure.InvalidImage)]
    public async Task ImportAsync_RejectsBadFiles(string kind, UserEmojiStickerFailure reason)
    {
        // The fixtures are a file one byte over MaximumFileBytes, plain text, a PNG cut to 40
        // bytes, a 4097-pixel-wide PNG, a GIF missing its last 8 bytes and an animated WebP with
        // one extra trailing byte.
        var bytes = kind switch
        {
            "big" => new byte[UserEmojiStickerStore.MaximumFileBytes + 1],
            "text" => "hello"u8.ToArray(),
            "broken" => Encode(4, 4, Color.Red, Png)[..40],
            "wide" => Encode(4097, 1, Color.Red, Png),
            "gif" => GifTests.Disposals()[..^8],
            _ => [.. AnimatedWebp(2, 2, 0, (Color.Red, 10)), 0],
        };
        var store = Store();
        var error = await Assert.ThrowsAsync<UserEmojiStickerException>(() => store.ImportAsync([Write("x", bytes)]));
        Assert.Equal(reason, error.Reason);
        // A failed import adds no entry and leaves no .stage-* entries behind in the store
        // directory.
        Assert.Empty(store.Items);
        Assert.Empty(Directory.GetFileSystemEntries(store.DirectoryPath, ".stage-*"));
    }

    [Fact]
    public async Task OrderRemovalAndLeases()
    {
        var store = Store();
        var changed = 0;
        store.Changed += (_, _) => changed++;
        // The widths 2, 3 and 4 make the three files differ in content as well as colour, so each
        // gets its own id.
        var items = await store.ImportAsync(new[] { Color.Red, Color.Lime, Color.Blue }.Select((color, i) => Write($"{i}.png", Encode(2 + i, 2, color, Png))));
        var t = items.Select(item => item.Token).ToArray();
        // MoveBeforeAsync puts the first token before the second one. A null target moves the item
        // to the end, which restores the import order here.
        await store.MoveBeforeAsync(t[2], t[0]);
        Assert.Equal([t[2], t[0], t[1]], store.Items.Select(item => item.Token));
        await store.MoveBeforeAsync(t[2], null);
        Assert.Equal(t, store.Items.Select(item => item.Token));

        // Both a well-formed but unknown sticker token and a malformed token give null rather than
        // throwing.
        Assert.Null(store.Acquire("sticker:" + new string('0', 64)));
        Assert.Null(await store.AcquireAsync("nope"));
        var lease = store.Acquire(t[0])!;
        Assert.Equal((items[0].Id, store.FindOriginalPath(t[0])), (lease.Entry.Id, lease.OriginalPath));
        // Removing an entry while a lease is held drops it from Items but keeps its original and
        // preview files on disk.
        await store.RemoveAsync(t[0]);
        Assert.Equal(t[1..], store.Items.Select(item => item.Token));
        Assert.True(File.Exists(lease.OriginalPath) && File.Exists(lease.PreviewPath));
        // Disposing the last lease deletes the files in the background, hence the poll before
        // asserting.
        lease.Dispose();
        await Until(() => !File.Exists(lease.OriginalPath));
        Assert.False(File.Exists(lease.OriginalPath) || File.Exists(lease.PreviewPath));
        Assert.Null(await store.AcquireAsync(t[0]));

        // The using statement disposes this lease as soon as the assertion finishes.
        using (var held = await store.AcquireAsync(t[1])) Assert.Equal(items[1].Id, held!.Entry.Id);
        // The preview is deleted behind the store's back. After RefreshAsync the entry can no
        // longer be found or acquired.
        File.Delete(store.FindPreviewPath(t[2])!);
        await store.RefreshAsync();
        Assert.Null(store.FindPreviewPath(t[2]));
        Assert.Null(store.Acquire(t[2]));
        // The expected total of five Changed events covers every call above.
        Assert.Equal(5, changed);
    }

    [Fact]
    public async Task Archive_RoundTripsAndRejectsTampering()
    {
        var store = Store();
        var items = await store.ImportAsync([Write("a.png", Encode(5, 3, Color.Red, Png)), Write("c.gif", GifTests.Disposals()),
            Write("e.webp", AnimatedWebp(6, 4, 0, (Color.Blue, 40), (Color.Red, 60)))]);
        var workspace = Directory.CreateDirectory(Path.Combine(_folder, "workspace")).FullName;
        // The returned file list goes straight into a backup plan that holds only the
        // EmojiStickers category.
        var files = await store.ExportSnapshotAsync(workspace);
        var zip = Path.Combine(_folder, "backup" + BackupArchive.Extension);
        await BackupArchive.ExportAsync(zip, new BackupExportPlan("linux", "1.0", [BackupCategory.EmojiStickers], files, []));
        // Describe includes the preview hash, so a restore must reproduce the same previews, not
        // just the same originals.
        static string Describe(UserEmojiSticker s) =>
            $"{s.Id} {s.Name} {s.Format} {s.Width}x{s.Height} {string.Join(',', s.FrameDurationsMilliseconds)} {s.PreviewSha256}";
        // The restore returns the imported entries, and a freshly opened store on the same folder
        // shows they were persisted.
        Assert.Equal(items.Select(Describe), (await Store("restored").ImportArchiveAsync(zip)).Select(Describe));
        Assert.Equal(items.Select(Describe), Store("restored").Items.Select(Describe));

        var original = $"emoji-stickers/originals/{items[0].Id}.png";
        // The three tampers are a flipped byte near the end of an original, an unexpected extra
        // entry and an entry whose name climbs out of the folder with "..".
        var tampers = new Action<ZipArchive>[]
        {
            archive =>
            {
                var entry = archive.GetEntry(original)!;
                var data = new byte[entry.Length];
                // The entry is read into memory, deleted and recreated because the content is
                // replaced with the altered bytes.
                using (var input = entry.Open()) input.ReadExactly(data);
                entry.Delete();
                data[^5] ^= 0xFF;
                using var output = archive.CreateEntry(original).Open();
                output.Write(data);
            },
            archive => archive.CreateEntry("emoji-stickers/extra.bin").Open().Dispose(),
            archive => archive.CreateEntry("emoji-stickers/../x").Open().Dispose(),
        };
        for (var i = 0; i < tampers.Length; i++)
        {
            var copy = Path.Combine(_folder, $"tampered{i}.zip");
            File.Copy(zip, copy);
            using (var archive = ZipFile.Open(copy, ZipArchiveMode.Update)) tampers[i](archive);
            // Each tampered copy fails with InvalidArchive, and its target store stays empty, so a
            // failed restore imports nothing.
            var error = await Assert.ThrowsAsync<UserEmojiStickerException>(() => Store($"t{i}").ImportArchiveAsync(copy));
            Assert.Equal(UserEmojiStickerFailure.InvalidArchive, error.Reason);
            Assert.Empty(Store($"t{i}").Items);
        }
    }

    [Fact]
    public async Task DocumentAssets_HoldKnownStickersAndFailUnknownOnes()
    {
        var store = Store();
        // StickerDocumentAssets and StickerAnimationPlayer take no store argument, so the test
        // sets the static Current first.
        UserEmojiStickerStore.Current = store;
        var known = (await store.ImportAsync([Write("a.png", Encode(3, 3, Color.Red, Png))]))[0].Token;
        var unknown = "sticker:" + new string('0', 64);
        using var assets = new StickerDocumentAssets();
        var ready = 0;
        assets.Ready += (_, _) => Interlocked.Increment(ref ready);
        // "plain text" is not a sticker token and is ignored. Ready fires once for the known
        // sticker.
        await assets.SynchronizeAsync([known, "plain text"]);
        Assert.True(assets.Contains(known));
        Assert.Equal(1, ready);
        // An unknown sticker token fails the whole sync with InvalidManifest, but the lease
        // already held for the known sticker stays, leaving exactly one.
        var error = await Assert.ThrowsAsync<UserEmojiStickerException>(() => assets.SynchronizeAsync([known, unknown]));
        Assert.Equal(UserEmojiStickerFailure.InvalidManifest, error.Reason);
        var path = Assert.Single(assets.Leases).OriginalPath;
        Assert.False(assets.Contains(unknown));

        // The document's lease keeps the removed sticker's file on disk. Synchronizing with an
        // empty list releases it, and the file goes in the background.
        await store.RemoveAsync(known);
        Assert.True(File.Exists(path));
        assets.Synchronize([]);
        Assert.Empty(assets.Leases);
        await Until(() => !File.Exists(path));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task Player_AdvancesFramesWithinTheMemoryBudget()
    {
        var store = Store();
        UserEmojiStickerStore.Current = store;
        // A three-frame 40×40 GIF, whose frames are expected to show blue, green and red at the
        // centre.
        var gif = Gif(40, 40, 0, new(0, 0, 40, 40, 1, 5, 0), new(0, 0, 40, 40, 1, 5, 1), new(0, 0, 40, 40, 1, 5, 2));
        var items = await store.ImportAsync([Write("a.gif", gif), Write("b.png", Encode(300, 300, Color.Red, Png)), Write("c.png", Encode(2, 2, Color.Red, Png))]);
        // The number passed in is the decoded-frame memory budget in bytes.
        using var player = new StickerAnimationPlayer(65_536);
        var ready = 0;
        player.Ready += (_, _) => Interlocked.Increment(ref ready);
        // Each request pairs a token with a display size. The 200-pixel request for the large PNG
        // is the one expected to be suppressed, and the emoji: token is not a sticker.
        player.Synchronize([(items[0].Token, 32), (items[1].Token, 200), ("emoji:1f600", 10)]);
        var colors = new HashSet<uint>();
        // Ticks every 20 ms, for at most 200 ticks, until all three frame colours have been seen.
        for (var i = 0; i < 200 && colors.Count < 3; i++)
        {
            await Task.Delay(20);
            player.Tick();
            if (player.Frame(items[0].Token) is { } frame)
            {
                // Frames are decoded at the requested 32-pixel size, not at the GIF's 40 pixels.
                Assert.Equal((32, 32), (frame.Width, frame.Height));
                colors.Add(Px(frame, 16, 16));
            }
            // Preview memory must stay within the budget after every tick, not just at the end.
            Assert.InRange(player.PreviewMemoryBytes, 0, player.MaximumDecodedFrameBytes);
        }
        Assert.Equal([Blue, Green, Red], colors.Order());
        Assert.True(ready >= 3);
        Assert.Equal(1, player.SuppressedCount);
        Assert.Null(player.Frame(items[1].Token));
        // The lower bound of 4096 equals one 32×32 frame at four bytes per pixel.
        Assert.InRange(player.DecodedFrameBytes, 4096, player.MaximumDecodedFrameBytes);
        var version = player.Version;
        // An empty sync drops all frames, raises Version and leaves the player inactive.
        player.Synchronize([]);
        Assert.Null(player.Frame(items[0].Token));
        Assert.True(player.Version > version && !player.Active);

        // A sticker whose original no longer decodes fails once and is not retried.
        File.WriteAllBytes(store.FindOriginalPath(items[2].Token)!, "broken"u8.ToArray());
        var before = ready;
        player.Synchronize([(items[2].Token, 16)]);
        // Ready still fires after the failed decode, which lets the test wait for the player to
        // settle.
        await Until(() => ready > before && !player.Active);
        Assert.True(ready > before && !player.Active);
        Assert.Null(player.Frame(items[2].Token));
    }
}

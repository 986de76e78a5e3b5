/*
 * Tests the sticker animation code: GIF frame compositing with disposal, pooled readers, square
 * fitting, frame timing, GIF export, and GIF header parsing for history metadata and thumbnails.
 * StickerImages builds GIF and animated WebP files byte by byte so frame rectangles, disposal
 * methods and delays are exact, and uses ImageSharp only for still images. GifTests gives each
 * test a fresh temporary folder that Dispose deletes. Disposals is the shared four-frame GIF whose
 * composited pixels most assertions trace.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.PixelFormats;
using TalteNor.Core;

namespace TalteNor.Tests;

/// <summary>Builds the test images: GIFs by hand (so disposal and rectangles are exact), the rest through ImageSharp.</summary>
internal static class StickerImages
{
    /// <summary>
    /// Written as little-endian uints, these produce bytes B, G, R, A; for example, Red is stored
    /// as 0, 0, 255, 255, so the top byte is alpha.
    /// </summary>
    public const uint Red = 0xFFFF0000, Green = 0xFF00FF00, Blue = 0xFF0000FF, White = 0xFFFFFFFF;

    /// <summary>
    /// The rectangle on the canvas, the GIF disposal method, the delay in hundredths of a second,
    /// and the palette index to fill with.
    /// </summary>
    public record struct Frame(int X, int Y, int W, int H, int Disposal, int DelayCs, int Color, bool Hole = false);

    // Palette 0 red, 1 green, 2 blue, 3 white; a hole puts the transparent index 3 at the frame's first pixel.
    public static byte[] Gif(int width, int height, int loops, params Frame[] frames)
    {
        var o = new List<byte>();
        void U16(int v) { o.Add((byte)v); o.Add((byte)(v >> 8)); }
        // The GIF89a signature followed by the little-endian canvas width and height.
        o.AddRange("GIF89a"u8.ToArray()); U16(width); U16(height);
        // Logical screen flags, background index and aspect byte, then the 12 bytes of the
        // four-colour global palette listed above.
        o.AddRange([0x81, 0, 0, 255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255]);
        // NETSCAPE2.0 application extension carrying the loop count, where 0 means loop forever.
        o.AddRange([0x21, 0xFF, 11, .."NETSCAPE2.0"u8, 3, 1]); U16(loops); o.Add(0);
        foreach (var f in frames)
        {
            // Graphic control extension: disposal in bits 2..4, the transparency flag in bit 0,
            // the delay, transparent index 3, and a block terminator.
            o.AddRange([0x21, 0xF9, 4, (byte)(f.Disposal << 2 | (f.Hole ? 1 : 0))]); U16(f.DelayCs); o.AddRange([3, 0]);
            // Image descriptor with the frame rectangle and no local palette, then LZW minimum
            // code size 2, which makes 4 the clear code and 5 the end-of-information code.
            o.Add(0x2C); U16(f.X); U16(f.Y); U16(f.W); U16(f.H); o.Add(0); o.Add(2);
            // Uncompressed LZW: a clear code before every two pixels keeps the code width at 3 bits.
            var bits = new List<bool>();
            void Code(int c) { for (var b = 0; b < 3; b++) bits.Add((c >> b & 1) != 0); }
            for (var i = 0; i < f.W * f.H; i++)
            {
                if (i % 2 == 0) Code(4);
                // A hole writes index 3, the transparent index, for the frame's first pixel only.
                Code(i == 0 && f.Hole ? 3 : f.Color);
            }
            Code(5);
            // Packs the 3-bit codes least significant bit first, as the GIF LZW stream expects.
            var data = new byte[(bits.Count + 7) / 8];
            for (var i = 0; i < bits.Count; i++) if (bits[i]) data[i / 8] |= (byte)(1 << i % 8);
            // Data goes in sub-blocks of at most 255 bytes, each preceded by its length, and a
            // zero byte then ends the frame's data.
            foreach (var chunk in data.Chunk(255)) { o.Add((byte)chunk.Length); o.AddRange(chunk); }
            o.Add(0);
        }
        // The trailer byte ends the file.
        o.Add(0x3B);
        return o.ToArray();
    }

    public static byte[] Encode(int width, int height, Rgba32 color, IImageEncoder encoder)
    {
        using var image = new Image<Rgba32>(width, height, color);
        using var stream = new MemoryStream();
        image.Save(stream, encoder);
        return stream.ToArray();
    }

    /// <summary>
    /// Lossless, so the colour decodes back exactly.
    /// </summary>
    public static byte[] Webp(int width, int height, Rgba32 color) =>
        Encode(width, height, color, new WebpEncoder { FileFormat = WebpFileFormatType.Lossless });

    // An animated WebP container around ImageSharp's lossless still bitstreams.
    public static byte[] AnimatedWebp(int width, int height, int repeat, params (Rgba32 Color, int Delay)[] frames)
    {
        // The RIFF payload starts with the WEBP form type. Each chunk is a four-letter type, a
        // little-endian 32-bit length, and data padded to an even size.
        var body = new List<byte>("WEBP"u8.ToArray());
        static byte[] U24(int v) => [(byte)v, (byte)(v >> 8), (byte)(v >> 16)];
        void Chunk(string type, byte[] data)
        {
            body.AddRange(System.Text.Encoding.ASCII.GetBytes(type)); body.AddRange(BitConverter.GetBytes(data.Length));
            body.AddRange(data); if (data.Length % 2 == 1) body.Add(0);
        }
        // VP8X carries feature flags and the canvas size minus one in 24-bit fields. ANIM holds a
        // zero background colour and the 16-bit loop count.
        Chunk("VP8X", [0x12, 0, 0, 0, .. U24(width - 1), .. U24(height - 1)]);
        Chunk("ANIM", [0, 0, 0, 0, (byte)repeat, (byte)(repeat >> 8)]);
        foreach (var (color, delay) in frames)
            Chunk("ANMF", [.. U24(0), .. U24(0), .. U24(width - 1), .. U24(height - 1), .. U24(delay), 2, .. Webp(width, height, color)[12..]]);
        // The RIFF size counts the body, including the WEBP tag, but not the 8 bytes of the RIFF
        // tag and size field.
        return [.. "RIFF"u8, .. BitConverter.GetBytes(body.Count), .. body];
    }

    public static uint Px(PixelImage image, int x, int y) => BinaryPrimitives.ReadUInt32LittleEndian(image.Pixels.AsSpan((y * image.Width + x) * 4));

    public static PixelImage Solid(int width, int height, uint color)
    {
        var image = new PixelImage(width, height);
        for (var i = 0; i < image.Pixels.Length; i += 4) BinaryPrimitives.WriteUInt32LittleEndian(image.Pixels.AsSpan(i), color);
        return image;
    }
}

public sealed class GifTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets its own folder, and Dispose
    /// removes it with its contents.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("gif-tests-").FullName;
    public void Dispose() => Directory.Delete(_folder, true);

    // Frame 0 red canvas (keep); 1 green centre (clear after); 2 blue corner with a hole (restore after); 3 white corner.
    internal static byte[] Disposals() => StickerImages.Gif(4, 4, 0,
        new(0, 0, 4, 4, 1, 10, 0), new(1, 1, 2, 2, 2, 20, 1), new(0, 0, 2, 2, 3, 30, 2, true), new(2, 2, 2, 2, 1, 40, 3));

    private string Write(string name, byte[] bytes) { var path = Path.Combine(_folder, name); File.WriteAllBytes(path, bytes); return path; }

    [Fact]
    public void FrameReader_CompositesDisposalsAndRestartsWhenGoingBack()
    {
        var path = Write("a.gif", Disposals());
        using var reader = new StickerAnimationFrameReader();
        // Reading frame 3 composites frames 0..3. Frame 1's green was cleared to transparent, so
        // (1, 1) is 0. Frame 2's blue was restored away, so (1, 0) is red again. Frame 3 puts
        // white at (2, 2) and (3, 3). Four frames were decoded.
        var third = reader.Read(path, 3);
        Assert.Equal([StickerImages.Red, 0u, StickerImages.White, StickerImages.White, StickerImages.Red],
            new[] { (0, 0), (1, 1), (2, 2), (3, 3), (1, 0) }.Select(p => StickerImages.Px(third, p.Item1, p.Item2)));
        Assert.Equal(4, reader.DecodedFrames);
        // Going back to frame 1 restarts from frame 0 and decodes two more frames, for a total of
        // 6.
        var first = reader.Read(path, 1);
        Assert.Equal([StickerImages.Red, StickerImages.Green, StickerImages.Green], new[] { (0, 0), (1, 1), (2, 2) }.Select(p => StickerImages.Px(first, p.Item1, p.Item2)));
        Assert.Equal(6, reader.DecodedFrames);
        // Clearing a returned image must not disturb the reader's own canvas for the next read.
        first.Pixels.AsSpan().Clear();
        // Frame 2's hole at (0, 0) shows the red beneath, while its blue covers (1, 0) and (1, 1).
        // (2, 1) and (2, 2) are transparent because frame 1's green was cleared before frame 2 was
        // drawn.
        var second = reader.Read(path, 2);
        Assert.Equal([StickerImages.Red, StickerImages.Blue, StickerImages.Blue, 0u, 0u],
            new[] { (0, 0), (1, 0), (1, 1), (2, 2), (2, 1) }.Select(p => StickerImages.Px(second, p.Item1, p.Item2)));
        Assert.Equal(StickerImages.Red, StickerImages.Px(reader.Read(path, 1), 3, 3));
        // The reader keeps at least its 4 x 4 x 4 = 64-byte canvas plus the file's bytes.
        Assert.True(reader.RetainedBytes >= 64 + new FileInfo(path).Length);

        var entry = new UserEmojiSticker(new string('a', 64), "a", "gif", 4, 4, 4, [100, 200, 300, 400], 0, new FileInfo(path).Length, new string('b', 64), 1);
        using var pool = new StickerAnimationReaderPool();
        using var lease = new UserEmojiStickerLease(entry, path, path, () => { });
        // Reading through a lease and the pool gives the same composited frame 3 as the reader.
        Assert.Equal(StickerImages.White, StickerImages.Px(pool.Read(lease, 3), 3, 3));
        Assert.InRange(pool.RetainedBytes, 1, pool.MaximumRetainedBytes);
        var png = Write("b.png", StickerImages.Encode(3, 2, Color.Blue, new SixLabors.ImageSharp.Formats.Png.PngEncoder()));
        using var other = new UserEmojiStickerLease(entry with { Format = "png" }, png, png, () => { });
        // A PNG has one frame, yet asking for frame 5 still returns its pixels.
        Assert.Equal(StickerImages.Blue, StickerImages.Px(pool.Read(other, 5), 2, 1));
        // At most 32 GIF readers stay open; the least recently used goes first.
        for (var i = 0; i < 32; i++)
        {
            var copy = Write($"{i}.gif", Disposals());
            using var more = new UserEmojiStickerLease(entry, copy, copy, () => { });
            pool.Read(more, 0);
        }
        // After 32 more GIFs, the pool holds exactly 32 readers' worth: each is 64 canvas bytes
        // plus the file's length.
        Assert.Equal(32 * (64 + new FileInfo(path).Length), pool.RetainedBytes);
    }

    [Fact]
    public void FitSquareAndTiming()
    {
        // Fitting a 4 x 2 image into 8 leaves red at (4, 4) and alpha 0 at the top and bottom
        // rows, so the wide side fills the square and the rest is padding.
        var square = StickerAnimationFrames.FitSquare(StickerImages.Solid(4, 2, StickerImages.Red), 8);
        Assert.Equal((8, 8), (square.Width, square.Height));
        Assert.Equal((0u, StickerImages.Red, 0u), (StickerImages.Px(square, 4, 0) >> 24, StickerImages.Px(square, 4, 4), StickerImages.Px(square, 4, 7) >> 24));

        // Delays of 100 and 200 form a 300 ms cycle. 150 falls in frame 1, and 350 is 50 ms into
        // the second loop, in frame 0, whose next boundary comes at 400.
        var timing = new StickerAnimationTiming([100, 200]);
        Assert.Equal([0, 1, 0], new long[] { 0, 150, 350 }.Select(timing.FrameAt));
        Assert.Equal(400, timing.NextBoundary(350));
        // With two loops the animation ends at 600, so 650 holds the last frame and no further
        // boundary comes.
        var limited = new StickerAnimationTiming([100, 200], 2);
        Assert.Equal((1, long.MaxValue), (limited.FrameAt(650), limited.NextBoundary(650)));
        // Delays are clamped into 10..600000 ms, and an empty list becomes one 100 ms frame.
        Assert.Equal([10, 600000], new StickerAnimationTiming([0, 900000]).Delays);
        Assert.Equal([100], new StickerAnimationTiming([]).Delays);
        // Schedule merges both timings' boundaries up to 450. The first gives 0, 100, 300 and 400,
        // and the second gives 0, 150, 300 and 450, so spans start at 0, 100, 150, 300 and 400.
        Assert.Equal([(0L, 100), (100L, 50), (150L, 150), (300L, 100), (400L, 50)],
            StickerAnimationTiming.Schedule([timing, new StickerAnimationTiming([150])], 450));
    }

    [Fact]
    public async Task Exporter_WritesGifThatParsesBack()
    {
        var path = Path.Combine(_folder, "out.gif");
        var progress = new List<double>();
        // Exports 300 ms of one two-frame timing. The renderer receives each span's start time and
        // draws red at 0 and blue afterwards. The file keeps delays of 100 and 200 with repeat
        // count 0.
        await StickerGifExporter.ExportAsync(path, 20, 10, [new StickerAnimationTiming([100, 200])], 300,
            (start, _) => StickerImages.Solid(20, 10, start == 0 ? StickerImages.Red : StickerImages.Blue),
            progress: new Progress<double>(progress.Add));
        var gif = GifAnimationSource.Open(path);
        Assert.Equal((20, 10, 0), (gif.Width, gif.Height, gif.RepeatCount));
        Assert.Equal([100, 200], gif.Frames.Select(frame => frame.DelayMilliseconds));
        Assert.Equal(StickerImages.Blue, StickerImages.Px(StickerAnimationFrames.Read(path, 1), 19, 9));
        Assert.Equal(new GifHistoryMetadata(20, 10, 2, TimeSpan.FromMilliseconds(300)), GifHistoryMedia.Read(path));

        var chat = Path.Combine(_folder, "chat.gif");
        // The chat preset scales 2000 x 100 down to 960 x 48, keeping the 20:1 ratio.
        await StickerGifExporter.ExportAsync(chat, 2000, 100, [new StickerAnimationTiming([100])], 100,
            (_, _) => StickerImages.Solid(2000, 100, StickerImages.Green), StickerGifSizePreset.Chat);
        Assert.Equal((960, 48), (GifAnimationSource.Open(chat).Width, GifAnimationSource.Open(chat).Height));

        var bad = Path.Combine(_folder, "bad.gif");
        // With no timings the export throws and leaves no bad.gif behind; only the two good files
        // remain.
        await Assert.ThrowsAsync<InvalidDataException>(() => StickerGifExporter.ExportAsync(bad, 20, 10, [], 100,
            (_, _) => StickerImages.Solid(10, 10, StickerImages.Red)));
        Assert.Equal(["chat.gif", "out.gif"], Directory.GetFiles(_folder).Select(Path.GetFileName).Order());
    }

    [Theory]
    [InlineData("text", typeof(InvalidDataException))]
    [InlineData("truncated", typeof(InvalidDataException))]
    [InlineData("no-frames", typeof(InvalidDataException))]
    [InlineData("outside", typeof(InvalidDataException))]
    [InlineData("huge", typeof(UserEmojiStickerException))]
    [InlineData("empty", typeof(UserEmojiStickerException))]
    public void GifAnimationSourceParse_RejectsMalformedData(string kind, Type expected)
    {
        var good = Disposals();
        // Each case breaks one part of the file. They are: a wrong signature; the last five bytes
        // cut; the header and global palette followed straight by the trailer; a 2 x 2 frame at x
        // 3 overrunning the 4-wide canvas; an oversized width written into the header; and no
        // bytes at all. The last two are refused as sticker errors rather than as malformed data.
        var bytes = kind switch
        {
            "text" => "GIF90a hello world"u8.ToArray(),
            "truncated" => good[..^5],
            "no-frames" => [.. good[..13], .. good[13..25], 0x3B],
            "outside" => StickerImages.Gif(4, 4, 0, new StickerImages.Frame(3, 0, 2, 2, 0, 0, 0)),
            "huge" => [.. good[..6], 0x88, 0x13, .. good[8..]],
            _ => [],
        };
        Assert.IsType(expected, Record.Exception(() => GifAnimationSource.Parse(bytes)));
    }

    [Fact]
    public async Task HistoryMedia_ReadsStreamsAndThumbnails()
    {
        var bytes = Disposals();
        // Disposals has a 4 x 4 canvas and four frames, with delays of 10 + 20 + 30 + 40
        // hundredths of a second, which is 1000 ms.
        var expected = new GifHistoryMetadata(4, 4, 4, TimeSpan.FromMilliseconds(1000));
        Assert.Equal(expected, GifHistoryMedia.Read(new MemoryStream(bytes)));
        var packed = new MemoryStream();
        using (var zip = new GZipStream(packed, CompressionLevel.Fastest, true)) zip.Write(bytes);
        packed.Position = 0;
        // Reading also works from a GZip decompression stream, which cannot seek.
        Assert.Equal(expected, GifHistoryMedia.Read(new GZipStream(packed, CompressionMode.Decompress)));
        // Cutting the last 20 bytes ends the stream early, while a bad signature counts as
        // malformed data.
        Assert.Throws<EndOfStreamException>(() => GifHistoryMedia.Read(new MemoryStream(bytes[..^20])));
        Assert.Throws<InvalidDataException>(() => GifHistoryMedia.Read(new MemoryStream("GIF90a-------"u8.ToArray())));

        // An 8 x 4 green GIF fitted into 2 x 2 keeps its 2:1 shape and becomes 2 x 1.
        var thumbnail = await GifHistoryMedia.CreateThumbnailPngAsync(Write("t.gif", StickerImages.Gif(8, 4, 0, new StickerImages.Frame(0, 0, 8, 4, 0, 0, 1))), 2, 2);
        using var image = Image.Load<Rgba32>(thumbnail);
        Assert.Equal((2, 1, new Rgba32(0, 255, 0)), (image.Width, image.Height, image[1, 0]));
        // ImageSharp decodes the same bytes as four frames, which shows the hand-built GIF is well
        // formed.
        using (var animation = Image.Load(bytes)) Assert.Equal(4, animation.Frames.Count);
        // WebP bytes stored under a .gif name are rejected.
        await Assert.ThrowsAsync<InvalidDataException>(() => GifHistoryMedia.CreateThumbnailPngAsync(Write("p.gif", StickerImages.Webp(2, 2, Color.Red)), 2, 2));
    }
}

/*
 * Reads a GIF into memory and checks its block structure without decoding pixels. It records each
 * frame's placement, timing, disposal and transparency, along with the byte range of its image
 * data. Parse walks the blocks in order and holds graphic-control values as pending state until
 * the next image descriptor consumes them. The kept bytes and ranges let BuildSingleDeltaGif cut
 * one frame out as a standalone GIF, and let FrameBackground find that frame's background colour.
 * Size, dimension and frame-count limits raise TooLarge, and malformed structure raises
 * InvalidDataException.
 */
using System.Buffers.Binary;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace TalteNor.Core;

public sealed record GifAnimationFrame(
    int Left,
    int Top,
    int Width,
    int Height,
    int DelayMilliseconds,
    int DisposalMethod,
    bool HasTransparency,
    byte TransparentIndex,
    bool Interlaced);

public sealed class GifAnimationSource
{
    private readonly byte[] _bytes;
    private readonly int _globalColorTableLength;
    /// <summary>
    /// One entry per frame, parallel to Frames: the offset of the frame's 0x2C descriptor and its
    /// length through the data terminator.
    /// </summary>
    private readonly (int Offset, int Length)[] _segments;
    public int Width { get; }
    public int Height { get; }
    public int RepeatCount { get; }
    public byte BackgroundIndex { get; }
    public Bgra32 GlobalBackground { get; }
    public IReadOnlyList<GifAnimationFrame> Frames { get; }

    private GifAnimationSource(byte[] bytes, int width, int height, int repeat, int globalTableLength,
        List<GifAnimationFrame> frames, List<(int Offset, int Length)> segments)
    {
        _bytes = bytes;
        Width = width;
        Height = height;
        RepeatCount = repeat;
        _globalColorTableLength = globalTableLength;
        _segments = segments.ToArray();
        Frames = frames.ToArray().AsReadOnly();
        // Byte 11 of the logical screen descriptor is the background index, and its colour is read
        // from 13 + 3·index. For example, index 2 reads bytes 19–21, and the result falls back to
        // default when the global table is absent or too short.
        BackgroundIndex = bytes[11];
        var color = 13 + BackgroundIndex * 3;
        GlobalBackground = color + 3 <= 13 + globalTableLength
            ? new Bgra32(bytes[color], bytes[color + 1], bytes[color + 2], 255)
            : default;
    }

    public static GifAnimationSource Open(string path, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The 16 MiB limit is checked on the stream length before any buffer is allocated, and an
        // empty file also counts as TooLarge.
        if (stream.Length <= 0 || stream.Length > 16 * 1024 * 1024)
            throw new UserEmojiStickerException(UserEmojiStickerFailure.TooLarge, path);
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        return Parse(bytes, cancellation);
    }

    public static GifAnimationSource Parse(byte[] bytes, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length <= 0 || bytes.Length > 16 * 1024 * 1024)
            throw new UserEmojiStickerException(UserEmojiStickerFailure.TooLarge);
        // 13 bytes is the six-byte signature plus the seven-byte logical screen descriptor.
        if (bytes.Length < 13 || (!bytes.AsSpan(0, 6).SequenceEqual("GIF87a"u8) && !bytes.AsSpan(0, 6).SequenceEqual("GIF89a"u8)))
            throw Invalid();
        var width = U16(bytes, 6);
        var height = U16(bytes, 8);
        // Each side is capped at 4096 and the area at 8,388,608 pixels, so 4096×2048 passes while
        // 4096×4096 fails.
        if (width <= 0 || height <= 0 || width > 4096 || height > 4096 || (long)width * height > 8_388_608)
            throw new UserEmojiStickerException(UserEmojiStickerFailure.TooLarge);
        var packed = bytes[10];
        // A table holds 2^(N+1) RGB triples for the low three bits N; for example, N = 7 gives 256
        // colours in 768 bytes.
        var globalTableLength = (packed & 0x80) != 0 ? 3 * (1 << ((packed & 7) + 1)) : 0;
        var position = 13;
        Advance(bytes, ref position, globalTableLength);

        var frames = new List<GifAnimationFrame>();
        var segments = new List<(int Offset, int Length)>();
        var repeat = 1;
        // These values apply only to the next image descriptor. They are cleared after each frame
        // and by a plain text extension (label 0x01).
        var pendingDelayHundredths = 0;
        var pendingDisposal = 0;
        var pendingTransparency = false;
        byte pendingTransparentIndex = 0;

        while (position < bytes.Length)
        {
            cancellation.ThrowIfCancellationRequested();
            var introducer = bytes[position++];
            if (introducer == 0x3B)
            {
                if (frames.Count == 0) throw Invalid();
                return new(bytes, width, height, repeat, globalTableLength, frames, segments);
            }
            if (introducer == 0x21)
            {
                Require(bytes, position, 1);
                var label = bytes[position++];
                if (label == 0xF9)
                {
                    Require(bytes, position, 6);
                    // The block must declare size 4 and end with a zero terminator. Flag bits 2–4
                    // are the disposal method, and bit 0 marks the transparent index as valid.
                    if (bytes[position] != 4 || bytes[position + 5] != 0) throw Invalid();
                    var flags = bytes[position + 1];
                    pendingDisposal = (flags >> 2) & 7;
                    pendingTransparency = (flags & 1) != 0;
                    pendingDelayHundredths = U16(bytes, position + 2);
                    pendingTransparentIndex = bytes[position + 4];
                    position += 6;
                }
                else if (label == 0xFF)
                {
                    Require(bytes, position, 1);
                    var length = bytes[position++];
                    Require(bytes, position, length);
                    var application = bytes.AsSpan(position, length);
                    var isAnimationExtension = application.SequenceEqual("NETSCAPE2.0"u8) || application.SequenceEqual("ANIMEXTS1.0"u8);
                    position += length;
                    while (true)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        Require(bytes, position, 1);
                        var block = bytes[position++];
                        if (block == 0) break;
                        Require(bytes, position, block);
                        // Only a NETSCAPE2.0 or ANIMEXTS1.0 sub-block whose first byte is 1 sets
                        // repeat; otherwise repeat stays 1.
                        if (isAnimationExtension && block >= 3 && bytes[position] == 1) repeat = U16(bytes, position + 1);
                        position += block;
                    }
                }
                else
                {
                    SkipSubBlocks(bytes, ref position, cancellation);
                    if (label == 0x01) { pendingDelayHundredths = 0; pendingDisposal = 0; pendingTransparency = false; pendingTransparentIndex = 0; }
                }
                continue;
            }
            if (introducer != 0x2C) throw Invalid();
            // The segment starts at the 0x2C introducer so it can later be copied verbatim into a
            // standalone GIF.
            var segmentStart = position - 1;
            Require(bytes, position, 9);
            var left = U16(bytes, position);
            var top = U16(bytes, position + 2);
            var frameWidth = U16(bytes, position + 4);
            var frameHeight = U16(bytes, position + 6);
            var frameFlags = bytes[position + 8];
            position += 9;
            if (frameWidth <= 0 || frameHeight <= 0 || left + frameWidth > width || top + frameHeight > height) throw Invalid();
            var localTableLength = (frameFlags & 0x80) != 0 ? 3 * (1 << ((frameFlags & 7) + 1)) : 0;
            // With neither a global nor a local table the frame has no palette.
            if (globalTableLength == 0 && localTableLength == 0) throw Invalid();
            Advance(bytes, ref position, localTableLength);
            Require(bytes, position, 1);
            var minimumCodeSize = bytes[position++];
            if (minimumCodeSize is < 1 or > 8) throw Invalid();
            SkipSubBlocks(bytes, ref position, cancellation);
            // Hundredths become milliseconds here, so 5 becomes 50. Flag bit 0x40 marks
            // interlacing.
            frames.Add(new(left, top, frameWidth, frameHeight, pendingDelayHundredths * 10, pendingDisposal, pendingTransparency, pendingTransparentIndex, (frameFlags & 0x40) != 0));
            segments.Add((segmentStart, position - segmentStart));
            if (frames.Count > 4096) throw new UserEmojiStickerException(UserEmojiStickerFailure.TooLarge);
            pendingDelayHundredths = 0; pendingDisposal = 0; pendingTransparency = false; pendingTransparentIndex = 0;
        }
        // Running out of bytes before a 0x3B trailer is invalid, and a trailer before any frame is
        // invalid too.
        throw Invalid();
    }

    /// <summary>
    /// The output is the source header and global table, an 8-byte graphic control extension
    /// rebuilt from the frame record, the frame's segment, and a trailer. For example, a 768-byte
    /// table and a 2,000-byte segment give 781 + 8 + 2000 + 1 = 2790 bytes.
    /// </summary>
    public byte[] BuildSingleDeltaGif(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        if (index >= Frames.Count) throw new ArgumentOutOfRangeException(nameof(index));
        var frame = Frames[index];
        var segment = _segments[index];
        var headerLength = 13 + _globalColorTableLength;
        var output = new byte[headerLength + 8 + segment.Length + 1];
        // The signature is then overwritten with GIF89a because the output carries a graphic
        // control extension, and the screen size shrinks to the frame's own size.
        _bytes.AsSpan(0, headerLength).CopyTo(output);
        "GIF89a"u8.CopyTo(output);
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(6, 2), checked((ushort)frame.Width));
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(8, 2), checked((ushort)frame.Height));
        var i = headerLength;
        output[i++] = 0x21; output[i++] = 0xF9; output[i++] = 4;
        output[i++] = checked((byte)(frame.DisposalMethod << 2 | (frame.HasTransparency ? 1 : 0)));
        // For frames built by Parse this division restores the original hundredths exactly.
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(i, 2), checked((ushort)(frame.DelayMilliseconds / 10))); i += 2;
        output[i++] = frame.TransparentIndex; output[i++] = 0;
        _bytes.AsSpan(segment.Offset, segment.Length).CopyTo(output.AsSpan(i));
        // Zeroes the Left and Top fields after the 0x2C byte so the frame sits at the origin of
        // its shrunken screen.
        output.AsSpan(i + 1, 4).Clear();
        output[^1] = 0x3B;
        return output;
    }

    /// <summary>
    /// Descriptor flags sit at segment offset 9, and a local table starts at offset 10. The local
    /// table is used when present, otherwise the global table at byte 13. An index past the table's
    /// end gives default.
    /// </summary>
    public Bgra32 FrameBackground(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        if (index >= Frames.Count) throw new ArgumentOutOfRangeException(nameof(index));
        var segmentOffset = _segments[index].Offset;
        var flags = _bytes[segmentOffset + 9];
        var localTableLength = (flags & 0x80) != 0 ? 3 * (1 << ((flags & 7) + 1)) : 0;
        var tableStart = localTableLength > 0 ? segmentOffset + 10 : 13;
        var tableLength = localTableLength > 0 ? localTableLength : _globalColorTableLength;
        var color = BackgroundIndex * 3;
        return color + 3 <= tableLength ? new(_bytes[tableStart + color], _bytes[tableStart + color + 1], _bytes[tableStart + color + 2], 255) : default;
    }

    private static int U16(byte[] bytes, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset, 2));
    private static InvalidDataException Invalid() => new("Invalid GIF animation container.");
    private static void Require(byte[] bytes, int offset, int count)
    {
        // Comparing against Length - offset keeps offset + count from overflowing.
        if (offset < 0 || count < 0 || count > bytes.Length - offset) throw Invalid();
    }
    private static void Advance(byte[] bytes, ref int position, int count) { Require(bytes, position, count); position += count; }
    /// <summary>
    /// Each sub-block is a length byte followed by that many bytes, and skipping stops after the
    /// zero-length terminator.
    /// </summary>
    private static void SkipSubBlocks(byte[] bytes, ref int position, CancellationToken cancellation)
    {
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            Require(bytes, position, 1);
            var length = bytes[position++];
            if (length == 0) return;
            Advance(bytes, ref position, length);
        }
    }
}

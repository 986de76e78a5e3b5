/*
 * Reads a GIF's size, frame count and total duration by walking its block structure without
 * decoding pixels, and renders a PNG thumbnail of the first frame through ImageSharp. Read parses
 * the screen descriptor and then loops over extension, image and trailer blocks, carrying the
 * delay from a graphic control extension into the next image. The thumbnail path checks the
 * signature itself, then decodes with its own allocator capped at 128 MB. Byte, Skip and
 * SkipBlocks are the shared readers, and each throws EndOfStreamException on truncated input.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Metadata;
using SixLabors.ImageSharp.Processing;

namespace TalteNor.Core;

public static partial class GifHistoryMedia
{
    /// <summary>
    /// Only the extension is compared, case-insensitively, so "x.GIF" matches while the contents go
    /// unchecked.
    /// </summary>
    public static bool IsGifPath(string path) =>
        string.Equals(Path.GetExtension(path), ".gif", StringComparison.OrdinalIgnoreCase);

    public static GifHistoryMetadata Read(string path, CancellationToken token = default)
    {
        using var stream = File.OpenRead(path);
        return Read(stream, token);
    }

    public static GifHistoryMetadata Read(Stream input, CancellationToken token = default)
    {
        // The 13 bytes are the six-byte signature, little-endian width and height, a flags byte
        // and two bytes not used here.
        Span<byte> header = stackalloc byte[13];
        input.ReadExactly(header);
        if (!header[..6].SequenceEqual("GIF87a"u8) && !header[..6].SequenceEqual("GIF89a"u8))
            throw new InvalidDataException("Invalid GIF header.");
        // Shift binds tighter than |, so bytes 0x40 0x01 give 0x40 | 0x100 = 320.
        int width = header[6] | header[7] << 8, height = header[8] | header[9] << 8;
        // Bit 0x80 means a global color table of 3 << (n + 1) bytes follows, where n is the low
        // three bits; for example, n = 7 gives 768 bytes.
        if ((header[10] & 0x80) != 0) Skip(input, 3 << ((header[10] & 7) + 1), token);
        Span<byte> descriptor = stackalloc byte[9];
        int frames = 0, delay = 0;
        long duration = 0;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // 0x3B ends the file, 0x21 starts an extension and 0x2C starts an image; any other
            // byte aborts.
            switch (Byte(input))
            {
                case 0x3B:
                    return new GifHistoryMetadata(width, height, frames, TimeSpan.FromMilliseconds(duration));
                case 0x21:
                    // Label 0xF9 is a graphic control extension, whose delay in hundredths of a
                    // second applies to the next image.
                    if (Byte(input) == 0xF9)
                    {
                        var length = Byte(input);
                        if (length >= 4)
                        {
                            // The packed flags byte is skipped and the 16-bit delay read, then
                            // length − 3 skips the rest; for the usual length 4, that is one byte.
                            Byte(input);
                            delay = Byte(input) | Byte(input) << 8;
                            Skip(input, length - 3, token);
                        }
                        else Skip(input, length, token);
                    }
                    // For every extension label, the remaining sub-blocks are skipped up to the
                    // zero-length terminator.
                    SkipBlocks(input, token);
                    break;
                case 0x2C:
                    input.ReadExactly(descriptor);
                    // The ninth descriptor byte flags a local color table, sized like the global
                    // one.
                    if ((descriptor[8] & 0x80) != 0) Skip(input, 3 << ((descriptor[8] & 7) + 1), token);
                    // This skips the LZW minimum code size byte that precedes the image data
                    // sub-blocks.
                    Byte(input);
                    SkipBlocks(input, token);
                    frames++;
                    // A delay of 7 adds 70 ms. The reset means a frame without its own control
                    // block adds nothing.
                    duration += delay * 10L;
                    delay = 0;
                    break;
                default:
                    throw new InvalidDataException("Invalid GIF block.");
            }
        }
    }

    public static async Task<byte[]> CreateThumbnailPngAsync(
        string path, int width, int height, CancellationToken token = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        await using var input = File.OpenRead(path);
        var signature = new byte[6];
        await input.ReadExactlyAsync(signature, token).ConfigureAwait(false);
        if (!signature.AsSpan().SequenceEqual("GIF87a"u8) && !signature.AsSpan().SequenceEqual("GIF89a"u8))
            throw new InvalidDataException("Invalid GIF thumbnail header.");
        // The stream is rewound so the decoder sees the signature it validates.
        input.Position = 0;
        // Because the configuration is cloned, the allocation limit and the release in finally
        // affect only this decode.
        var configuration = Configuration.Default.Clone();
        configuration.MemoryAllocator = SixLabors.ImageSharp.Memory.MemoryAllocator.Create(
            new SixLabors.ImageSharp.Memory.MemoryAllocatorOptions
            {
                MaximumPoolSizeMegabytes = 0,
                AllocationLimitMegabytes = 128
            });
        try
        {
            using var image = new GifDecoder
            {
                DecodingMode = FrameDecodingMode.First,
                IgnoreMetadata = true
            }.Decode(configuration, input, token);
            // ResizeMode.Max keeps the aspect ratio within the box; for example, 400×200 into
            // 100×100 gives 100×50.
            image.Mutate(operation => operation.Resize(new ResizeOptions
            {
                Mode = ResizeMode.Max,
                Size = new Size(width, height)
            }));
            using var output = new MemoryStream();
            await image.SaveAsPngAsync(output, token).ConfigureAwait(false);
            return output.ToArray();
        }
        catch (Exception ex) when (
            ex is InvalidImageContentException or
                SixLabors.ImageSharp.Memory.InvalidMemoryOperationException)
        {
            throw new InvalidDataException(
                "GIF thumbnail cannot be decoded within the display budget.", ex);
        }
        finally
        {
            configuration.MemoryAllocator.ReleaseRetainedResources();
        }
    }

    /// <summary>
    /// ReadByte returns −1 at the end of the stream, and this turns that into an exception instead
    /// of a byte value.
    /// </summary>
    static int Byte(Stream input)
    {
        var value = input.ReadByte();
        if (value < 0) throw new EndOfStreamException();
        return value;
    }

    static void SkipBlocks(Stream input, CancellationToken token)
    {
        int length;
        while ((length = Byte(input)) != 0) Skip(input, length, token);
    }

    static void Skip(Stream input, int length, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Seeking past the end would not fail by itself, so the remaining length is checked first.
        if (input.CanSeek)
        {
            if (input.Length - input.Position < length) throw new EndOfStreamException();
            input.Seek(length, SeekOrigin.Current);
            return;
        }
        // A non-seekable stream is drained in pieces; for example, length 600 reads 256, 256 and
        // 88 bytes.
        Span<byte> buffer = stackalloc byte[256];
        for (; length > 0; length -= buffer.Length)
            input.ReadExactly(buffer[..Math.Min(length, buffer.Length)]);
    }
}

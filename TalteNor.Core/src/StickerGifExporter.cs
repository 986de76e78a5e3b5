/*
 * Builds an endlessly looping animated GIF by rendering one frame per scheduled time. Each frame
 * is encoded with ImageSharp as its own one-frame GIF, and its image data is spliced into a single
 * hand-written GIF stream. WriteFrame gives each spliced frame its own graphic control extension
 * and a local palette, because the written header declares no global colour table. Output goes to
 * a uniquely named partial file, which replaces the destination only after a complete write and is
 * deleted on failure or cancellation. Composite is a separate helper that layers one image over
 * another.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace TalteNor.Core;

public static class StickerGifExporter
{
    /// <summary>
    /// Draws overlay onto source at full opacity from the top-left corner; the result keeps the
    /// source's size.
    /// </summary>
    public static PixelImage Composite(PixelImage source, PixelImage overlay)
    {
        using var background = Image.LoadPixelData<Bgra32>(source.Pixels, source.Width, source.Height);
        using var foreground = Image.LoadPixelData<Bgra32>(overlay.Pixels, overlay.Width, overlay.Height);
        background.Mutate(context => context.DrawImage(foreground, 1));
        var output = new PixelImage(source.Width, source.Height);
        background.CopyPixelDataTo(output.Pixels);
        return output;
    }

    /// <summary>
    /// Forwards to the overload below with the Original size preset.
    /// </summary>
    public static Task ExportAsync(
        string destination,
        int width,
        int height,
        IReadOnlyList<StickerAnimationTiming> timings,
        long durationMilliseconds,
        Func<long, CancellationToken, PixelImage> render,
        CancellationToken cancellation = default,
        IProgress<double>? progress = null) =>
        ExportAsync(destination, width, height, timings, durationMilliseconds, render, StickerGifSizePreset.Original, cancellation, progress);
    public static Task ExportAsync(
        string destination,
        int width,
        int height,
        IReadOnlyList<StickerAnimationTiming> timings,
        long durationMilliseconds,
        Func<long, CancellationToken, PixelImage> render,
        StickerGifSizePreset sizePreset,
        CancellationToken cancellation = default,
        IProgress<double>? progress = null) => Task.Run(() =>
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);

        // GIF stores the logical screen dimensions as 16-bit values.
        if (width > ushort.MaxValue || height > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(durationMilliseconds);
        var (outputWidth, outputHeight) = StickerGifExportSizing.GetOutputSize(width, height, sizePreset);
        // The render callback still produces frames at width by height; only the encoded output is
        // scaled.
        var resize = outputWidth != width || outputHeight != height;

        var destinationPath = Path.GetFullPath(destination);
        // A fresh GUID for each export keeps concurrent exports to the same destination from
        // sharing a partial file.
        var partial = $"{destinationPath}.{Guid.NewGuid():N}.partial";

        try
        {
            using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new BinaryWriter(output))
            {
                writer.Write("GIF89a"u8);
                // BinaryWriter writes little-endian, which is the byte order GIF uses.
                writer.Write((ushort)outputWidth);
                writer.Write((ushort)outputHeight);
                // The packed byte 0x70 declares no global colour table with all colour-resolution
                // bits set; background index 0 and aspect ratio 0 follow.
                writer.Write(new byte[] { 0x70, 0, 0 });
                writer.Write(new byte[] { 0x21, 0xFF, 0x0B });
                writer.Write("NETSCAPE2.0"u8);
                // A three-byte sub-block holding sub-block id 1 and loop count 0, meaning loop
                // forever, followed by the terminator.
                writer.Write(new byte[] { 0x03, 0x01, 0, 0, 0 });

                foreach (var (start, delay) in StickerAnimationTiming.Schedule(timings, durationMilliseconds))
                {
                    cancellation.ThrowIfCancellationRequested();
                    var frame = render(start, cancellation);
                    // Frames are checked against the input size, not the output size, before any
                    // resizing.
                    if (frame.Width != width || frame.Height != height)
                    {
                        throw new InvalidDataException("Animated export frame dimensions changed.");
                    }

                    cancellation.ThrowIfCancellationRequested();
                    using var image = Image.LoadPixelData<Bgra32>(frame.Pixels, width, height);
                    if (resize)
                    {
                        // Stretch ignores the aspect ratio, and companding resamples in linear
                        // light.
                        image.Mutate(context => context.Resize(new ResizeOptions
                        {
                            Size = new Size(outputWidth, outputHeight),
                            Mode = ResizeMode.Stretch,
                            Sampler = KnownResamplers.Lanczos3,
                            Compand = true,
                        }));
                        cancellation.ThrowIfCancellationRequested();
                    }
                    using var encoded = new MemoryStream();
                    // Local colour tables are requested; WriteFrame accepts either a local or a
                    // global table from the encoder.
                    image.SaveAsGif(encoded, new() { ColorTableMode = SixLabors.ImageSharp.Formats.Gif.GifColorTableMode.Local });
                    WriteFrame(writer, encoded.ToArray(), delay);
                    // Reports the fraction of the timeline covered; for example, start 900 with
                    // delay 100 in a 2000 ms animation gives 0.5.
                    progress?.Report((start + delay) / (double)durationMilliseconds);
                }

                // GIF trailer byte.
                writer.Write((byte)0x3B);
                writer.Flush();
                // Flush(true) pushes the data to disk before the file is moved into place.
                output.Flush(true);
            }

            // Checked again so that a cancellation during the last frame never replaces the
            // destination.
            cancellation.ThrowIfCancellationRequested();
            // Overwrites any existing destination.
            File.Move(partial, destinationPath, true);
        }
        finally
        {
            // After a successful move the partial file no longer exists, so this only removes
            // leftovers from failures.
            if (File.Exists(partial)) File.Delete(partial);
        }
    }, cancellation);

    /// <summary>
    /// Copies the first image of an encoded one-frame GIF into writer, preceded by a new graphic
    /// control extension carrying the given delay.
    /// </summary>
    private static void WriteFrame(BinaryWriter writer, byte[] bytes, int delayMilliseconds)
    {
        if (bytes.Length < 14 || !bytes.AsSpan(0, 3).SequenceEqual("GIF"u8))
        {
            throw new InvalidDataException("Invalid encoded GIF frame.");
        }

        var packed = bytes[10];
        // Bit 0x80 flags a global table of 3 * 2^(n+1) bytes, where n is the low three bits; n = 7
        // gives 768 bytes.
        var globalPaletteLength = (packed & 0x80) == 0 ? 0 : 3 * (1 << ((packed & 7) + 1));
        var globalPalette = bytes.AsSpan(13, globalPaletteLength).ToArray();
        var cursor = 13 + globalPaletteLength;
        byte transparent = 0, disposal = 0;

        while (cursor < bytes.Length)
        {
            var introducer = bytes[cursor++];
            if (introducer == 0x21)
            {
                // For a graphic control extension with block size 4, the transparency flag is
                // kept, along with the byte at offset 4 of the block, which GIF defines as the
                // transparent colour index.
                if (bytes[cursor++] == 0xF9 && bytes[cursor] == 4)
                {
                    transparent = (byte)(bytes[cursor + 1] & 1);
                    disposal = bytes[cursor + 4];
                }
                // Every extension, whether graphic control or not, is skipped through its
                // sub-blocks and not copied.
                SkipBlocks(bytes, ref cursor);
                continue;
            }

            // Any other byte, such as the trailer, ends the scan without an image.
            if (introducer != 0x2C) break;

            // Packed value 8 puts 2 in the disposal-method bits, meaning restore to background,
            // combined with the copied transparency flag.
            writer.Write(new byte[] { 0x21, 0xF9, 0x04, (byte)(8 | transparent) });
            // GIF delays are in hundredths of a second: 45 ms rounds to even and becomes 4, and 0
            // ms is raised to 1.
            writer.Write((ushort)Math.Clamp((int)Math.Round(delayMilliseconds / 10d), 1, ushort.MaxValue));
            // This slot in the extension holds the transparent colour index.
            writer.Write(disposal);
            writer.Write((byte)0);
            writer.Write(introducer);

            var header = bytes.AsSpan(cursor, 9).ToArray();
            cursor += 9;
            var localLength = (header[8] & 0x80) == 0 ? 0 : 3 * (1 << ((header[8] & 7) + 1));
            if (localLength == 0)
            {
                if (globalPalette.Length == 0) throw new InvalidDataException("Encoded GIF palette is missing.");
                // Without a local table, the descriptor is changed to declare one using the global
                // table's size bits, and the global palette is written in its place.
                header[8] = (byte)((header[8] & 0xF8) | 0x80 | (packed & 7));
            }
            writer.Write(header);
            if (localLength > 0)
            {
                writer.Write(bytes, cursor, localLength);
                cursor += localLength;
            }
            else writer.Write(globalPalette);

            // start marks the LZW minimum code size byte; that byte and the data sub-blocks
            // through the terminator are copied verbatim.
            var start = cursor++;
            SkipBlocks(bytes, ref cursor);
            writer.Write(bytes, start, cursor - start);
            // Only the first image is used.
            return;
        }
        throw new InvalidDataException("Encoded GIF contains no image.");
    }

    /// <summary>
    /// Advances offset past a chain of length-prefixed sub-blocks and stops just after the
    /// zero-length terminator; a length that runs past the end throws.
    /// </summary>
    private static void SkipBlocks(byte[] bytes, ref int offset)
    {
        while (true)
        {
            if (offset >= bytes.Length) throw new InvalidDataException("Truncated encoded GIF.");
            var length = bytes[offset++];
            if (length == 0) return;
            if (offset > bytes.Length - length) throw new InvalidDataException("Truncated encoded GIF.");
            offset += length;
        }
    }
}

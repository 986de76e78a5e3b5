/*
 * Packs a raw pixel buffer into a file made of a 24-byte header followed by the pixel rows, and
 * checks such headers when they are read back. Header and Decode both use Validate, so any header
 * Header produces also passes Decode. Decode also requires the payload length to match. Small
 * helpers pick an OCR thread count and a GPU batch setting.
 */
using System.Buffers.Binary;

namespace TalteNor.Mac.Text;

internal static class MacOcrPixelTransfer
{
    internal const int HeaderBytes = 24, MaximumPayload = 512 * 1024 * 1024;

    /// <summary>
    /// Maps the core count to a thread count: 16 cores give 6, 12 give 4, 8 give 2, and 2 or fewer
    /// give 1.
    /// </summary>
    internal static int OcrThreads(int cores) => cores switch { >= 32 => 12, >= 24 => 8, >= 16 => 6, > 2 and >= 12 => 4, > 2 => 2, _ => 1 };

    internal static byte[] Header(int width, int height, int stride)
    {
        Validate(width, height, stride);
        // Bytes 20 to 23 stay zero here, and Decode rejects any header where they are not.
        var result = new byte[HeaderBytes];
        "SCBGRA01"u8.CopyTo(result);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(8), width);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(12), height);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(16), stride);
        return result;
    }

    internal static (int Width, int Height, int Stride) Decode(ReadOnlySpan<byte> header, long payload)
    {
        if (header.Length != HeaderBytes || !header[..8].SequenceEqual("SCBGRA01"u8) || BinaryPrimitives.ReadInt32LittleEndian(header[20..]) != 0)
            throw new InvalidDataException("OCR 像素头无效。");
        var width = BinaryPrimitives.ReadInt32LittleEndian(header[8..]);
        var height = BinaryPrimitives.ReadInt32LittleEndian(header[12..]);
        var stride = BinaryPrimitives.ReadInt32LittleEndian(header[16..]);
        Validate(width, height, stride);
        // The lengths must match exactly: a stride of 4000 with a height of 3000 needs a payload
        // of 12,000,000 bytes.
        if ((long)stride * height != payload) throw new InvalidDataException("OCR 像素数据长度不匹配。");
        return (width, height, stride);
    }

    private static void Validate(int width, int height, int stride)
    {
        // The stride must cover 4 bytes per pixel, and the long arithmetic keeps width times 4 and
        // stride times height from overflowing int.
        if (width <= 0 || height <= 0 || width > 131_072 || height > 131_072 || stride < width * 4L || (long)stride * height > MaximumPayload)
            throw new InvalidDataException("OCR 像素尺寸超过安全范围。");
    }

    internal static async Task WriteAsync(string path, int width, int height, int stride, byte[] pixels, CancellationToken token)
    {
        var header = Header(width, height, stride);
        if (pixels.Length != (long)stride * height) throw new InvalidDataException("OCR 源像素长度不匹配。");
        // CreateNew makes this throw if the path already exists instead of overwriting the file.
        await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65_536, useAsync: true);
        await stream.WriteAsync(header, token).ConfigureAwait(false);
        await stream.WriteAsync(pixels, token).ConfigureAwait(false);
    }
}

internal static class MacOcrDevicePolicy
{
    /// <summary>
    /// The GPU is used only when both flags are set, with the batch clamped to 1 through 6 (10
    /// becomes 6); otherwise the batch is 1.
    /// </summary>
    internal static (bool UseGpu, int Batch) Select(bool medium, bool gpu, int batch) =>
        medium && gpu ? (true, Math.Clamp(batch, 1, 6)) : (false, 1);
}

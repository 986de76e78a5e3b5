/*
 * Returns a standalone BGRA pixel image for one frame of a sticker file. GIF input is composited
 * onto a canvas that persists between calls for the same path, so moving forward decodes only the
 * new frames, while moving backward replays from the first frame. Other formats are decoded on
 * every call and keep no state: animated WebP goes through SkiaSharp and everything else through
 * ImageSharp. Read applies GIF disposal rules before drawing each frame and returns a clone, so
 * callers never hold the live canvas.
 */
using System.Runtime.InteropServices;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SkiaSharp;

namespace TalteNor.Core;

public sealed class StickerAnimationFrameReader : IDisposable
{
    private string? _path; private GifAnimationSource? _gif; private PixelImage? _canvas, _previous;
    private bool _disposed; private long _sourceBytes; private int _frame = -1;
    /// <summary>
    /// Counts the composited canvas plus the snapshot kept for restore-to-previous frames; this is
    /// zero before the first GIF read and after a non-GIF read or Dispose.
    /// </summary>
    public long WorkingPixelBytes => (_canvas?.Pixels.Length ?? 0L) + (_previous?.Pixels.Length ?? 0L);
    /// <summary>
    /// Adds the source file's length, which is recorded when the GIF is opened.
    /// </summary>
    public long RetainedBytes => WorkingPixelBytes + _sourceBytes;
    /// <summary>
    /// Grows by one per GIF frame composited, including frames replayed after a backward seek.
    /// </summary>
    public int DecodedFrames { get; private set; }

    public PixelImage Read(string path, int frame, CancellationToken cancellation = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellation.ThrowIfCancellationRequested();
        if (_gif == null || _path != path)
        {
            // State is cleared before anything can throw, so a failed open or a non-GIF file
            // leaves no stale canvas, and the next call opens the file again.
            _path = null; _gif = null; _canvas = _previous = null; _sourceBytes = 0; _frame = -1;
            if (!IsGif(path)) return ReadOther(path, frame, cancellation);
            var gif = GifAnimationSource.Open(path, cancellation);
            _sourceBytes = new FileInfo(path).Length;
            _gif = gif; _path = path; _canvas = new PixelImage(gif.Width, gif.Height);
        }
        var source = _gif; var canvas = _canvas!;
        // Out-of-range requests snap to the first or last frame.
        frame = Math.Clamp(frame, 0, source.Frames.Count - 1);
        // Seeking backward, for example from frame 5 to frame 2, clears the canvas and replays
        // frames 0, 1 and 2, which takes three decodes.
        if (frame < _frame) { Array.Clear(canvas.Pixels); _previous = null; _frame = -1; }
        while (_frame < frame)
        {
            cancellation.ThrowIfCancellationRequested();
            // The shown frame's disposal is applied before the next frame is drawn: method 2
            // clears its rectangle to transparent, and method 3 restores the snapshot taken before
            // that frame was drawn.
            if (_frame >= 0)
            {
                var shown = source.Frames[_frame];
                if (shown.DisposalMethod == 2)
                    for (var y = shown.Top; y < shown.Top + shown.Height; y++)
                        Array.Clear(canvas.Pixels, y * canvas.Stride + shown.Left * 4, shown.Width * 4);
                else if (shown.DisposalMethod == 3 && _previous != null)
                    _previous.Pixels.CopyTo(canvas.Pixels, 0);
                _previous = null;
            }
            var next = source.Frames[_frame + 1];
            // The snapshot has to be taken before drawing, because method 3 later restores what
            // lay under this frame.
            if (next.DisposalMethod == 3) _previous = canvas.Clone();
            // Each frame is decoded on its own from a one-frame GIF built by the source.
            using (var image = Image.Load<Bgra32>(source.BuildSingleDeltaGif(_frame + 1)))
            {
                var pixels = new byte[image.Width * image.Height * 4];
                image.Frames.RootFrame.CopyPixelDataTo(pixels);
                // Clipping to the smaller of the decoded and declared sizes keeps writes inside
                // the frame rectangle.
                int width = Math.Min(image.Width, next.Width), height = Math.Min(image.Height, next.Height);
                for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                {
                    var i = (y * image.Width + x) * 4;
                    // Fully transparent pixels leave the canvas untouched, and any other alpha
                    // replaces the canvas pixel without blending. For a frame at Left 10 and Top
                    // 5, its pixel (0,0) lands at byte 5 * Stride + 40.
                    if (pixels[i + 3] == 0) continue;
                    Array.Copy(pixels, i, canvas.Pixels, (next.Top + y) * canvas.Stride + (next.Left + x) * 4, 4);
                }
            }
            DecodedFrames++; _frame++;
        }
        // A clone is returned because later calls keep mutating the canvas.
        return canvas.Clone();
    }

    private static bool IsGif(string path)
    {
        Span<byte> header = stackalloc byte[6];
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A file shorter than six bytes counts as not GIF instead of throwing.
        return file.ReadAtLeast(header, 6, false) == 6 && (header.SequenceEqual("GIF87a"u8) || header.SequenceEqual("GIF89a"u8));
    }

    private static PixelImage ReadOther(string path, int frame, CancellationToken cancellation)
    {
        // Animated WebP is tried first; a null result falls through to ImageSharp.
        if (ReadAnimatedWebp(path, frame, cancellation) is { } animated) return animated;
        using var image = Image.Load<Bgra32>(path);
        // The pixel count is computed as a long so large dimensions cannot overflow before the
        // comparison.
        if ((long)image.Width * image.Height > 8_388_608 || image.Frames.Count > 128) throw new InvalidDataException("Sticker image exceeds the animation budget.");
        cancellation.ThrowIfCancellationRequested();
        var output = new PixelImage(image.Width, image.Height);
        image.Frames[Math.Clamp(frame, 0, image.Frames.Count - 1)].CopyPixelDataTo(output.Pixels);
        return output;
    }

    // ImageSharp 2.1 cannot decode animated WebP; Skia composites the frame (and the frames it rests on).
    private static PixelImage? ReadAnimatedWebp(string path, int frame, CancellationToken cancellation)
    {
        Span<byte> header = stackalloc byte[21];
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            if (file.ReadAtLeast(header, 21, false) < 21 || !header[..4].SequenceEqual("RIFF"u8) || !header[8..12].SequenceEqual("WEBP"u8) ||
                !header[12..16].SequenceEqual("VP8X"u8) || (header[20] & 2) == 0) return null;
        using var codec = SKCodec.Create(path) ?? throw new InvalidDataException("Invalid WebP sticker.");
        if ((long)codec.Info.Width * codec.Info.Height > 8_388_608 || codec.FrameCount > 128) throw new InvalidDataException("Sticker image exceeds the animation budget.");
        cancellation.ThrowIfCancellationRequested();
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        var output = new PixelImage(info.Width, info.Height);
        // The managed buffer is pinned so Skia writes straight into it, and the handle is freed in
        // finally even when decoding fails.
        var handle = GCHandle.Alloc(output.Pixels, GCHandleType.Pinned);
        try
        {
            // Math.Max keeps the upper bound at zero when the codec reports no frames, so Clamp
            // does not throw on min greater than max.
            var result = codec.GetPixels(info, handle.AddrOfPinnedObject(), info.RowBytes, new SKCodecOptions(Math.Clamp(frame, 0, Math.Max(0, codec.FrameCount - 1))));
            if (result != SKCodecResult.Success) throw new InvalidDataException($"WebP sticker frame cannot be decoded: {result}.");
        }
        finally { handle.Free(); }
        return output;
    }
    /// <summary>
    /// Dispose only drops references; any later Read throws ObjectDisposedException.
    /// </summary>
    public void Dispose() { _disposed = true; _path = null; _gif = null; _canvas = _previous = null; _sourceBytes = 0; _frame = -1; }
}

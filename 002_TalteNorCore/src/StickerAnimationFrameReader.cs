using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace TalteNor.Core;

public sealed class StickerAnimationFrameReader : IDisposable
{
    private string? _path; private GifAnimationSource? _gif; private PixelImage? _canvas, _previous;
    private bool _disposed; private long _sourceBytes; private int _frame = -1;
    public long WorkingPixelBytes => (_canvas?.Pixels.Length ?? 0L) + (_previous?.Pixels.Length ?? 0L);
    public long RetainedBytes => WorkingPixelBytes + _sourceBytes;
    public int DecodedFrames { get; private set; }

    private static PixelImage ReadOther(string path, int frame, CancellationToken cancellation)
    {
        using var image = Image.Load<Bgra32>(path);
        if ((long)image.Width * image.Height > 8_388_608 || image.Frames.Count > 128) throw new InvalidDataException("Sticker image exceeds the animation budget.");
        cancellation.ThrowIfCancellationRequested();
        var output = new PixelImage(image.Width, image.Height);
        image.Frames[Math.Clamp(frame, 0, image.Frames.Count - 1)].CopyPixelDataTo(output.Pixels);
        return output;
    }
    public void Dispose() { _disposed = true; _path = null; _gif = null; _canvas = _previous = null; _sourceBytes = 0; _frame = -1; }
}

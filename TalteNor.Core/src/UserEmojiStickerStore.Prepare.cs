using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Memory;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace TalteNor.Core;

public sealed partial class UserEmojiStickerStore
{
    private async Task<Prepared> PrepareAsync(byte[] bytes, string name, string stageDirectory, CancellationToken token)
    {
        if (bytes.LongLength is <= 0 or > MaximumFileBytes)
            throw new UserEmojiStickerException(UserEmojiStickerFailure.TooLarge, name);
        var format = Format(bytes);
        var id = Hash(bytes);
        try
        {
            // A still image plays once, so a player showing it goes idle.
            int width, height, repeat = 1;
            int[] delays = [0];
            if (format == "gif")
            {
                var gif = GifAnimationSource.Parse(bytes, token);
                (width, height, repeat) = (gif.Width, gif.Height, gif.RepeatCount);
                delays = gif.Frames.Select(frame => frame.DelayMilliseconds).ToArray();
            }
            else if (format == "webp" && ReadWebpAnimation(bytes) is { } animation)
            {
                (width, height, repeat) = (animation.Width, animation.Height, animation.RepeatCount);
                delays = animation.Delays.ToArray();
            }
            else
            {
                var info = Image.Identify(bytes) ?? throw new UserEmojiStickerException(
                    UserEmojiStickerFailure.InvalidImage, name);
                (width, height) = (info.Width, info.Height);
            }
            if (width > MaximumDimension || height > MaximumDimension || (long)width * height > MaximumCanvasPixels ||
                delays.Length > (format == "gif" ? MaximumGifFrames : MaximumFrames) ||
                format != "gif" && delays.Length > 1 && (long)width * height * delays.Length > MaximumAnimationPixels)
                throw new UserEmojiStickerException(UserEmojiStickerFailure.TooLarge, name);
            token.ThrowIfCancellationRequested();

            var original = Path.Combine(stageDirectory, $"{id}.{format}");
            var preview = Path.Combine(stageDirectory, $"{id}.preview.png");
            CheckPath(original); CheckPath(preview);
            await File.WriteAllBytesAsync(original, bytes, token).ConfigureAwait(false);
            var first = StickerAnimationFrames.Read(original, 0, token);
            using var image = Image.LoadPixelData<Bgra32>(first.Pixels, first.Width, first.Height);
            if (image.Width > MaximumPreviewDimension || image.Height > MaximumPreviewDimension)
                image.Mutate(context => context.Resize(new ResizeOptions
                {
                    Mode = ResizeMode.Max,
                    Size = new Size(MaximumPreviewDimension, MaximumPreviewDimension)
                }));
            byte[] previewBytes;
            using (var output = new MemoryStream())
            {
                await image.SaveAsPngAsync(output, token).ConfigureAwait(false);
                previewBytes = output.ToArray();
            }
            await File.WriteAllBytesAsync(preview, previewBytes, token).ConfigureAwait(false);
            var entry = new UserEmojiSticker(id, SafeName(name), format, width, height, delays.Length,
                Array.AsReadOnly(delays), repeat, bytes.Length, Hash(previewBytes), previewBytes.Length,
                image.Width, image.Height);
            Validate(entry);
            return new(entry, original, preview);
        }
        catch (Exception exception) when (exception is ImageFormatException or InvalidDataException or
            NotSupportedException or InvalidMemoryOperationException or EndOfStreamException or ArgumentException)
        { throw new UserEmojiStickerException(UserEmojiStickerFailure.InvalidImage, name, exception); }
    }
}

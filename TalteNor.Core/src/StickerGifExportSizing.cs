/*
 * Chooses GIF export dimensions: Original keeps the source size, and Chat scales the image so its
 * longest side is 960 while keeping the aspect ratio. Images already within 960 are left
 * unchanged.
 */
namespace TalteNor.Core;

public static class StickerGifExportSizing
{
    public const int ChatMaximumDimension = 960;

    public static (int Width, int Height) GetOutputSize(int sourceWidth, int sourceHeight, StickerGifSizePreset preset)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sourceWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sourceHeight);
        if (preset is not (StickerGifSizePreset.Original or StickerGifSizePreset.Chat))
            throw new ArgumentOutOfRangeException(nameof(preset), preset, "Unknown GIF output size preset.");

        var longest = Math.Max(sourceWidth, sourceHeight);
        // Rounds to the nearest pixel by adding half of the longest side before the integer
        // division, computes in long and never returns less than 1. For example, 3000×1001 gives
        // (960_960+1500)/3000 = 320, and 10000×1 gives 1.
        int Scale(int side) => Math.Max(1, checked((int)((side * (long)ChatMaximumDimension + longest / 2L) / longest)));
        return preset == StickerGifSizePreset.Original || longest <= ChatMaximumDimension
            ? (sourceWidth, sourceHeight)
            : (Scale(sourceWidth), Scale(sourceHeight));
    }
}

/*
 * Declares the rectangle, option and result records used by text pixel editing.
 */
using System.Runtime.CompilerServices;

namespace TalteNor.Core;

public readonly record struct PixelRect(int X, int Y, int Width, int Height);

public sealed record TextPixelEditOptions(
    int BlockSize = 10,
    MosaicPattern Pattern = MosaicPattern.Pixels,
    int MaxDegreeOfParallelism = 0);

public sealed record TextPixelEditResult(
    PixelImage Image,
    byte[] Mask,
    int ChangedPixelCount,
    int TextRegionCount)
{
    /// <summary>
    /// False when ChangedPixelCount is zero or negative.
    /// </summary>
    public bool HasChanges => ChangedPixelCount > 0;
}

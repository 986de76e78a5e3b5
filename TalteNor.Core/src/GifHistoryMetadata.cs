/*
 * Holds a GIF's pixel size, frame count and total play duration.
 */
using SixLabors.ImageSharp.PixelFormats;

namespace TalteNor.Core;

public sealed record GifHistoryMetadata(int PixelWidth, int PixelHeight, int FrameCount, TimeSpan Duration);

/*
 * Prepares images for text recognition and edits pixels inside given text boxes.
 * PrepareRecognitionImage flattens transparent pixels onto a background chosen to contrast with
 * the visible content, and PadRecognitionBounds adds a small margin around a selection. Process
 * clips the boxes, builds a per-box ink mask with ExtractInk (in parallel when the work is large
 * enough), and grows each mask with Dilate. For Obscure it overwrites the masked pixels of a clone
 * with a mosaic; for Erase it hands the combined mask to Inpaint. TryQueue and the FloodState and
 * FloodDepth structs are breadth-first queue helpers over a per-pixel distance array.
 */
using System.Buffers;

namespace TalteNor.Core;

/// <summary>Prepares images for text recognition and erases or obscures detected text pixels.</summary>
public static partial class TextImageEdits
{
    public static PixelImage PrepareRecognitionImage(PixelImage source, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Set when any pixel has alpha below 255; a fully opaque image skips flattening.
        bool hasTransparency = false;
        double foreground = 0;
        double weight = 0;
        for (int y = 0; y < source.Height; y++)
        {
            token.ThrowIfCancellationRequested();
            for (int x = 0; x < source.Width; x++)
            {
                int offset = y * source.Stride + x * 4;
                byte alpha = source.Pixels[offset + 3];
                hasTransparency |= alpha != 255;
                // Rec. 709 luma weights, applied with channel 0 weighted as blue and channel 2 as
                // red.
                double luminance = 0.0722 * source.Pixels[offset] + 0.7152 * source.Pixels[offset + 1] + 0.2126 * source.Pixels[offset + 2];
                // Luminance is weighted by alpha, so transparent pixels add nothing to the mean.
                foreground += luminance * alpha;
                weight += alpha;
            }
        }
        // The caller gets the same instance back, not a copy, when nothing is transparent.
        if (!hasTransparency) return source;

        // A black background is chosen when the alpha-weighted mean luminance is 128 or more, and
        // white otherwise. For example, white glyphs on a transparent canvas average 255, so they
        // are flattened onto black. An image with every alpha at zero has no weight and gets
        // white.
        int backgroundValue = weight > 0 && foreground / weight >= 128 ? 0 : 255;
        PixelImage adapted = new PixelImage(source.Width, source.Height);
        for (int y = 0; y < source.Height; y++)
        {
            token.ThrowIfCancellationRequested();
            for (int x = 0; x < source.Width; x++)
            {
                int offset = y * source.Stride + x * 4;
                byte alpha = source.Pixels[offset + 3];
                for (int channel = 0; channel < 3; channel++)
                    adapted.Pixels[offset + channel] = (byte)((source.Pixels[offset + channel] * alpha + backgroundValue * (255 - alpha) + 127) / 255);
                adapted.Pixels[offset + 3] = 255;
            }
        }
        return adapted;
    }

    /// <summary>Adds only a thin context band around an existing selection so cropped text has terminal whitespace.</summary>
    public static PixelRect PadRecognitionBounds(PixelRect box, int width, int height)
    {
        // The margin is 30% of the box height, rounded up and clamped to 6..12. A height of 10
        // gives 6, 30 gives 9, and 100 gives 12.
        int margin = Math.Clamp((int)Math.Ceiling(Math.Max(0, box.Height) * 0.3), 6, 12);
        // Long arithmetic avoids int overflow near the int limits. Clamping right and bottom to at
        // least left and top keeps the size non-negative, even for boxes that lie outside the
        // image.
        long left = Math.Clamp((long)box.X - margin, 0, width);
        long top = Math.Clamp((long)box.Y - margin, 0, height);
        long right = Math.Clamp((long)box.X + Math.Max(0, box.Width) + margin, left, width);
        long bottom = Math.Clamp((long)box.Y + Math.Max(0, box.Height) + margin, top, height);
        return new PixelRect((int)left, (int)top, (int)(right - left), (int)(bottom - top));
    }

    public static TextPixelEditResult Process(PixelImage source, IReadOnlyList<PixelRect> textRegions,
        TextPixelEditKind kind, TextPixelEditOptions? options = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(textRegions);
        if (!Enum.IsDefined(kind)) throw new ArgumentOutOfRangeException(nameof(kind));
        // The defaults are block size 10, the Pixels pattern and parallelism 0, which means
        // automatic.
        options ??= new TextPixelEditOptions(10, MosaicPattern.Pixels, 0);
        if (!Enum.IsDefined(options.Pattern)) throw new ArgumentOutOfRangeException(nameof(options));
        ArgumentOutOfRangeException.ThrowIfLessThan(options.BlockSize, 2);
        ArgumentOutOfRangeException.ThrowIfNegative(options.MaxDegreeOfParallelism);
        // One byte per pixel, indexed y * Width + x. The checked multiplication throws
        // OverflowException for images too large to address.
        byte[] mask = new byte[checked(source.Width * source.Height)];
        // Only Obscure needs a copy to write into; Erase takes its output from Inpaint.
        PixelImage? obscured = kind == TextPixelEditKind.Obscure ? source.Clone() : null;
        int accepted = 0;
        // Boxes are clipped to the image, empty results are dropped, and repeats are removed by
        // PixelRect equality, so overlapping duplicates are processed once.
        PixelRect[] boxes = textRegions.Select(box => Clip(box, source.Width, source.Height))
            .Where(box => box.Width > 0 && box.Height > 0).Distinct().ToArray();
        // Uses 1 when there are no boxes, so the memory division below never divides by zero.
        long largestPixels = boxes.Length == 0 ? 1 : boxes.Max(box => (long)box.Width * box.Height);
        long totalPixels = boxes.Sum(box => (long)box.Width * box.Height);
        long availableBytes = Math.Max(0, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes - GC.GetTotalMemory(false));
        // Budgets 32 bytes per pixel of the largest box for each worker. For example, 320,000,000
        // available bytes and a 1,000,000-pixel box allow 10 workers. The result is at least 1.
        int maximumByMemory = (int)Math.Clamp(availableBytes / Math.Max(1L, largestPixels * 4 * 8), 1, int.MaxValue);
        // Zero requests all processors but one, and never fewer than one.
        int requestedParallelism = options.MaxDegreeOfParallelism == 0 ? Math.Max(1, Environment.ProcessorCount - 1) : options.MaxDegreeOfParallelism;
        int degreeOfParallelism = Math.Min(boxes.Length, Math.Min(requestedParallelism, maximumByMemory));
        byte[][]? pieces = null;
        // Parallel extraction runs only with two or more workers, at least 262,144 box pixels in
        // total, and 3 bytes per pixel fitting within an eighth of the available memory. Otherwise
        // each mask is extracted lazily in the loop below.
        if (degreeOfParallelism > 1 && totalPixels >= 262_144 && totalPixels * 3 < availableBytes / 8)
        {
            pieces = new byte[boxes.Length][];
            // Each iteration writes only its own slot, so the array needs no locking. Cancelling
            // stops the loop with OperationCanceledException.
            Parallel.For(0, boxes.Length, new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = degreeOfParallelism },
                index => pieces[index] = ExtractInk(source, boxes[index], token));
        }
        for (int regionIndex = 0; regionIndex < boxes.Length; regionIndex++)
        {
            token.ThrowIfCancellationRequested();
            PixelRect box = boxes[regionIndex];
            byte[] regionMask = pieces is null ? ExtractInk(source, box, token) : pieces[regionIndex];
            // A box with no ink pixels is skipped and is not counted in accepted.
            if (!regionMask.Any(static value => value != 0)) continue;
            accepted++;
            // The dilation radius is height / 24 clamped to 1..2: a height of 30 gives 1, and 48
            // or more gives 2.
            int regionDilation = Math.Clamp(box.Height / 24, 1, 2);
            byte[] expandedRegionMask = Dilate(regionMask, box.Width, box.Height, regionDilation, token);
            if (kind == TextPixelEditKind.Obscure)
            {
                // The cell size is the largest of BlockSize, 8 and 65% of the box height rounded
                // up. For example, a height of 20 with block size 10 gives 13.
                int cell = Math.Max(options.BlockSize, Math.Max(8, (int)Math.Ceiling(box.Height * 0.65)));
                // Whole cells touched by ink are marked, so mosaic tiles are never partly applied.
                ExpandCells(expandedRegionMask, box.Width, box.Height, cell, token);
                PixelImage localCrop = new PixelImage(box.Width, box.Height);
                // Copies localCrop.Stride bytes of each source row, starting at the box's left
                // edge, into the crop.
                for (int y = 0; y < box.Height; y++)
                    source.Pixels.AsSpan((box.Y + y) * source.Stride + box.X * 4, localCrop.Stride)
                        .CopyTo(localCrop.Pixels.AsSpan(y * localCrop.Stride));
                PixelImage localObscured = MosaicPatternRenderer.Apply(localCrop, expandedRegionMask, cell, options.Pattern, token);
                for (int localY = 0; localY < box.Height; localY++)
                {
                    token.ThrowIfCancellationRequested();
                    for (int localX = 0; localX < box.Width; localX++)
                    {
                        if (expandedRegionMask[localY * box.Width + localX] == 0) continue;
                        // The centre pixel of the cell, clamped to the box. For example, with cell
                        // 13, localY 20 maps to 13 + 6 = 19.
                        int representativeY = Math.Min(localY / cell * cell + cell / 2, box.Height - 1);
                        int representativeX = Math.Min(localX / cell * cell + cell / 2, box.Width - 1);
                        // Alpha comes from the original pixel at the cell centre, so each tile
                        // takes one transparency value from the source rather than from the
                        // renderer.
                        localObscured.Pixels[localY * localCrop.Stride + localX * 4 + 3] = localCrop.Pixels[representativeY * localCrop.Stride + representativeX * 4 + 3];
                        // Only masked pixels are written into the clone; all other pixels keep
                        // their source values.
                        localObscured.Pixels.AsSpan(localY * localCrop.Stride + localX * 4, 4)
                            .CopyTo(obscured!.Pixels.AsSpan((box.Y + localY) * source.Stride + (box.X + localX) * 4, 4));
                    }
                }
            }
            // Adds the expanded box mask to the whole-image mask. For Obscure this includes the
            // whole cells.
            for (int localY = 0; localY < box.Height; localY++)
            {
                for (int localX = 0; localX < box.Width; localX++)
                    if (expandedRegionMask[localY * box.Width + localX] != 0) mask[(box.Y + localY) * source.Width + box.X + localX] = 255;
            }
        }

        token.ThrowIfCancellationRequested();
        // Erase inpaints using the combined mask and the clipped boxes.
        PixelImage output = kind == TextPixelEditKind.Erase ? Inpaint(source, mask, boxes, token)
            : obscured!;
        int changed = 0;
        // Clears mask entries whose output pixel matches the source byte for byte. The returned
        // mask then marks only pixels that actually changed, and changed counts them.
        for (int index = 0; index < mask.Length; index++)
        {
            // Checks for cancellation once every 65,536 pixels.
            if ((index & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
            if (mask[index] == 0) continue;
            if (source.Pixels.AsSpan(index * 4, 4).SequenceEqual(output.Pixels.AsSpan(index * 4, 4))) mask[index] = 0;
            else changed++;
        }
        return new TextPixelEditResult(output, mask, changed, accepted);
    }

    /// <summary>
    /// Clamps the rectangle into the image, treating a negative width or height as zero. The result
    /// may have zero size.
    /// </summary>
    private static PixelRect Clip(PixelRect rect, int width, int height)
    {
        long left = Math.Clamp((long)rect.X, 0, width);
        long top = Math.Clamp((long)rect.Y, 0, height);
        long right = Math.Clamp((long)rect.X + Math.Max(0, rect.Width), left, width);
        long bottom = Math.Clamp((long)rect.Y + Math.Max(0, rect.Height), top, height);
        return new PixelRect((int)left, (int)top, (int)(right - left), (int)(bottom - top));
    }

    /// <summary>
    /// Marks pixels that differ from a background model. The model interpolates each column between
    /// its border colour just above and just below the box.
    /// </summary>
    private static byte[] ExtractInk(PixelImage source, PixelRect box, CancellationToken token)
    {
        byte[] ink = new byte[checked(box.Width * box.Height)];
        // The dominant colour fills in border samples that fall outside the image.
        byte[] background = DominantColour(source, box, token);
        byte[] topBorder = new byte[box.Width * 4];
        byte[] bottomBorder = new byte[box.Width * 4];
        var borderNoise = new List<int>(Math.Max(0, box.Width * 2));
        for (int x = 0; x < box.Width; x++)
        {
            if ((x & 0xFF) == 0) token.ThrowIfCancellationRequested();
            int aboveY = box.Y - 1, belowY = box.Y + box.Height;
            for (int channel = 0; channel < 4; channel++)
            {
                topBorder[x * 4 + channel] = SampleBorder(source, box.X + x, aboveY, -1, channel, background[channel]);
                bottomBorder[x * 4 + channel] = SampleBorder(source, box.X + x, belowY, 1, channel, background[channel]);
            }
            if (x > 0)
            {
                // Colour steps between neighbouring border samples measure how textured the
                // background is.
                borderNoise.Add(Distance(topBorder.AsSpan((x - 1) * 4, 4), topBorder.AsSpan(x * 4, 4)));
                borderNoise.Add(Distance(bottomBorder.AsSpan((x - 1) * 4, 4), bottomBorder.AsSpan(x * 4, 4)));
            }
        }
        borderNoise.Sort();
        // The median step is the texture noise.
        int textureNoise = borderNoise.Count == 0 ? 0 : borderNoise[borderNoise.Count / 2];
        // The tolerance is 10 plus twice the noise, clamped to 10..80. For example, noise 5 gives
        // 20, and noise 40 or more gives 80.
        int absoluteTolerance = Math.Clamp(10 + textureNoise * 2, 10, 80);
        for (int y = 0; y < box.Height; y++)
        {
            token.ThrowIfCancellationRequested();
            // The weight runs strictly between 0 and 1. For a box of height 9, row 0 uses 0.1 and
            // row 8 uses 0.9.
            double vertical = (y + 1.0) / (box.Height + 1.0);
            for (int x = 0; x < box.Width; x++)
            {
                int sourceOffset = (box.Y + y) * source.Stride + (box.X + x) * 4;
                // Pixels with alpha below 16 are never ink.
                if (source.Pixels[sourceOffset + 3] < 16) continue;
                double distance = 0;
                for (int channel = 0; channel < 4; channel++)
                {
                    double expected = topBorder[x * 4 + channel] * (1 - vertical) + bottomBorder[x * 4 + channel] * vertical;
                    distance = Math.Max(distance, Math.Abs(source.Pixels[sourceOffset + channel] - expected));
                }
                if (distance > absoluteTolerance) ink[y * box.Width + x] = 255;
            }
        }
        // If more than 78% of the box is flagged, the border model is rejected and pixels are
        // compared with the dominant colour instead. If that also flags more than 78%, the mask is
        // cleared, and Process then skips the box.
        if (ink.Count(value => value != 0) > ink.Length * .78)
        {
            for (int y = 0; y < box.Height; y++)
                for (int x = 0; x < box.Width; x++)
                    ink[y * box.Width + x] = Distance(source.Pixels.AsSpan((box.Y + y) * source.Stride + (box.X + x) * 4, 4), background) > absoluteTolerance ? (byte)255 : (byte)0;
            if (ink.Count(value => value != 0) > ink.Length * .78) Array.Clear(ink);
        }
        // Removes filled blocks such as boxes and icons, which are not glyphs.
        RemoveSolidShapes(source, box, ink, token);
        return ink;
    }

    /// <summary>
    /// Finds 8-connected groups of ink pixels and erases those that look like solid rectangles. A
    /// neighbour joins a group only when its colour is within 16 of the group's first pixel, not of
    /// the current pixel.
    /// </summary>
    private static void RemoveSolidShapes(PixelImage source, PixelRect box, byte[] ink, CancellationToken token)
    {
        int width = box.Width, height = box.Height;
        bool[] visited = new bool[ink.Length];
        var components = new List<(List<int> Pixels, int Left, int Top, int Right, int Bottom)>();
        for (int start = 0; start < ink.Length; start++)
        {
            if ((start & 0xFFF) == 0) token.ThrowIfCancellationRequested();
            if (ink[start] == 0 || visited[start]) continue;
            var pixels = new List<int> { start };
            visited[start] = true;
            int x = start % width, left = x, y = start / width, top = y, right = x, bottom = y;
            for (int queueIndex = 0; queueIndex < pixels.Count; queueIndex++)
            {
                if ((queueIndex & 0xFFF) == 0) token.ThrowIfCancellationRequested();
                int current = pixels[queueIndex];
                int currentX = current % width, currentY = current / width;
                left = Math.Min(left, currentX); right = Math.Max(right, currentX);
                top = Math.Min(top, currentY); bottom = Math.Max(bottom, currentY);
                for (int offsetY = -1; offsetY <= 1; offsetY++)
                {
                    for (int offsetX = -1; offsetX <= 1; offsetX++)
                    {
                        int neighbourX = currentX + offsetX, neighbourY = currentY + offsetY;
                        if ((uint)neighbourX >= (uint)width || (uint)neighbourY >= (uint)height) continue;
                        int neighbour = neighbourY * width + neighbourX;
                        if (ink[neighbour] == 0 || visited[neighbour]) continue;
                        int sourceOffset = (box.Y + start / width) * source.Stride + (box.X + start % width) * 4;
                        int neighbourOffset = (box.Y + neighbourY) * source.Stride + (box.X + neighbourX) * 4;
                        if (Distance(source.Pixels.AsSpan(sourceOffset, 4), source.Pixels.AsSpan(neighbourOffset, 4)) > 16) continue;
                        visited[neighbour] = true; pixels.Add(neighbour);
                    }
                }
            }
            components.Add((pixels, left, top, right, bottom));
        }
        foreach (var (component, left, top, right, bottom) in components)
        {
            token.ThrowIfCancellationRequested();
            int shapeWidth = right - left + 1, shapeHeight = bottom - top + 1;
            // Shapes are left as ink if they are under 8 px on a side, have a width/height ratio
            // outside 0.56–1.8, or fill under 68% of their bounding box. They are also left if
            // another group under half-filled encloses them within 5 px on every side, as an
            // outline does.
            if (Math.Min(shapeWidth, shapeHeight) < 8 || shapeWidth < shapeHeight * .56 || shapeWidth > shapeHeight * 1.8 ||
                component.Count < (long)shapeWidth * shapeHeight * .68 ||
                components.Any(other => !ReferenceEquals(other.Pixels, component) && other.Left <= left && other.Top <= top && other.Right >= right && other.Bottom >= bottom &&
                    left - other.Left <= 5 && top - other.Top <= 5 && other.Right - right <= 5 && other.Bottom - bottom <= 5 &&
                    other.Pixels.Count < (long)(other.Right - other.Left + 1) * (other.Bottom - other.Top + 1) * .5)) continue;
            // The interior is the central half of the bounding box. For a 20×20 square it spans
            // offsets 5..15, giving 11×11 = 121 pixels.
            int interiorLeft = left + shapeWidth / 4, interiorRight = right - shapeWidth / 4;
            int interiorTop = top + shapeHeight / 4, interiorBottom = bottom - shapeHeight / 4;
            var componentPixels = component.ToHashSet();
            int solidPixels = 0, interiorPixels = 0;
            for (int y = interiorTop; y <= interiorBottom; y++)
            {
                for (int x = interiorLeft; x <= interiorRight; x++)
                {
                    interiorPixels++;
                    if (componentPixels.Contains(y * width + x)) solidPixels++;
                }
            }
            // At least 95% of the interior must belong to the shape.
            if (solidPixels < interiorPixels * .95) continue;
            // When the interior has gaps, every interior pixel that is not ink must be within 16
            // of the shape's mean colour on each channel, or the shape is kept.
            if (solidPixels != interiorPixels)
            {
                long[] sum = new long[4];
                for (int y = interiorTop; y <= interiorBottom; y++)
                    for (int x = interiorLeft; x <= interiorRight; x++)
                        if (componentPixels.Contains(y * width + x))
                            for (int channel = 0; channel < 4; channel++)
                                sum[channel] += source.Pixels[(box.Y + y) * source.Stride + (box.X + x) * 4 + channel];
                bool nonUniform = false;
                for (int y = interiorTop; y <= interiorBottom && !nonUniform; y++)
                    for (int x = interiorLeft; x <= interiorRight && !nonUniform; x++)
                        if (ink[y * width + x] == 0)
                            for (int channel = 0; channel < 4; channel++)
                                if (Math.Abs(source.Pixels[(box.Y + y) * source.Stride + (box.X + x) * 4 + channel] - (double)sum[channel] / solidPixels) > 16) nonUniform = true;
                if (nonUniform) continue;
            }
            // A solid shape covering at least half the box in both directions and holding at least
            // half of the remaining ink means the box is a block, not text, so all ink is cleared.
            if (shapeWidth >= width * .5 && shapeHeight >= height * .5 &&
                component.Count >= ink.Count(value => value != 0) * .5)
            {
                Array.Clear(ink);
                return;
            }
            // Otherwise the shape's bounding box plus a 2 px border is cleared.
            for (int y = Math.Max(0, top - 2); y <= Math.Min(height - 1, bottom + 2); y++)
                for (int x = Math.Max(0, left - 2); x <= Math.Min(width - 1, right + 2); x++) ink[y * width + x] = 0;
        }
    }


    /// <summary>
    /// Returns the mean colour of the most populated bin. Bins use the top 3 bits of channels 0–2
    /// and the top 2 bits of alpha, which gives 2048 bins.
    /// </summary>
    private static byte[] DominantColour(PixelImage source, PixelRect box, CancellationToken token)
    {
        int[] counts = new int[2048];
        long[] sums = new long[2048 * 4];
        // Samples on a grid sized for about 16,384 samples. For example, a 512×512 box gives
        // 262,144 / 16,384 = 16, so the step is 4.
        int step = Math.Max(1, (int)Math.Sqrt((double)box.Width * box.Height / 16_384));
        for (int y = 0; y < box.Height; y += step)
        {
            token.ThrowIfCancellationRequested();
            for (int x = 0; x < box.Width; x += step)
            {
                int offset = (box.Y + y) * source.Stride + (box.X + x) * 4;
                int bin = source.Pixels[offset] >> 5 | (source.Pixels[offset + 1] >> 5) << 3 | (source.Pixels[offset + 2] >> 5) << 6 | (source.Pixels[offset + 3] >> 6) << 9;
                counts[bin]++;
                for (int channel = 0; channel < 4; channel++) sums[bin * 4 + channel] += source.Pixels[offset + channel];
            }
        }
        int best = 0;
        // Ties go to the lower bin index. An empty box returns all zeros.
        for (int index = 1; index < counts.Length; index++) if (counts[index] > counts[best]) best = index;
        return Enumerable.Range(0, 4).Select(channel => (byte)(counts[best] == 0 ? 0 : sums[best * 4 + channel] / counts[best])).ToArray();
    }


    /// <summary>
    /// Returns the median of up to 9 samples: columns x−1..x+1, over three rows starting at y and
    /// moving in direction, away from the box. Samples outside the image are skipped, and if none
    /// remain the fallback is returned.
    /// </summary>
    private static byte SampleBorder(PixelImage source, int x, int y, int direction, int channel, byte fallback)
    {
        Span<byte> samples = stackalloc byte[9]; int found = 0;
        for (int depth = 0; depth < 3; depth++)
        {
            int sampleY = y + depth * direction;
            if ((uint)sampleY >= (uint)source.Height) continue;
            for (int dx = -1; dx <= 1; dx++)
            {
                int sampleX = x + dx;
                if ((uint)sampleX >= (uint)source.Width) continue;
                int offset = sampleY * source.Stride + sampleX * 4;
                samples[found++] = source.Pixels[offset + channel];
            }
        }
        if (found == 0) return fallback;
        // For an even count this picks the upper of the two middle values.
        samples.Slice(0, found).Sort(); return samples[found / 2];
    }

    /// <summary>
    /// The largest per-channel absolute difference, with the loop length taken from the first span.
    /// </summary>
    private static int Distance(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second)
    {
        int distance = 0;
        for (int index = 0; index < first.Length; index++) distance = Math.Max(distance, Math.Abs(first[index] - second[index]));
        return distance;
    }

    /// <summary>
    /// Square dilation into a new array, clipped at the edges; the input is left unchanged.
    /// </summary>
    private static byte[] Dilate(byte[] ink, int width, int height, int radius, CancellationToken token)
    {
        byte[] dilated = new byte[ink.Length];
        for (int y = 0; y < height; y++)
        {
            token.ThrowIfCancellationRequested();
            for (int x = 0; x < width; x++)
            {
                if (ink[y * width + x] == 0) continue;
                for (int dy = -radius; dy <= radius; dy++)
                    for (int dx = -radius; dx <= radius; dx++)
                    {
                        int sampleX = x + dx, sampleY = y + dy;
                        if ((uint)sampleX < (uint)width && (uint)sampleY < (uint)height) dilated[sampleY * width + sampleX] = 255;
                    }
            }
        }
        return dilated;
    }

    /// <summary>
    /// Works in place on a grid anchored at (0,0). Cells at the right and bottom edges may be
    /// narrower than blockSize.
    /// </summary>
    private static void ExpandCells(byte[] mask, int width, int height, int blockSize, CancellationToken token)
    {
        for (int top = 0; top < height; top += blockSize)
        {
            token.ThrowIfCancellationRequested();
            for (int left = 0; left < width; left += blockSize)
            {
                int bottom = Math.Min(top + blockSize, height), right = Math.Min(left + blockSize, width);
                bool touched = false;
                for (int y = top; y < bottom && !touched; y++)
                    for (int x = left; x < right; x++)
                        if (mask[y * width + x] != 0) { touched = true; break; }
                if (touched) for (int y = top; y < bottom; y++) Array.Fill(mask, (byte)255, y * width + left, right - left);
            }
        }
    }

    /// <summary>
    /// Queues an unresolved pixel the first time it is reached and gives it a distance one step
    /// past the current depth. Indices use Width as the row length, matching a Width × Height mask
    /// layout.
    /// </summary>
    private static void TryQueue(int x, int y, ref FloodState state, ref FloodDepth flood)
    {
        if ((uint)x >= (uint)state.source.Width || (uint)y >= (uint)state.source.Height) return;
        int offset = y * state.source.Width + x;
        // Only entries holding ushort.MaxValue count as unreached; anything else has already been
        // queued.
        if (state.unresolved[offset] == 0 || state.distance[offset] != ushort.MaxValue) return;
        // Saturates at 65,534, so a reached pixel never takes the unreached marker value.
        state.distance[offset] = (ushort)Math.Min(flood.depth + 1, ushort.MaxValue - 1);
        state.queue.Enqueue(offset);
    }

    /// <summary>
    /// Shared state that TryQueue reads and updates across calls. The unresolved flags select
    /// pixels eligible for queuing, and the distance and queue arrays grow outward from the seeds.
    /// </summary>
    private struct FloodState
    {
        public PixelImage source;
        public byte[] unresolved;
        public ushort[] distance;
        public Queue<int> queue;
    }

    /// <summary>
    /// The distance of the pixel whose neighbours are being queued.
    /// </summary>
    private struct FloodDepth
    {
        public ushort depth;
    }
}

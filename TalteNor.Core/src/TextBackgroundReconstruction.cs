/*
 * Rebuilds the background under masked pixels box by box. Unmasked pixels bordering the mask are
 * sampled, and a robust colour plane is fitted to each channel. If the plane reproduces the
 * samples closely, it paints the unresolved pixels. Otherwise the code searches the surroundings
 * for a pattern that repeats along rows or columns and copies from it. Both paths write into
 * result and clear unresolved, so later boxes skip pixels already filled; pixels neither path can
 * fill stay flagged.
 */
using System.Runtime.CompilerServices;

namespace TalteNor.Core;

internal static class TextBackgroundReconstruction
{
    /// <summary>
    /// Pixels are four bytes each, indexed y * Width + x; a nonzero mask marks untrusted source
    /// colour. Source is only read; result and unresolved are written.
    /// </summary>
    internal static void FillReliableRegions(PixelImage source, PixelImage result, byte[] mask, byte[] unresolved, IReadOnlyList<PixelRect> boxes, CancellationToken token)
    {
        foreach (var box in boxes)
        {
            token.ThrowIfCancellationRequested();
            // Skips boxes whose pixels were all filled already, for instance by an earlier
            // overlapping box, before any fitting work.
            if (!HasHole(box, source.Width, unresolved)) continue;
            var samples = Ring(source, mask, box, token);
            var surface = FitSurface(source, samples, box, token);
            if (surface is null)
            {
                FillVerifiedPeriod(source, result, mask, unresolved, box, token);
                continue;
            }
            for (var y = box.Y; y < box.Y + box.Height; y++)
            {
                token.ThrowIfCancellationRequested();
                for (var x = box.X; x < box.X + box.Width; x++)
                {
                    var i = y * source.Width + x;
                    if (unresolved[i] == 0) continue;
                    // Rounding and clamping to 0..255 makes a plane that overshoots near the box
                    // edges saturate instead of wrapping.
                    for (var c = 0; c < 4; c++) result.Pixels[i * 4 + c] = (byte)Math.Clamp((int)Math.Round(Predict(surface, box, x, y, c)), 0, 255);
                    unresolved[i] = 0;
                }
            }
        }
    }
    /// <summary>
    /// Only the exact value 255 counts as a hole; each box row is scanned as one span.
    /// </summary>
    static bool HasHole(PixelRect box, int width, byte[] mask)
    {
        for (var row = box.Y; row < box.Y + box.Height; row++)
            if (mask.AsSpan(row * width + box.X, box.Width).Contains((byte)255)) return true;
        return false;
    }
    /// <summary>
    /// Collects each unmasked pixel once if it lies within squared distance 20 of a masked box
    /// pixel: offset (4,2) gives 20 and is kept, while (4,3) gives 25 and is not. The window is the
    /// box grown by 4 and clipped to the image, which covers every reachable offset.
    /// </summary>
    static List<int> Ring(PixelImage source, byte[] mask, PixelRect box, CancellationToken token)
    {
        var left = Math.Max(0, box.X - 4); var top = Math.Max(0, box.Y - 4); var right = Math.Min(source.Width, box.X + box.Width + 4); var bottom = Math.Min(source.Height, box.Y + box.Height + 4);
        var localWidth = right - left;
        var localSeen = new byte[checked(localWidth * (bottom - top))];
        var result = new List<int>();
        void Add(int x, int y)
        {
            var imageIndex = y * source.Width + x;
            var localIndex = (y - top) * localWidth + x - left;
            if (mask[imageIndex] != 0 || localSeen[localIndex] != 0) return;
            localSeen[localIndex] = 1;
            result.Add(imageIndex);
        }
        for (var y = box.Y; y < box.Y + box.Height; y++)
        {
            token.ThrowIfCancellationRequested();
            for (var x = box.X; x < box.X + box.Width; x++)
                if (mask[y * source.Width + x] != 0)
                    for (var dy = -4; dy <= 4; dy++) for (var dx = -4; dx <= 4; dx++) if (dx * dx + dy * dy <= 20)
                    {
                        var ox = x + dx; var oy = y + dy;
                        if (ox >= left && ox < right && oy >= top && oy < bottom) Add(ox, oy);
                    }
        }
        return result;
    }
    /// <summary>
    /// Fits c0 + c1*u + c2*v per channel, where u and v are offsets from the box corner divided by
    /// box width and height. After an unweighted first round, each sample's weight is capped at
    /// 2.04 over its colour error from the previous fit, so a sample 4.08 off counts half. This
    /// gives five rounds of reweighted least squares in all.
    /// </summary>
    static double[]? FitSurface(PixelImage source, List<int> samples, PixelRect box, CancellationToken token)
    {
        if (samples.Count < 12) return null;
        // Keeps each pass near 4096 samples: for example, 10000 samples give stride 2.
        var stride = Math.Max(1, samples.Count / 4096);
        // normal is a 3 by 7 augmented system: the weighted 3 by 3 Gram matrix of the basis,
        // followed by four right-hand sides, one per channel.
        var coefficients = new double[12]; Span<double> normal = stackalloc double[21], basis = stackalloc double[3];
        for (var round = 0; round < 5; round++)
        {
            token.ThrowIfCancellationRequested();
            normal.Clear();
            for (var sample = 0; sample < samples.Count; sample += stride)
            {
                var i = samples[sample]; var x = i % source.Width; var y = i / source.Width;
                basis[0] = 1; basis[1] = (double)(x - box.X) / box.Width; basis[2] = (double)(y - box.Y) / box.Height;
                var error = 0.0; for (var c = 0; c < 4; c++) { var d = Predict(coefficients, box, x, y, c) - source.Pixels[i * 4 + c]; error += d * d; }
                var weight = round == 0 ? 1.0 : Math.Min(1.0, 2.04 / Math.Max(0.00000001, Math.Sqrt(error)));
                for (var row = 0; row < 3; row++)
                {
                    for (var column = 0; column < 3; column++) normal[row * 7 + column] += weight * basis[row] * basis[column];
                    for (var channel = 0; channel < 4; channel++) normal[row * 7 + 3 + channel] += weight * basis[row] * source.Pixels[i * 4 + channel];
                }
            }
            if (!Solve(normal, coefficients)) return null;
        }
        var checkedSamples = 0; var good = 0; var sum = 0.0;
        for (var sample = 0; sample < samples.Count; sample += stride)
        {
            var i = samples[sample]; var total = 0.0;
            for (var c = 0; c < 4; c++) { var d = Predict(coefficients, box, i % source.Width, i / source.Width, c) - source.Pixels[i * 4 + c]; total += d * d; }
            checkedSamples++; if (total < 16) { good++; sum += total; }
        }
        // With 100 checked samples, at least 97 must have squared error below 16, and those good
        // ones must average at most 6.
        return good * 100 >= checkedSamples * 97 && sum <= good * 6 ? coefficients : null;
    }
    /// <summary>
    /// Gauss-Jordan elimination with partial pivoting leaves the solution for each channel in
    /// columns 3 to 6. A pivot below 1e-9 fails, for example when every sample shares one column,
    /// and coefficients are left untouched.
    /// </summary>
    static bool Solve(Span<double> matrix, double[] coefficients)
    {
        for (var pivot = 0; pivot < 3; pivot++)
        {
            var row = pivot;
            for (var next = pivot + 1; next < 3; next++) if (Math.Abs(matrix[next * 7 + pivot]) > Math.Abs(matrix[row * 7 + pivot])) row = next;
            if (Math.Abs(matrix[row * 7 + pivot]) < 0.000000001) return false;
            if (row != pivot)
            {
                for (var column = pivot; column < 7; column++) (matrix[pivot * 7 + column], matrix[row * 7 + column]) = (matrix[row * 7 + column], matrix[pivot * 7 + column]);
            }
            var divisor = matrix[pivot * 7 + pivot];
            for (var column = pivot; column < 7; column++) matrix[pivot * 7 + column] /= divisor;
            for (var target = 0; target < 3; target++)
            {
                if (target == pivot) continue;
                var factor = matrix[target * 7 + pivot];
                for (var column = pivot; column < 7; column++) matrix[target * 7 + column] -= factor * matrix[pivot * 7 + column];
            }
        }
        // Stores the result as coefficients[colour * 3 + basis term], the layout Predict reads.
        for (var channel = 0; channel < 3; channel++) for (var coefficient = 0; coefficient < 4; coefficient++) coefficients[coefficient * 3 + channel] = matrix[channel * 7 + 3 + coefficient];
        return true;
    }
    static double Predict(double[] coefficients, PixelRect box, int x, int y, int channel) => coefficients[channel * 3] + coefficients[channel * 3 + 1] * (x - box.X) / box.Width + coefficients[channel * 3 + 2] * (y - box.Y) / box.Height;
    /// <summary>
    /// Tries horizontal, then vertical periods from 2 to 64 pixels. Each distance must pass a
    /// sparse, a dense and a coverage check before anything is written. The first distance that
    /// passes is applied; if none passes, nothing changes.
    /// </summary>
    static void FillVerifiedPeriod(PixelImage source, PixelImage result, byte[] mask, byte[] unresolved, PixelRect box, CancellationToken token)
    {
        // A 40 by 20 box gives 10, which is raised to 16.
        var margin = Math.Clamp(Math.Min(box.Width, box.Height) / 2, 16, 96);
        var left = Math.Max(0, box.X - margin);
        var top = Math.Max(0, box.Y - margin);
        var right = Math.Min(source.Width, box.X + box.Width + margin);
        var bottom = Math.Min(source.Height, box.Y + box.Height + margin);
        // Keeps the sparse check near 16384 positions: a 512 by 512 window gives stride 4.
        var stride = Math.Max(1, (int)Math.Sqrt((double)(right - left) * (bottom - top) / 16384.0));
        for (var axis = 0; axis < 2; axis++)
        {
            for (var distance = 2; distance <= 64; distance++)
            {
                token.ThrowIfCancellationRequested();
                var checkedCount = 0;
                var error = 0.0;
                var rejected = false;
                for (var y = top; y < bottom && !rejected; y += stride)
                    for (var x = left; x < right; x += stride)
                    {
                        var ox = x + (axis == 0 ? distance : 0);
                        var oy = y + (axis == 1 ? distance : 0);
                        if (ox >= right || oy >= bottom) continue;
                        var index = y * source.Width + x;
                        var opposite = oy * source.Width + ox;
                        if (mask[index] != 0 || mask[opposite] != 0) continue;
                        for (var c = 0; c < 4; c++)
                        {
                            var d = source.Pixels[index * 4 + c] - source.Pixels[opposite * 4 + c];
                            error += d * d;
                        }
                        checkedCount++;
                        // error is a running total over all pairs, so a summed squared difference
                        // above 16 anywhere in the window rejects the distance.
                        if (error > 16) { rejected = true; break; }
                    }
                // At least 64 compared pairs are required, so windows mostly covered by the mask
                // cannot confirm a period.
                if (rejected || checkedCount < 64 || error > checkedCount * 0.5) continue;
                checkedCount = 0; error = 0;
                // The dense pass pairs every unmasked pixel with the nearest unmasked pixel a
                // multiple of distance away, trying the negative side first, so pairs can straddle
                // masked runs.
                for (var y = top; y < bottom && !rejected; y++)
                {
                    token.ThrowIfCancellationRequested();
                    for (var x = left; x < right; x++)
                    {
                        var index = y * source.Width + x;
                        if (mask[index] != 0) continue;
                        var opposite = -1;
                        for (var offset = distance; offset < Math.Max(right - left, bottom - top) && opposite < 0; offset += distance)
                            for (var sign = -1; sign <= 1; sign += 2)
                            {
                                var ox = x + (axis == 0 ? sign * offset : 0);
                                var oy = y + (axis == 1 ? sign * offset : 0);
                                if (ox < left || ox >= right || oy < top || oy >= bottom || mask[oy * source.Width + ox] != 0) continue;
                                opposite = oy * source.Width + ox;
                                break;
                            }
                        if (opposite < 0) continue;
                        for (var c = 0; c < 4; c++)
                        {
                            var d = source.Pixels[index * 4 + c] - source.Pixels[opposite * 4 + c];
                            error += d * d;
                        }
                        checkedCount++;
                        if (error > 16) { rejected = true; break; }
                    }
                }
                if (rejected || checkedCount < 64 || error > checkedCount * 0.5) continue;
                // Every unresolved box pixel needs a source within margin before anything is
                // copied.
                var pairs = new List<(int Target, int Source)>();
                var complete = true;
                for (var y = box.Y; y < box.Y + box.Height && complete; y++)
                {
                    token.ThrowIfCancellationRequested();
                    for (var x = box.X; x < box.X + box.Width; x++)
                    {
                        var index = y * source.Width + x;
                        if (unresolved[index] == 0) continue;
                        var opposite = -1;
                        for (var offset = distance; offset <= margin && opposite < 0; offset += distance)
                            for (var sign = -1; sign <= 1; sign += 2)
                            {
                                var ox = x + (axis == 0 ? sign * offset : 0);
                                var oy = y + (axis == 1 ? sign * offset : 0);
                                if (ox < left || ox >= right || oy < top || oy >= bottom) continue;
                                var candidate = oy * source.Width + ox;
                                if (mask[candidate] != 0) continue;
                                opposite = candidate;
                                break;
                            }
                        if (opposite < 0) { complete = false; break; }
                        pairs.Add((index, opposite));
                    }
                }
                if (!complete) continue;
                foreach (var (target, copied) in pairs)
                {
                    // Copies from source rather than result, so no copy reads a pixel filled in
                    // this pass.
                    source.Pixels.AsSpan(copied * 4, 4).CopyTo(result.Pixels.AsSpan(target * 4, 4));
                    unresolved[target] = 0;
                }
                return;
            }
        }
    }
}

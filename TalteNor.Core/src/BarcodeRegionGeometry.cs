/*
 * Computes a pixel rectangle around barcode points in a one-byte-per-pixel, row-major luminance
 * image. Non-linear codes get the points' bounding box. For linear codes, one line is sampled
 * through the points' mean along the long axis and thresholded. The band then grows perpendicular
 * while neighbouring lines keep that dark/light pattern.
 */
namespace TalteNor.Core;

public readonly record struct BarcodePoint(double X, double Y);
public readonly record struct BarcodeBounds(double X, double Y, double Width, double Height);

/// <summary>Deterministically snap linear barcode geometry to its printed ink band.</summary>
public static class BarcodeRegionGeometry
{
    public static BarcodeBounds Find(
        byte[] gray, int width, int height, IReadOnlyList<BarcodePoint> points, bool linear,
        System.Threading.CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(gray);
        ArgumentNullException.ThrowIfNull(points);
        if (width <= 0 || height <= 0 || gray.Length != (long)width * height)
            throw new ArgumentException("Invalid barcode luminance dimensions.");

        var finite = points.Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y)).ToArray();
        // With no finite points, the whole image is returned.
        if (finite.Length == 0) return new BarcodeBounds(0, 0, width, height);
        int x = Math.Clamp(
            (int)Math.Floor(finite.Min(p => p.X)), 0, width - 1);
        int y = Math.Clamp(
            (int)Math.Floor(finite.Min(p => p.Y)), 0, height - 1);
        // right and bottom are exclusive. The +1 covers the pixel holding the maximum, and the
        // lower clamp keeps the width at least one.
        int right = Math.Clamp(
            (int)Math.Ceiling(finite.Max(p => p.X)) + 1, x + 1, width);
        int bottom = Math.Clamp(
            (int)Math.Ceiling(finite.Max(p => p.Y)) + 1, y + 1, height);
        if (!linear || finite.Length < 2)
            return new BarcodeBounds(x, y, right - x, bottom - y);

        // The longer side sets the sampling axis; ties count as horizontal.
        bool horizontal = right - x >= bottom - y;
        int start = horizontal ? x : y;
        int length = horizontal ? right - x : bottom - y;
        double average = finite.Average(p => horizontal ? p.Y : p.X);
        int center = (int)Math.Round(average);
        int perpendicularLimit = horizontal ? height : width;
        center = Math.Clamp(center, 0, perpendicularLimit - 1);
        // Takes up to 512 evenly spread samples that include both ends. For example, length 1000
        // puts sample i at start + i·999/511.
        int count = Math.Min(512, length);
        if (count < 8) return new BarcodeBounds(x, y, right - x, bottom - y);

        int[] positions = Enumerable.Range(0, count)
            .Select(i => start + (int)((long)i * (length - 1) / (count - 1)))
            .ToArray();
        byte[] reference = positions.Select(p => gray[horizontal ? center * width + p : p * width + center]).ToArray();
        byte min = reference.Min();
        byte max = reference.Max();
        // Contrast below 25 yields just the bounding box.
        if (max - min < 25) return new BarcodeBounds(x, y, right - x, bottom - y);
        int threshold = (min + max) / 2;
        int darkCount = reference.Count(value => value <= threshold);
        int lightCount = count - darkCount;
        // A line matches when at least 80% of the reference's dark samples are still dark and 80%
        // of its light samples are still light there.
        bool Compatible(int perpendicular)
        {
            token.ThrowIfCancellationRequested();
            int dark = 0, light = 0;
            for (int i = 0; i < positions.Length; i++)
            {
                int p = positions[i];
                byte value = gray[horizontal
                    ? perpendicular * width + p : p * width + perpendicular];
                if (reference[i] <= threshold && value <= threshold) dark++;
                if (reference[i] > threshold && value > threshold) light++;
            }

            return darkCount > 0 && lightCount > 0 &&
                dark >= darkCount * .8 && light >= lightCount * .8;
        }

        // Grows one line at a time from center and stops at the first mismatch. Only the
        // perpendicular extent is replaced; the extent along the axis comes from the points.
        int low = center, high = center;
        while (low > 0 && Compatible(low - 1)) low--;
        while (high + 1 < perpendicularLimit && Compatible(high + 1)) high++;
        if (horizontal) (y, bottom) = (low, high + 1); else (x, right) = (low, high + 1);
        return new BarcodeBounds(x, y, right - x, bottom - y);
    }
}

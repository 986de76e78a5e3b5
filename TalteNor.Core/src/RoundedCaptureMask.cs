namespace TalteNor.Core;

/// <summary>
/// Applies an antialiased rounded-rectangle mask directly to a tightly packed BGRA
/// capture buffer.
/// </summary>
public static class RoundedCaptureMask
{
    public const int DefaultRadius = 16;
    public const int MaximumRadius = 256;

    /// <summary>Clamps the user-controlled radius to the supported range.</summary>
    public static int NormalizeRadius(int radius) => Math.Clamp(radius, 1, MaximumRadius);

    /// <summary>Returns the radius actually rendered for the supplied pixel dimensions.</summary>
    public static int EffectiveRadius(int width, int height, int radius)
        => Math.Min(NormalizeRadius(radius), Math.Min(width, height) / 2);

    /// <summary>
    /// Zeroes pixels outside the rounded boundary.  When <paramref name="premultiplied"/>
    /// is true, the B/G/R samples of retained edge pixels are scaled by their coverage
    /// as well.
    /// </summary>
    public static void Apply(Span<byte> bgra, int width, int height, int radius,
                             bool premultiplied = false,
                             CancellationToken cancellationToken = default)
    {
        if (width < 1 || height < 1 || bgra.Length != (long)width * height * 4)
        {
            throw new ArgumentException("Invalid rounded screenshot pixel dimensions.");
        }
        int effective = EffectiveRadius(width, height, radius);
        for (int y = 0; y < effective; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int stride = width * 4;
            ApplyRow(bgra.Slice(y * stride, stride), width, height, y,
                     effective, premultiplied);
            int bottom = height - 1 - y;
            ApplyRow(bgra.Slice(bottom * stride, stride), width, height,
                     bottom, effective, premultiplied);
        }
    }

    /// <summary>
    /// Clips a single already-materialized row.  Rows outside the corner bands are
    /// left untouched; callers may use <see cref="EffectiveRadius"/> to skip them.
    /// </summary>
    public static void ApplyRow(Span<byte> row, int width, int height, int y, int radius,
                                bool premultiplied = false)
    {
        if (row.Length < width * 4L || width < 1 || height < 1 || y < 0 || y >= height)
        {
            throw new ArgumentException("Invalid rounded screenshot pixel row.");
        }
        radius = Math.Min(radius, Math.Min(width, height) / 2);
        if (radius <= 0 || (y >= radius && y < height - radius))
        {
            return;
        }
        double dy = y < radius ? radius - y - 0.5 : y + 0.5 - (height - radius);
        for (int x = 0; x < radius; x++)
        {
            double dx = radius - x - 0.5;
            double coverage = Math.Clamp(radius + 0.5 - Math.Sqrt(dx * dx + dy * dy), 0, 1);
            Clip(row.Slice(x * 4, 4), coverage, premultiplied);
            Clip(row.Slice((width - 1 - x) * 4, 4), coverage, premultiplied);
        }
    }

    private static void Clip(Span<byte> pixel, double coverage, bool premultiplied)
    {
        pixel[3] = (byte)Math.Round(pixel[3] * coverage);
        if (pixel[3] == 0)
        {
            pixel[..3].Clear();
            return;
        }
        if (premultiplied)
        {
            // Premultiplied color samples are scaled by the same coverage as alpha.
            for (int channel = 0; channel < 3; channel++)
            {
                pixel[channel] = (byte)Math.Round(pixel[channel] * coverage);
            }
        }
    }
}

/*
 * The shared image type of the core: top-down BGRA rows, straight alpha, tightly packed, so
 * Stride is always Width * 4 and Pixels.Length is Width * Height * 4.
 */
namespace TalteNor.Core;

public sealed class PixelImage
{
    public PixelImage(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        Width = width;
        Height = height;
        Pixels = new byte[checked(width * height * 4)];
    }

    public int Width { get; }
    public int Height { get; }
    public int Stride => Width * 4;
    public byte[] Pixels { get; }

    public PixelImage Clone()
    {
        var copy = new PixelImage(Width, Height);
        Pixels.CopyTo(copy.Pixels, 0);
        return copy;
    }

    public PixelImage CropRows(int top, int rowCount)
    {
        if (top < 0 || rowCount <= 0 || top + rowCount > Height) throw new ArgumentOutOfRangeException(nameof(rowCount));
        var result = new PixelImage(Width, rowCount);
        Array.Copy(Pixels, top * Stride, result.Pixels, 0, rowCount * Stride);
        return result;
    }

    public void BlitRowsTo(PixelImage target, int sourceRow, int rowCount, int targetRow, int targetX)
    {
        var width = Math.Min(Width, target.Width - targetX);
        if (width <= 0 || sourceRow < 0 || targetRow < 0 || targetX < 0 || sourceRow + rowCount > Height || targetRow + rowCount > target.Height)
            throw new ArgumentOutOfRangeException(nameof(rowCount));
        for (var y = 0; y < rowCount; y++)
            Array.Copy(Pixels, (sourceRow + y) * Stride, target.Pixels, (targetRow + y) * target.Stride + targetX * 4, width * 4);
    }

    /// <summary>Area average for shrinking, nearest source pixel for enlarging; alpha weights the colours.</summary>
    public PixelImage DownscaleTo(int width, int height)
    {
        var result = new PixelImage(width, height);
        for (var y = 0; y < height; y++)
        {
            int y0 = (int)((long)y * Height / height), y1 = Math.Max(y0 + 1, (int)(((long)y + 1) * Height / height));
            for (var x = 0; x < width; x++)
            {
                int x0 = (int)((long)x * Width / width), x1 = Math.Max(x0 + 1, (int)(((long)x + 1) * Width / width));
                double b = 0, g = 0, r = 0, a = 0;
                for (var sy = y0; sy < y1; sy++)
                for (var sx = x0; sx < x1; sx++)
                {
                    var i = sy * Stride + sx * 4;
                    double alpha = Pixels[i + 3];
                    b += Pixels[i] * alpha; g += Pixels[i + 1] * alpha; r += Pixels[i + 2] * alpha; a += alpha;
                }

                var o = y * result.Stride + x * 4;
                if (a > 0)
                {
                    result.Pixels[o] = (byte)Math.Round(b / a);
                    result.Pixels[o + 1] = (byte)Math.Round(g / a);
                    result.Pixels[o + 2] = (byte)Math.Round(r / a);
                    result.Pixels[o + 3] = (byte)Math.Round(a / ((x1 - x0) * (y1 - y0)));
                }
            }
        }

        return result;
    }
}

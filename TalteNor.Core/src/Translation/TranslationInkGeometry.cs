using System.Linq;

namespace TalteNor.Core.Translation;

/// <summary>Ownership-safe immutable ink-region metadata.</summary>
/// <param name="Text">Original source text.</param>
/// <param name="X">Left edge in rendered-image coordinates.</param>
/// <param name="Y">Top edge in rendered-image coordinates.</param>
/// <param name="Width">Width in rendered-image coordinates.</param>
/// <param name="Height">Height in rendered-image coordinates.</param>
/// <param name="EstimatedFontSize">Estimated font size in rendered-image coordinates.</param>
public readonly record struct TranslationInkRegion(string Text, double X, double Y, double Width, double Height, double EstimatedFontSize);

/// <summary>Pure BGRA ink refinement for an OCR-derived line bounding hint.</summary>
public static class TranslationInkGeometry
{
    /// <summary>Refines only the vertical extent of one line using its synchronously snapshotted BGRA pixels.</summary>
    /// <param name="pixels">Caller-owned immutable BGRA pixel bytes; the array is not stored.</param>
    /// <param name="stride">Bytes per source row, at least <paramref name="width"/> times four.</param>
    /// <param name="width">Exact pixel width.</param>
    /// <param name="height">Exact pixel height.</param>
    /// <param name="region">Non-null OCR-derived bounding hint.</param>
    /// <returns>The original region, or a value copy with corrected <see cref="TranslationInkRegion.Y"/>, <see cref="TranslationInkRegion.Height"/> and <see cref="TranslationInkRegion.EstimatedFontSize"/>. Gaps are bridged only when measured string-aware text-mass evidence proves one logical line; ambiguous distributions retain the hint.</returns>
    public static TranslationInkRegion Refine(byte[] pixels, int stride, int width, int height, TranslationInkRegion region)
    {
        if (pixels is null || width <= 0 || height <= 0 || stride <= 0 || width * 4L > stride || (height - 1L) * stride + width * 4L > pixels.Length ||
            region.Text is null ||
            !double.IsFinite(region.X) || !double.IsFinite(region.Y) || !double.IsFinite(region.Width) || !double.IsFinite(region.Height) ||
            region.Width <= 0 || region.Height <= 0 || !double.IsFinite(region.X + region.Width) || !double.IsFinite(region.Y + region.Height) ||
            region.X >= width || region.Y >= height || region.X + region.Width <= 0 || region.Y + region.Height <= 0) return region;
        int left = (int)Math.Clamp(Math.Floor(region.X), 0, width - 1);
        int right = (int)Math.Clamp(Math.Ceiling(region.X + region.Width), left + 1, width);
        int top = (int)Math.Clamp(Math.Floor(region.Y), 0, height - 1);
        int bottom = (int)Math.Clamp(Math.Ceiling(region.Y + region.Height), top + 1, height);
        var counts = new Dictionary<int, int>();
        for (int y = top; y < bottom; y += 2)
            for (int x = left; x < right; x += 3)
            {
                int offset = y * stride + x * 4;
                var key = (pixels[offset] >> 4) | ((pixels[offset + 1] >> 4) << 4) | ((pixels[offset + 2] >> 4) << 8);
                counts[key] = counts.GetValueOrDefault(key) + 1;
            }
        if (counts.Count == 0) return region;
        var dominant = counts.MaxBy(entry => entry.Value).Key;
        int blue = (dominant & 0xf) * 16 + 8, green = ((dominant >> 4) & 0xf) * 16 + 8, red = ((dominant >> 8) & 0xf) * 16 + 8;
        bool Ink(int x, int y)
        {
            int offset = y * stride + x * 4;
            return Math.Abs(pixels[offset] - blue) + Math.Abs(pixels[offset + 1] - green) + Math.Abs(pixels[offset + 2] - red) >= 100;
        }
        var runs = new List<(int Start, int End)>();
        int? runStart = null;
        for (int row = top; row <= bottom; row++)
        {
            int count = 0;
            if (row < bottom)
                for (int x = left; x < right; x++)
                    if (Ink(x, row)) count++;
            bool activeRow = count >= Math.Max(2, (right - left) / 160);
            if (activeRow && runStart is null) runStart = row;
            if (!activeRow && runStart is int start)
            {
                if (row - start >= 3) runs.Add((start, row));
                runStart = null;
            }
        }
        if (runs.Count == 0) return region;
        double center = region.Y + region.Height / 2.0;
        var anchor = runs.MinBy(run => Math.Abs((run.Start + run.End) / 2.0 - center));
        foreach (var run in runs.Where(run => run.End <= anchor.Start && anchor.Start - run.End <= 2))
            anchor.Start = run.Start;
        int inkHeight = anchor.End - anchor.Start;
        if (inkHeight < 5) return region;
        var segments = runs.Where(item => item.End - item.Start >= inkHeight * 0.65).ToArray();
        double expectedWidth = region.Text.Sum(character => character >= 0x2e80 && character <= 0xffef ? inkHeight : char.IsWhiteSpace(character) ? inkHeight * 0.3 : inkHeight * 0.5);
        int columnCount = right - left;
        if (segments.Length >= 2 && expectedWidth > columnCount * 1.25)
        {
            anchor = (segments[0].Start, segments[^1].End);
            inkHeight = segments.Select(item => item.End - item.Start).Order().ElementAt(segments.Length / 2);
        }
        int newTop = Math.Max(0, anchor.Start - 2);
        return region with { Y = newTop, Height = Math.Min(height, anchor.End + 2) - newTop, EstimatedFontSize = Math.Clamp(inkHeight * 1.1, 8, 64) };
    }
}

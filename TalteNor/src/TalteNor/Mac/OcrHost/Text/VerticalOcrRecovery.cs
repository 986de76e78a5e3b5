/*
 * Finds OCR blocks whose box is a tall, nearly upright column and cuts that column into equal
 * slices placed side by side as one horizontal strip. The engine is run again on the strip, and
 * also on a copy scaled to 128 pixels high when the strip is taller than that. A single-block
 * result replaces the original only if IsBetterColumn accepts it, and MapCharacter then moves its
 * character boxes from strip space back into the column. At most four blocks per call are retried.
 * Every block, retried or not, is dropped if its text is blank or its mean score is below
 * TextThreshold.
 */
using SkiaSharp;
using RapidOcrNet;

namespace TalteNor.Mac.OcrHost.Text;

internal static class VerticalOcrRecovery
{
    /// <summary>
    /// Serves both as the detection score for strips and as the final keep-or-drop cut in Recover.
    /// </summary>
    internal const float TextThreshold = 0.45f;

    internal static TextBlock[] Recover(RapidOcr engine, SKBitmap source, RapidOcrOptions options, TextBlock[] raw, CancellationToken token)
    {
        var recovered = new List<TextBlock>(raw.Length);
        // Counts blocks retried, not slice counts tried, so at most four blocks per call pay for
        // extra detection runs.
        var attempts = 0;
        foreach (var original in raw)
        {
            token.ThrowIfCancellationRequested();
            var updated = original;
            // && binds tighter than ||, so a block is retried if its mean score is below 0.8, or
            // if it is below 0.9 and its trimmed text is shorter than the estimated character
            // count.
            if (attempts < 4 && TryGetColumn(original.BoxPoints, source.Width, source.Height, out var column, out var count) &&
                (Score(original) < 0.8f || original.Text.Trim().Length < count && Score(original) < 0.9f))
            {
                attempts++;
                // The estimate comes first and then its neighbours, so a count of 5 tries 5, 4 and
                // 6; the first accepted result wins through the break.
                foreach (var slices in new[] { count, count - 1, count + 1 })
                {
                    // The neighbours of a valid estimate can fall outside the 2 to 12 range or the
                    // 1600-pixel width cap that TryGetColumn enforced.
                    if (slices is < 2 or > 12 || column.Width * slices > 1600) continue;
                    using var strip = Reflow(source, column, slices);
                    var stripOptions = options with
                    {
                        ImgResize = Math.Max(strip.Width, strip.Height),
                        TextScore = TextThreshold,
                        ReturnSingleCharBox = true
                    };
                    var blocks = engine.Detect(strip, stripOptions).TextBlocks;
                    token.ThrowIfCancellationRequested();
                    if (strip.Height > 128 && !(blocks is [var first] && IsBetterColumn(original, first, slices)))
                    {
                        using var scaled = strip.Resize(new SKImageInfo((int)Math.Round(strip.Width * 128d / strip.Height), 128),
                            new SKSamplingOptions(SKFilterMode.Linear));
                        var scaledBlocks = engine.Detect(scaled, stripOptions with { ImgResize = scaled.Width }).TextBlocks;
                        token.ThrowIfCancellationRequested();
                        if (scaledBlocks is [var scaledCandidate] && IsBetterColumn(original, scaledCandidate, slices))
                        {
                            // Scales word boxes back to strip coordinates so MapCharacter sees one
                            // pixel space: with a 200×160 strip scaled to 160×128, X 80 becomes
                            // 100.
                            foreach (var word in scaledCandidate.WordResults)
                                for (var i = 0; i < word.BoxPoints.Length; i++)
                                    word.BoxPoints[i] = new SKPointI((int)Math.Round((double)(word.BoxPoints[i].X * strip.Width) / scaled.Width),
                                        (int)Math.Round((double)(word.BoxPoints[i].Y * strip.Height) / scaled.Height));
                            blocks = scaledBlocks;
                        }
                    }
                    if (blocks is [var candidate] && IsBetterColumn(original, candidate, slices))
                    {
                        // Text and scores come from the strip, while the box and box score stay
                        // the original's, so the block keeps its place in the screenshot.
                        updated = new TextBlock
                        {
                            Text = candidate.Text,
                            Chars = candidate.Chars,
                            CharScores = candidate.CharScores,
                            WordResults = candidate.WordResults,
                            BoxPoints = original.BoxPoints,
                            BoxScore = original.BoxScore
                        };
                        // Rewrites each word's points in place.
                        foreach (var word in updated.WordResults ?? []) MapCharacter(word.BoxPoints, column, slices, strip.Height);
                        break;
                    }
                }
            }
            if (!string.IsNullOrWhiteSpace(updated.Text) && Score(updated) >= TextThreshold) recovered.Add(updated);
        }
        return recovered.ToArray();
    }

    internal static bool TryGetColumn(SKPointI[] points, int width, int height, out SKRectI column, out int count)
    {
        column = default;
        count = 0;
        if (points.Length != 4) return false;
        column = new SKRectI(Math.Clamp(points.Min(p => p.X), 0, width), Math.Clamp(points.Min(p => p.Y), 0, height),
            Math.Clamp(points.Max(p => p.X), 0, width), Math.Clamp(points.Max(p => p.Y), 0, height));
        // Rejects boxes under 12 pixels wide, less than 2.2 or more than 12 times as tall as wide,
        // or slanted; points 0/3 and 1/2 are read as the left and right edges.
        if (column.Width < 12 || column.Height < column.Width * 2.2 || column.Height > column.Width * 12 ||
            Math.Abs(points[0].X - points[3].X) > column.Width * 0.15 || Math.Abs(points[1].X - points[2].X) > column.Width * 0.15) return false;
        // A 40×200 column gives 5 slices.
        count = (int)Math.Round(column.Height / (double)column.Width);
        return count is >= 2 and <= 12 && column.Width * count <= 1600 && (long)column.Width * column.Height <= 640000;
    }

    private static SKBitmap Reflow(SKBitmap source, SKRectI column, int count)
    {
        // Integer division can drop up to count−1 rows of height; each slice's float-bounded
        // source rectangle is stretched to fill the output height.
        var output = new SKBitmap(column.Width * count, column.Height / count, source.ColorType, source.AlphaType);
        try
        {
            using var canvas = new SKCanvas(output);
            canvas.Clear(SKColors.White);
            for (var i = 0; i < count; i++)
                canvas.DrawBitmap(source, new SKRect(column.Left, column.Top + i * column.Height / (float)count, column.Right, column.Top + (i + 1) * column.Height / (float)count),
                    new SKRect(i * column.Width, 0, (i + 1) * column.Width, output.Height), null);
            return output;
        }
        catch
        {
            output.Dispose();
            throw;
        }
    }

    internal static bool IsBetterColumn(TextBlock original, TextBlock candidate, int count)
    {
        var text = candidate.Text.Trim();
        // A gain of 0.15 is needed, or only 0.1 when the original was short of characters and the
        // candidate scores at least 0.98.
        var scoreImproved = Score(candidate) >= Score(original) + 0.15f ||
            original.Text.Trim().Length < count && Score(candidate) >= 0.98f && Score(candidate) >= Score(original) + 0.1f;
        // Each character must have its own word result, because MapCharacter places boxes per
        // word.
        return text.Length == count && text.All(IsCjk) && Score(candidate) >= 0.8f &&
            scoreImproved && candidate.WordResults is { Length: > 0 } results &&
            results.Length == count;
    }

    /// <summary>
    /// Accepts two inclusive code point ranges.
    /// </summary>
    private static bool IsCjk(char c) => c is >= '\u3400' and <= '鿿' or >= '豈' and <= '﫿';

    /// <summary>
    /// A block with no character scores counts as 0, so Recover always drops it.
    /// </summary>
    internal static float Score(TextBlock block) => block.CharScores is { Length: > 0 } scores ? scores.Average() : 0;

    internal static void MapCharacter(SKPointI[] points, SKRectI column, int count, int stripHeight)
    {
        // The mean X picks the slice. With column top 100, height 200, count 5 and strip height
        // 40, a point at y 20 in slice 2 maps to 100 + 2.5 × 40 = 200.
        var index = Math.Clamp((int)(points.Average(p => p.X) / column.Width), 0, count - 1);
        for (var i = 0; i < points.Length; i++)
            points[i] = new SKPointI(column.Left + Math.Clamp(points[i].X - index * column.Width, 0, column.Width),
                Math.Clamp((int)Math.Round(column.Top + (index + points[i].Y / (double)stripHeight) * column.Height / count), column.Top, column.Bottom));
    }
}

using SkiaSharp;
using RapidOcrNet;
using System.Linq;

namespace TalteNor.Mac.OcrHost.Text;

internal static class PosterOcrRecovery
{
    private const int Cell = 64;

    // Consecutive recovered vertical columns that overlap horizontally and
    // touch vertically are parts of one long heading: join them top to
    // bottom. Only recovered vertical columns take this path; ordinary
    // regions are kept as they are.
    internal static OcrRecognitionResult JoinColumns(OcrRecognitionResult result)
    {
        var items = new List<OcrTextRegion>();
        foreach (var region in result.Regions.OrderBy(region => region.Y))
        {
            var previous = region.RecoveredVerticalColumn ? items.LastOrDefault(other =>
                other.RecoveredVerticalColumn
                    && Math.Min(other.X + other.Width, region.X + region.Width) - Math.Max(other.X, region.X)
                        >= Math.Max(other.Width, region.Width) * 0.70
                    && region.Y - (other.Y + other.Height) >= -Math.Min(other.Width, region.Width) * 0.5
                    && region.Y - (other.Y + other.Height) <= Math.Min(other.Width, region.Width)) : null;
            if (previous is null) items.Add(region);
            else
            {
                items.Remove(previous);
                var left = Math.Min(previous.X, region.X);
                items.Add(previous with
                {
                    Text = previous.Text + region.Text,
                    X = left,
                    Width = Math.Max(previous.X + previous.Width, region.X + region.Width) - left,
                    Height = region.Y + region.Height - previous.Y
                });
            }
        }
        // One displayed double headword may produce two verified one-glyph
        // spans with no detected line: read both members of the pair, nearest
        // first.
        foreach (var region in items.Where(region => region.VerifiedArtisticText && region.Text.Length == 1).ToArray())
        {
            if (!items.Contains(region)) continue;
            var next = items
                .Where(other => other.VerifiedArtisticText && other.Text.Length == 1
                    && other.X > region.X
                    && other.X - (region.X + region.Width) < Math.Max(region.Height, other.Height)
                    && Math.Min(region.Y + region.Height, other.Y + other.Height) - Math.Max(region.Y, other.Y)
                        > Math.Min(region.Height, other.Height) * 0.65)
                .OrderBy(other => other.X)
                .FirstOrDefault();
            if (next is null) continue;
            items.Remove(region);
            items.Remove(next);
            var top = Math.Min(region.Y, next.Y);
            items.Add(region with
            {
                Text = region.Text + next.Text,
                Y = top,
                Width = next.X + next.Width - region.X,
                Height = Math.Max(region.Y + region.Height, next.Y + next.Height) - top
            });
        }
        var ordered = OcrReadingOrder.Sort(items);
        return result with { Regions = ordered, Text = string.Join(Environment.NewLine, ordered.Select(region => region.Text)) };
    }

    internal static bool NeedsRecovery(int width, int height, IReadOnlyList<TextBlock> blocks) =>
        width >= 160 && height >= 160 && (long)width * height <= 4_000_000
        // Ordinary text also occurs in tall columns: recovery stays limited to
        // columns with a low vertical score or very short text.
        && blocks.Any(block => TryColumn(block, width, height, out _)
            && (VerticalOcrRecovery.Score(block) < 0.90f || block.Text.Trim().Length < 3));

    internal static bool NeedsRecovery(SKBitmap source, IReadOnlyList<TextBlock> blocks)
    {
        if (NeedsRecovery(source.Width, source.Height, blocks)) return true;
        if (source.Width < 160 || source.Height < 160
            || (long)source.Width * source.Height > 4_000_000 || blocks.Count > 4)
            return false;
        // A clean title panel is completely detected: blocks cover the
        // background as well as the glyphs. A real split heading is present
        // but incomplete, leaving a sparse stroke fragment outside every block.
        // This gate keeps recovery off nearly clean posters.
        var detected = blocks.Select(block => Bounds(block.BoxPoints, source.Width, source.Height)).ToArray();
        if (detected.Sum(box => (double)box.Width * box.Height) >= (double)source.Width * source.Height * 0.12)
            return false;
        var pixels = source.Pixels;
        var required = Math.Max(24, source.Width * source.Height / 16 / 50);
        var sparse = 0;
        for (var y = 0; y < source.Height; y += 4)
            for (var x = 0; x < source.Width; x += 4)
            {
                if (detected.Any(box => box.Contains(x, y))) continue;
                var pixel = pixels[y * source.Width + x];
                var high = Math.Max(pixel.Red, Math.Max(pixel.Green, pixel.Blue));
                var low = Math.Min(pixel.Red, Math.Min(pixel.Green, pixel.Blue));
                if (high - low >= 80 && low < 160 && ++sparse >= required) return true;
            }
        return false;
    }

    internal static OcrRecognitionResult Recover(
        RapidOcr engine,
        SKBitmap source,
        TextBlock[] raw,
        CancellationToken token)
    {
        var regions = new List<OcrTextRegion>();
        var words = new List<OcrWordRegion>();
        var options = RapidOcrOptions.PPOCRv6 with
        {
            LimitSideLen = 0,
            MaxSideLen = 1600,
            DoAngle = false,
            ReturnWordBox = true,
            ReturnSingleCharBox = true,
            TextScore = 0.45f
        };
        RecoverColoredHeadings(engine, source, raw, options, regions, words, token);
        RecoverColoredHeadings(engine, source, raw, options, regions, words, token, chromaThreshold: 100);
        var fixedGlyphBudget = 120;
        foreach (var block in raw
            .Where(block => TryColumn(block, source.Width, source.Height, out var bounds)
                && !IsReadableColumn(block, bounds))
            .Take(12))
        {
            token.ThrowIfCancellationRequested();
            TryColumn(block, source.Width, source.Height, out var bounds);
            var recovered = RecoverColumn(engine, source, bounds, options, ref fixedGlyphBudget, token);
            if (recovered is null) continue;
            regions.Add(new OcrTextRegion(
                string.Concat(recovered.Select(word => word.Text)),
                bounds.Left,
                bounds.Top,
                bounds.Width,
                bounds.Height)
            {
                RecognitionConfidence = recovered.Average(word => word.Score),
                RecoveredVerticalColumn = true,
                EstimatedFontSize = Math.Clamp(bounds.Width / 1.12, 8, 64)
            });
            words.AddRange(recovered.Select(ToWord));
        }
        // A missed split title leaves no raw detection to base an OCR crop
        // on, so detection is re-run on the whole image with no score
        // threshold. This bounded pass proposes vertical text columns and
        // keeps only a proposal that independently verifies as a complete
        // layout at high confidence. Columns already covered by a readable
        // raw column or a recovered region are skipped, and the pass runs
        // only while the fixed-glyph budget remains.
        if (fixedGlyphBudget > 0)
        {
            token.ThrowIfCancellationRequested();
            var proposals = engine.Detect(source, options with { ImgResize = Math.Min(1600, Math.Max(source.Width, source.Height)), TextScore = 0 }).TextBlocks;
            foreach (var block in proposals
                .Where(block => TryColumn(block, source.Width, source.Height, out _))
                .Take(12))
            {
                TryColumn(block, source.Width, source.Height, out var column);
                if (raw.Any(prior => TryColumn(prior, source.Width, source.Height, out var priorBounds)
                        && IsReadableColumn(prior, priorBounds)
                        && Math.Abs(priorBounds.MidX - column.MidX) < column.Width * 0.45
                        && priorBounds.Top <= column.Top + column.Width && priorBounds.Bottom >= column.Bottom - column.Width)
                    || regions.Any(region => region.VerifiedArtisticText
                        && region.X < column.Right && region.X + region.Width > column.Left
                        && region.Y < column.Bottom && region.Y + region.Height > column.Top)
                    || regions.Any(region => Math.Abs(region.X + region.Width / 2 - column.MidX) < column.Width * 0.45
                        && region.Y <= column.Top + column.Width && region.Y + region.Height >= column.Bottom - column.Width))
                    continue;
                var recovered = RecoverColumn(engine, source, column, options, ref fixedGlyphBudget, token);
                if (recovered is null) continue;
                regions.Add(new OcrTextRegion(
                    string.Concat(recovered.Select(word => word.Text)),
                    column.Left,
                    column.Top,
                    column.Width,
                    column.Height)
                {
                    RecognitionConfidence = recovered.Average(word => word.Score),
                    RecoveredVerticalColumn = true,
                    EstimatedFontSize = Math.Clamp(column.Width / 1.12, 8, 64)
                });
                words.AddRange(recovered.Select(ToWord));
            }
        }
        var ordered = OcrReadingOrder.Sort(regions);
        return new OcrRecognitionResult(true,
            string.Join(Environment.NewLine, ordered.Select(region => region.Text)))
        {
            Regions = ordered,
            Words = words
        };
    }

    private static bool TryColumn(TextBlock block, int width, int height, out SKRectI bounds)
    {
        bounds = Bounds(block.BoxPoints, width, height);
        return block.BoxPoints.Length == 4 && bounds.Width >= 12
            && bounds.Height >= bounds.Width * 2.5 && bounds.Height <= bounds.Width * 20 && bounds.Width <= 240
            && Math.Abs(block.BoxPoints[0].X - block.BoxPoints[3].X) <= bounds.Width * 0.15
            && Math.Abs(block.BoxPoints[1].X - block.BoxPoints[2].X) <= bounds.Width * 0.15;
    }

    // A detected column is readable once the classifier is nearly certain
    // and it holds enough glyphs for its length. For a clearly high but
    // uncertain score, also accept a column holding at least one glyph per
    // column width of length when every glyph itself scores high.
    // White text on a colored cover can legitimately receive a lower scalar
    // on every glyph while the block is still obviously a vertical column.
    internal static bool IsReadableColumn(TextBlock block, SKRectI bounds)
    {
        if (bounds.Width <= 0) return false;
        var glyphs = block.Text.Count(character => !char.IsWhiteSpace(character) && !char.IsPunctuation(character));
        var ratio = (double)bounds.Height / bounds.Width;
        var score = VerticalOcrRecovery.Score(block);
        if (score >= 0.90f && glyphs >= Math.Max(2, (int)(ratio * 0.55))) return true;
        if (score < 0.80f || glyphs < Math.Max(2, (int)Math.Round(ratio))) return false;
        var glyphScores = block.CharScores;
        return glyphScores is { Length: > 0 } && glyphScores.All(value => value >= 0.65f);
    }

    private static WordBox[]? RecoverColumn(RapidOcr engine, SKBitmap source, SKRectI column,
        RapidOcrOptions options, ref int remaining, CancellationToken token)
    {
        var full = RecoverColumnLayout(engine, source, column, options, ref remaining, token);
        if (full is not null) return full;
        var trimmed = (int)Math.Round(column.Width * 0.15);
        var interior = new SKRectI(column.Left, column.Top + trimmed, column.Right, column.Bottom - trimmed);
        return RecoverColumnLayout(engine, source, interior, options, ref remaining, token);
    }

    private static WordBox[]? RecoverColumnLayout(RapidOcr engine, SKBitmap source, SKRectI column,
        RapidOcrOptions options, ref int remaining, CancellationToken token)
    {
        // Match the recognized one-ideograph-per-cell layout: too many fixed
        // cells leave readable glyphs too small, while too few fixed cells
        // compress a tall column's earlier glyphs.
        WordBox[]? best = null;
        var bestScore = 0.94f;
        var ratio = (double)column.Height / column.Width;
        var minCount = Math.Max(2, (int)(ratio / 1.4));
        var maxCount = Math.Min(24, (int)(ratio / 0.6));
        foreach (var count in Enumerable.Range(minCount, maxCount - minCount + 1)
            .OrderBy(count => Math.Abs(count - ratio * 1.3)))
        {
            if (remaining <= 0) break;
            token.ThrowIfCancellationRequested();
            remaining--;
            var cuts = FindCuts(source, column, count);
            using var crop = new SKBitmap(count * Cell, Cell, false);
            using (var canvas = new SKCanvas(crop))
                for (var index = 0; index < count; index++)
                    canvas.DrawBitmap(source,
                        new SKRect(column.Left, cuts[index], column.Right, cuts[index + 1]),
                        new SKRect(index * Cell, 0, (index + 1) * Cell, Cell));
            // Detected text blocks follow text lines, not horizontal cells: a
            // crop whose first cell is blank can split readable glyphs into
            // separate lines. Order all words by their horizontal center.
            var detection = engine.Detect(crop, options with { ImgResize = crop.Width });
            token.ThrowIfCancellationRequested();
            var words = detection.TextBlocks.SelectMany(block => block.WordResults ?? [])
                .OrderBy(word => word.BoxPoints.Average(point => point.X)).ToArray();
            // A large fixed crop can detect a complete heading plus one ink
            // speck in the adjacent empty cell. Drop a low-confidence trailing
            // punctuation mark; real title periods are clear-confidence marks.
            if (words.Length != 0 && words[^1].Text.Length == 1
                && char.IsPunctuation(words[^1].Text[0]) && words[^1].Score < 0.85f)
                words = words[..^1];
            if (!IsCompleteLayout(words, count))
            {
                // Allow one empty neighboring cell when its tail is sparse or
                // every glyph is read with very high confidence.
                if (!IsCompleteLayout(words, count - 1)
                    || !IsSparseTail(source, column, cuts[^2], cuts[^1])
                    && (words.Average(word => word.Score) < 0.985f || !words.All(word => word.Score >= 0.95f)))
                    continue;
            }
            var score = words.Average(word => word.Score);
            if (score <= bestScore && (best is null || words.Length <= best.Length || score < bestScore - 0.01f))
                continue;
            bestScore = score;
            foreach (var word in words) MapWord(word, column, cuts);
            best = words;
        }
        return best;
    }

    private static bool IsSparseTail(SKBitmap source, SKRectI column, int top, int bottom)
    {
        var lit = 0;
        for (var y = top; y < bottom; y++)
        {
            var jumps = 0;
            for (var x = column.Left + 2; x < column.Right - 2; x++)
            {
                var left = source.GetPixel(x, y);
                var right = source.GetPixel(x + 1, y);
                if (Math.Abs(left.Red - right.Red) + Math.Abs(left.Green - right.Green) + Math.Abs(left.Blue - right.Blue) > 100) jumps++;
            }
            if (jumps >= 3) lit++;
        }
        // A solid bar lights nearly every row; a stray stroke near a
        // detected block lights only a few.
        return lit < (bottom - top) * 0.5;
    }

    internal static bool IsCompleteLayout(WordBox[] words, int count)
    {
        return words.Length == count && words.All(word => word.Text.Length == 1 && ((word.Text[0] is >= '\u3400' and <= '\u9fff' or >= '\uf900' and <= '\ufaff')
            || char.IsPunctuation(word.Text[0])) && word.Score >= 0.65f && word.BoxPoints.Length == 4
            && word.BoxPoints.Average(point => point.X) >= 0
            && word.BoxPoints.Average(point => point.X) < count * Cell)
            && words.Select(word => (int)(word.BoxPoints.Average(point => point.X) / Cell)).Distinct().Count() == count;
    }

    private static int[] FindCuts(SKBitmap source, SKRectI column, int count)
    {
        var cuts = Enumerable.Range(0, count + 1)
            .Select(index => column.Top + index * column.Height / count).ToArray();
        var search = column.Height / count / 4;
        for (var index = 1; index < count; index++)
        {
            var expected = cuts[index];
            var best = double.MaxValue;
            for (var y = Math.Max(column.Top + 1, expected - search); y <= Math.Min(column.Bottom - 1, expected + search); y++)
            {
                var cost = Math.Abs(y - expected) * 0.5;
                for (var x = column.Left + 2; x < column.Right - 2; x++)
                {
                    var left = source.GetPixel(x, y);
                    var right = source.GetPixel(x + 1, y);
                    cost += Math.Max(0, Math.Abs(left.Red - right.Red) + Math.Abs(left.Green - right.Green)
                        + Math.Abs(left.Blue - right.Blue) - 60);
                }
                if (cost < best) { best = cost; cuts[index] = y; }
            }
        }
        return cuts;
    }

    internal static void MapWord(WordBox word, SKRectI column, int[] cuts)
    {
        var cell = Math.Clamp((int)(word.BoxPoints.Average(point => point.X) / Cell), 0, cuts.Length - 2);
        for (var index = 0; index < word.BoxPoints.Length; index++)
            word.BoxPoints[index] = new SKPointI(
                column.Left + (int)Math.Round(Math.Clamp(word.BoxPoints[index].X - cell * Cell, 0, Cell) * column.Width / (double)Cell),
                cuts[cell] + (int)Math.Round(Math.Clamp(word.BoxPoints[index].Y, 0, Cell) * (cuts[cell + 1] - cuts[cell]) / (double)Cell));
    }

    // Colored headings on artwork: detect on a copy in which every saturated,
    // not too light pixel becomes black and everything else white. Each
    // confident vertical proposal is then verified on a crop of the original
    // image and kept only when it reads the same text there. The caller runs
    // this with the default chroma threshold and again with a stricter one.
    private static void RecoverColoredHeadings(RapidOcr engine, SKBitmap source, TextBlock[] raw,
        RapidOcrOptions options, List<OcrTextRegion> regions, List<OcrWordRegion> words,
        CancellationToken token, int chromaThreshold = 40)
    {
        token.ThrowIfCancellationRequested();
        using var monochrome = new SKBitmap(source.Width, source.Height, false);
        var pixels = source.Pixels;
        var width = source.Width;
        for (var index = 0; index < pixels.Length; index++)
        {
            if (index % width == 0) token.ThrowIfCancellationRequested();
            var pixel = pixels[index];
            var high = Math.Max(pixel.Red, Math.Max(pixel.Green, pixel.Blue));
            var low = Math.Min(pixel.Red, Math.Min(pixel.Green, pixel.Blue));
            pixels[index] = high - low > chromaThreshold && low < 160 ? SKColors.Black : SKColors.White;
        }
        monochrome.Pixels = pixels;
        var proposals = engine.Detect(monochrome, options with { ImgResize = Math.Min(1600, Math.Max(source.Width, source.Height)) }).TextBlocks;
        foreach (var proposal in proposals.Where(block => VerticalOcrRecovery.Score(block) >= 0.93f).Take(16))
        {
            token.ThrowIfCancellationRequested();
            var box = Bounds(proposal.BoxPoints, source.Width, source.Height);
            // Keep proposals of heading size: at least 48 pixels tall, at most
            // 30% of the image height, not much narrower than tall, and 1 to
            // 12 glyphs long. A single glyph must be a confident ideograph.
            if (box.Height < 48 || box.Height > source.Height * .3 || box.Width < box.Height * .7
                || proposal.Text.Length is < 1 or > 12) continue;
            if (proposal.Text.Length == 1 && (VerticalOcrRecovery.Score(proposal) < 0.99f
                || proposal.Text[0] is < '\u3400' or > '\u9fff')) continue;
            // Skip a proposal already covered by a verified region holding its
            // text, or already read by a confidently vertical raw block.
            if (regions.Any(region => region.VerifiedArtisticText
                    && region.Text.Contains(proposal.Text, StringComparison.Ordinal)
                    && box.MidX >= region.X && box.MidX <= region.X + region.Width
                    && box.MidY >= region.Y && box.MidY <= region.Y + region.Height)
                || raw.Any(block => VerticalOcrRecovery.Score(block) > .9f && block.Text == proposal.Text)) continue;
            using var crop = new SKBitmap(box.Width, box.Height, false);
            using (var canvas = new SKCanvas(crop)) canvas.DrawBitmap(source, -box.Left, -box.Top);
            var verified = engine.Detect(crop, options with { ImgResize = Math.Max(crop.Width, crop.Height) })
                .TextBlocks.FirstOrDefault(block => block.Text == proposal.Text
                    && VerticalOcrRecovery.Score(block) >= 0.93f);
            if (verified?.WordResults is not { Length: > 0 } copyWords) continue;
            var local = Bounds(verified.BoxPoints, crop.Width, crop.Height);
            regions.Add(new OcrTextRegion(proposal.Text, box.Left + local.Left, box.Top + local.Top, local.Width, local.Height)
            {
                RecognitionConfidence = Math.Min(VerticalOcrRecovery.Score(proposal), VerticalOcrRecovery.Score(verified)),
                VerifiedArtisticText = true,
                EstimatedFontSize = Math.Clamp(box.Height / 1.12, 8, 64)
            });
            words.AddRange(copyWords.Select(ToWord).Select(word => word with
            {
                X = word.X + box.Left,
                Y = word.Y + box.Top
            }));
        }
    }

    private static SKRectI Bounds(SKPointI[] points, int width, int height) => points.Length == 0 ? default : new SKRectI(
        Math.Clamp(points.Min(point => point.X), 0, width),
        Math.Clamp(points.Min(point => point.Y), 0, height),
        Math.Clamp(points.Max(point => point.X), 0, width),
        Math.Clamp(points.Max(point => point.Y), 0, height));

    private static OcrWordRegion ToWord(WordBox word)
    {
        var left = word.BoxPoints.Min(point => point.X);
        var top = word.BoxPoints.Min(point => point.Y);
        return new OcrWordRegion(word.Text, left, top,
            Math.Max(1, word.BoxPoints.Max(point => point.X) - left),
            Math.Max(1, word.BoxPoints.Max(point => point.Y) - top));
    }
}

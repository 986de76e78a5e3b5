/*
 * Finds text lines where the primary OCR result probably dropped characters, and splices in
 * readings from a Korean or Cyrillic supplementary recognizer. FindCandidates scans the bitmap for
 * horizontal ink bands and ties them to primary regions. It keeps lines whose recognized text is
 * far shorter than the ink suggests, and a second pass rescans crops around sparse, wide regions.
 * Readings of those candidate crops go to Merge or MergeAvailable. These vet each reading through
 * AcceptReading and pick the best one per candidate. They then replace the consumed primary
 * regions and words, rewrite the full text at the original offsets, and append notices reporting
 * recovery or a missing supplementary model.
 */
using System.Text.RegularExpressions;

using RapidOcrNet;
using SkiaSharp;

using TalteNor.Mac.OcrHost.Text;

namespace Screenshot.App.Text;

internal static class OcrLanguageRecovery
{
    /// <summary>
    /// User-facing notices. The Cyrillic variants are chosen for Cyrillic, the Multiple variant
    /// when several supplementary models are involved, and the rest for Korean; WithNotice appends
    /// each to any existing notice.
    /// </summary>
    internal const string MissingModelNotice = "检测到可能缺字的文字行。韩文补充识别包未安装或校验未通过，请在“内容识别”中下载／修复；已保留原识别结果。";
    internal const string RecoveredNotice = "已使用韩文补充识别包恢复缺失文字；保留所选主模型的其他识别结果。";
    internal const string FailureNotice = "韩文补充识别未完成，已保留主模型识别结果。";
    internal const string CyrillicMissingModelNotice = "检测到可能缺字的文字行。西里尔补充识别包未安装或校验未通过，请在“内容识别”中下载／修复；已保留原识别结果。";
    internal const string CyrillicRecoveredNotice = "已使用西里尔补充识别包恢复缺失文字；保留所选主模型的其他识别结果。";
    internal const string CyrillicFailureNotice = "西里尔补充识别未完成，已保留主模型识别结果。";
    internal const string MultipleMissingModelNotice = "检测到可能缺字的文字行。补充识别包未安装或校验未通过，请在“内容识别”中下载／修复；已保留原识别结果。";

    /// <summary>
    /// Merges whatever readings exist, then adds a missing-model notice only when at least one
    /// candidate has no acceptable reading and the missing list is non-empty. With one model,
    /// missing[0] alone selects the Cyrillic or Korean wording.
    /// </summary>
    internal static OcrRecognitionResult MergeAvailable(
        OcrRecognitionResult primary,
        IReadOnlyList<OcrLanguageLineCandidate> candidates,
        IReadOnlyList<OcrLanguageLineReading> readings,
        IReadOnlyList<OcrLanguageScript> missing,
        bool multipleModels)
    {
        var merged = Merge(primary, readings);
        // Acceptance is re-checked here with AcceptReading's default thresholds, so a candidate
        // counts as unrecovered under the same rule Merge applies by default.
        if (candidates.Any(candidate => !readings.Any(reading => reading.Candidate == candidate && AcceptReading(primary, reading, out _) is not null)) && missing.Count > 0)
            merged = WithNotice(merged, multipleModels ? MultipleMissingModelNotice : missing[0] == OcrLanguageScript.Cyrillic ? CyrillicMissingModelNotice : MissingModelNotice);
        return merged;
    }

    internal static IReadOnlyList<OcrLanguageLineCandidate> FindCandidates(SKBitmap source, OcrRecognitionResult primary, CancellationToken token = default)
        => FindCandidatesCore(source, primary, token, true);

    /// <summary>
    /// includeRegionPass is true for the top-level call and false for the recursive pass over
    /// crops. It switches the background estimator, enables full-width row suppression, and
    /// prevents further recursion.
    /// </summary>
    private static IReadOnlyList<OcrLanguageLineCandidate> FindCandidatesCore(SKBitmap source, OcrRecognitionResult primary, CancellationToken token, bool includeRegionPass)
    {
        // A failed result or an image narrower than 60 pixels (the minimum candidate width used
        // below) or shorter than 6 rows yields no candidates.
        if (!primary.IsSuccess || source.Width < 60 || source.Height < 6)
            return Array.Empty<OcrLanguageLineCandidate>();
        // IsInk reads 4 bytes per pixel in RGBA or BGRA order, so any other format is copied to
        // BGRA and reprocessed; a failed copy yields no candidates.
        if (source.ColorType != SKColorType.Rgba8888 && source.ColorType != SKColorType.Bgra8888)
        {
            using var copy = source.Copy(SKColorType.Bgra8888);
            return copy is null ? Array.Empty<OcrLanguageLineCandidate>() : FindCandidatesCore(copy, primary, token, includeRegionPass);
        }
        var background = includeRegionPass ? Background(source) : DominantBackground(source);
        var pixels = source.GetPixelSpan();
        // columns[y] is the ink pixel count of row y; left and right hold the leftmost ink x and
        // one past the rightmost. left starts at Width and right at 0, so rows without ink never
        // widen a band's extent.
        var columns = new int[source.Height];
        var left = new int[source.Height];
        var right = new int[source.Height];
        Array.Fill(left, source.Width);
        for (var y = 0; y < source.Height; y++)
        {
            token.ThrowIfCancellationRequested();
            for (var x = 0; x < source.Width; x++)
                if (IsInk(pixels, y * source.RowBytes + x * 4, source.ColorType, background))
                {
                    columns[y]++;
                    left[y] = Math.Min(left[y], x);
                    right[y] = x + 1;
                }
            // In the crop pass, a row inked across more than 85% of its width is zeroed as a bar
            // rather than text. For example, 90 of 100 pixels inked is zeroed.
            if (!includeRegionPass && columns[y] > source.Width * 0.85) columns[y] = 0;
        }
        var bands = new List<(int Top, int Bottom)>();
        var baselines = new List<(double Y, double Height)>();
        // Collects the vertical centers of wide regions in Y order. A region whose center lies
        // within 45% of the smaller height of the last kept line is treated as the same line.
        // Example: last center 20 with height 16, new center 26 with height 14; 6 ≤ 6.3, so it is
        // skipped.
        foreach (var region in primary.Regions.Where(r =>
            r.Width >= r.Height * 1.5 && r.Height > 0 && r.Y + r.Height > 0 && r.Y < source.Height)
            .OrderBy(r => r.Y))
        {
            var baseline = region.Y + region.Height / 2;
            if (baselines.Count == 0 || Math.Abs(baseline - baselines[^1].Y) > Math.Min(region.Height, baselines[^1].Height) * 0.45)
                baselines.Add((baseline, region.Height));
        }
        // For neighbouring lines whose centers lie within 1.8 times the taller height, the
        // midpoint row becomes a forced split, so lines whose ink touches still form separate
        // bands. Example: centers 20 and 44, both height 16; 24 ≤ 28.8, so the split is at row 32.
        var mergedBaselines = new HashSet<int>();
        for (var index = 1; index < baselines.Count; index++)
        {
            var previous = baselines[index - 1];
            var next = baselines[index];
            if (next.Y - previous.Y <= Math.Max(previous.Height, next.Height) * 1.8)
                mergedBaselines.Add((int)Math.Round((previous.Y + next.Y) / 2));
        }
        // Minimum ink pixels for a row to count as text: Width / 100 clamped to 4..12. An
        // 800-pixel-wide image gives 8.
        var threshold = Math.Max(4, Math.Min(12, source.Width / 100));
        var start = -1;
        var end = 0;
        for (var y = 0; y < source.Height; y++)
        {
            // A band closes at a forced split, or when an ink row follows more than 3 rows after
            // the last one; end is exclusive.
            if (start >= 0 && mergedBaselines.Contains(y)) { bands.Add((start, end)); start = -1; }
            if (columns[y] >= threshold)
            {
                if (start >= 0 && y - end > 3) { bands.Add((start, end)); start = -1; }
                start = start < 0 ? y : start;
                end = y + 1;
            }
        }
        if (start >= 0) bands.Add((start, end));
        // Bands under 6 rows are dropped, and each remaining band takes its horizontal extent from
        // its rows' left and right.
        var textBands = bands
            .Where(band => band.Bottom - band.Top >= 6)
            .Select(band => (band.Top, band.Bottom,
                Left: left[band.Top..band.Bottom].Min(),
                Right: right[band.Top..band.Bottom].Max()))
            .ToArray();
        // Primary regions overlapping more than one band (by at least 40% of band height, and
        // horizontally) span several rows. Any line touching them is skipped later, because they
        // cannot be tied to one line.
        var multirowIndices = Enumerable.Range(0, primary.Regions.Count)
            .Where(index =>
            {
                token.ThrowIfCancellationRequested();
                var region = primary.Regions[index];
                return textBands.Count(band =>
                    band.Right > region.X &&
                    band.Left < region.X + region.Width &&
                    Math.Min(region.Y + region.Height, band.Bottom) - Math.Max(region.Y, band.Top) >= (band.Bottom - band.Top) * 0.4) > 1;
            })
            .ToHashSet();
        var candidates = new List<OcrLanguageLineCandidate>();
        foreach (var band in textBands)
        {
            token.ThrowIfCancellationRequested();
            var x0 = band.Left;
            var x1 = band.Right;
            // Lines narrower than 60 pixels, or less than twice as wide as they are tall, are not
            // candidates.
            if (x1 - x0 < 60 || x1 - x0 < (band.Bottom - band.Top) * 2) continue;
            // Ink fraction of the band's box; below 2.5% is nearly empty and above 65% is a solid
            // block, and neither is read as a text line.
            var density = (double)columns[band.Top..band.Bottom].Sum() / ((x1 - x0) * (band.Bottom - band.Top));
            if (density < 0.025 || density > 0.65) continue;
            // Counts ink groups: columns holding any ink, with a new group whenever more than 2
            // empty columns separate it from the previous ink. lastInk = -3 makes the first ink
            // column at x ≥ 0 start a group.
            var groups = 0;
            var lastInk = -3;
            for (var x = x0; x < x1; x++)
            {
                var hasInk = false;
                for (var y = band.Top; y < band.Bottom && !hasInk; y++)
                    hasInk = IsInk(pixels, y * source.RowBytes + x * 4, source.ColorType, background);
                if (hasInk)
                {
                    if (x - lastInk > 2) groups++;
                    lastInk = x;
                }
            }
            if (groups < 6) continue;

            // Regions belonging to the line overlap it vertically by at least 40% of band height
            // and horizontally by any amount.
            var lineIndices = Enumerable.Range(0, primary.Regions.Count)
                .Where(index =>
                {
                    var region = primary.Regions[index];
                    return Math.Min(region.Y + region.Height, band.Bottom) - Math.Max(region.Y, band.Top) >= (band.Bottom - band.Top) * 0.4 &&
                        Math.Min(region.X + region.Width, x1) > Math.Max(region.X, x0);
                })
                .ToArray();
            // Skipped when a region spans several bands, or is more than 2.5 times the padded band
            // height (band height + 6) tall.
            if (lineIndices.Any(index => multirowIndices.Contains(index) || primary.Regions[index].Height > (band.Bottom - band.Top + 6) * 2.5))
                continue;
            var lineText = string.Concat(lineIndices.Select(index => primary.Regions[index].Text));
            var reliableCharacters = lineText.Count(char.IsLetterOrDigit);
            var visibleCharacters = lineText.Count(character => !char.IsWhiteSpace(character));
            // Expected characters is the larger of groups and width / (0.7 × height). Example: a
            // band 20 tall and 280 wide with 10 groups expects 20. It stays a candidate only with
            // fewer than 9 letters/digits and fewer than 15 visible characters.
            var expectedCharacters = Math.Max(groups, (x1 - x0) / ((band.Bottom - band.Top) * 0.7));
            if (reliableCharacters >= Math.Max(4, expectedCharacters * 0.45) || visibleCharacters >= expectedCharacters * 0.75)
                continue;
            // Bounds are padded by 3 pixels and clamped to the image. The region indices and group
            // count are kept for AcceptReading and Merge.
            candidates.Add(new OcrLanguageLineCandidate(
                new SKRectI(Math.Max(0, x0 - 3), Math.Max(0, band.Top - 3), Math.Min(source.Width, x1 + 3), Math.Min(source.Height, band.Bottom + 3)),
                lineIndices,
                groups));
        }
        // Region pass: a wide region (at least 60 wide, 6 tall, and 3 times as wide as tall) whose
        // text is short for width / (0.6 × height) has its row cropped and rescanned. Rows already
        // covered by a candidate overlapping 40% on both axes are skipped.
        if (includeRegionPass)
            foreach (var region in primary.Regions)
            {
                token.ThrowIfCancellationRequested();
                if (region.Width < 60 || region.Height < 6 || region.Width < region.Height * 3) continue;
                var expectedCharacters = region.Width / (region.Height * 0.6);
                if (region.Text.Count(char.IsLetterOrDigit) >= Math.Max(4, expectedCharacters * 0.45)) continue;
                if (region.Text.Count(character => !char.IsWhiteSpace(character)) >= expectedCharacters * 0.75) continue;
                // The row always contains the region itself, since it overlaps itself fully, so
                // the Min and Max below never see an empty sequence.
                var row = primary.Regions.Where(other =>
                    Math.Min(region.Y + region.Height, other.Y + other.Height) - Math.Max(region.Y, other.Y) >= Math.Min(region.Height, other.Height) * 0.5 &&
                    other.X < region.X + region.Width + region.Height &&
                    other.X + other.Width > region.X - region.Height).ToArray();
                var bounds = new SKRectI(
                    Math.Max(0, (int)Math.Floor(row.Min(r => r.X)) - 3),
                    Math.Max(0, (int)Math.Floor(row.Min(r => r.Y)) - 3),
                    Math.Min(source.Width, (int)Math.Ceiling(row.Max(r => r.X + r.Width)) + 3),
                    Math.Min(source.Height, (int)Math.Ceiling(row.Max(r => r.Y + r.Height)) + 3));
                if (bounds.IsEmpty || candidates.Any(candidate =>
                    Math.Min(candidate.Bounds.Bottom, bounds.Bottom) - Math.Max(candidate.Bounds.Top, bounds.Top) >= Math.Min(candidate.Bounds.Height, bounds.Height) * 0.4 &&
                    Math.Min(candidate.Bounds.Right, bounds.Right) - Math.Max(candidate.Bounds.Left, bounds.Left) >= Math.Min(candidate.Bounds.Width, bounds.Width) * 0.4)) continue;
                // Drawing at the negated bounds origin puts the bounds' top-left at the crop's (0,
                // 0).
                using var crop = new SKBitmap(bounds.Width, bounds.Height, source.ColorType, source.AlphaType);
                using (var canvas = new SKCanvas(crop))
                    canvas.DrawBitmap(source, -bounds.Left, -bounds.Top);

                // Regions are shifted into crop coordinates but keep their order, so candidate
                // indices from the crop still index primary.Regions. Only Bounds are shifted back.
                var cropped = primary with { Regions = primary.Regions.Select(r => r with { X = r.X - bounds.Left, Y = r.Y - bounds.Top }).ToArray() };
                foreach (var candidate in FindCandidatesCore(crop, cropped, token, false))
                    candidates.Add(candidate with { Bounds = new SKRectI(candidate.Bounds.Left + bounds.Left, candidate.Bounds.Top + bounds.Top, candidate.Bounds.Right + bounds.Left, candidate.Bounds.Bottom + bounds.Top) });
            }
        return candidates;
    }

    /// <summary>
    /// Tuple readings are all tagged as Korean.
    /// </summary>
    internal static OcrRecognitionResult Merge(OcrRecognitionResult primary, IReadOnlyList<(OcrLanguageLineCandidate Candidate, TextLine Reading)> readings)
        => Merge(primary, readings.Select(item => new OcrLanguageLineReading(item.Candidate, item.Reading, OcrLanguageScript.Korean)).ToArray());

    /// <summary>
    /// For each candidate, takes the highest-scoring accepted reading. A candidate whose regions
    /// were already consumed by an earlier candidate is skipped, so the first one in grouping order
    /// wins. If nothing is accepted, primary is returned unchanged.
    /// </summary>
    internal static OcrRecognitionResult Merge(OcrRecognitionResult primary,
        IReadOnlyList<OcrLanguageLineReading> readings,
        float minimumConfidence = 0.85f,
        int minimumScriptCharacters = 3)
    {
        var removed = new HashSet<int>();
        var added = new List<OcrTextRegion>();
        var addedWords = new List<OcrWordRegion>();
        var edits = new List<(OcrLanguageLineCandidate Candidate, string Text)>();
        var scripts = new HashSet<OcrLanguageScript>();
        foreach (var group in readings.GroupBy(item => item.Candidate))
        {
            var accepted = group
                .Select(item => (item, Text: AcceptReading(primary, item, out var score, minimumConfidence, minimumScriptCharacters), score))
                .Where(item => item.Text is not null)
                .OrderByDescending(item => item.score)
                .FirstOrDefault();
            if (accepted.Text is null) continue;
            var (candidate, reading, script) = accepted.item;
            var text = accepted.Text;
            var consumed = candidate.PrimaryIndices.Where(index => index >= 0 && index < primary.Regions.Count).ToArray();
            if (consumed.Any(removed.Contains)) continue;
            foreach (var index in consumed) removed.Add(index);
            var bounds = candidate.Bounds;
            // The 6 removes the 3-pixel padding on each side before estimating font size, clamped
            // to 8..64; a 34-pixel box gives 25. AcceptReading guarantees CharScores is non-empty
            // for the average.
            added.Add(new OcrTextRegion(text, bounds.Left, bounds.Top, bounds.Width, bounds.Height)
            {
                EstimatedFontSize = Math.Clamp((bounds.Height - 6) / 1.12, 8, 64),
                RecognitionConfidence = reading.CharScores.Average()
            });
            addedWords.Add(new OcrWordRegion(text, bounds.Left, bounds.Top, bounds.Width, bounds.Height));
            edits.Add((candidate, text));
            scripts.Add(script);
        }
        if (added.Count == 0) return primary;
        var regions = OcrReadingOrder.Sort(primary.Regions.Where((_, index) => !removed.Contains(index)).ToArray().Concat(added));
        // Words whose center lies inside any removed region are dropped, and the added line words
        // are merged in top-to-bottom, left-to-right order.
        var words = primary.Words.Where(word => !removed.Any(index => ContainsCenter(primary.Regions[index], word))).Concat(addedWords)
            .OrderBy(word => word.Y).ThenBy(word => word.X).ToArray();
        var recovered = primary with { Text = ReplaceTextPreservingGaps(primary, edits, regions), Regions = regions, Words = words };
        // One recovered notice is appended per script used, in enum order, so mixed recoveries
        // report both.
        foreach (var script in scripts.Order())
            recovered = WithNotice(recovered, script == OcrLanguageScript.Cyrillic ? CyrillicRecoveredNotice : RecoveredNotice);
        return recovered;
    }

    internal static bool CanMerge(
        OcrRecognitionResult primary,
        OcrLanguageLineReading reading,
        float minimumConfidence = 0.85f,
        int minimumScriptCharacters = 3)
        => AcceptReading(primary, reading, out _, minimumConfidence, minimumScriptCharacters) is not null;

    /// <summary>
    /// Returns the normalized reading text, or null when rejected. The first gate needs matching,
    /// non-empty, finite score arrays with a mean of at least minimumConfidence, plus at least
    /// minimumScriptCharacters characters of the target script.
    /// </summary>
    private static string? AcceptReading(
        OcrRecognitionResult primary,
        OcrLanguageLineReading item,
        out float score,
        float minimumConfidence = 0.85f,
        int minimumScriptCharacters = 3)
    {
        score = 0;
        var (candidate, reading, script) = item;
        var text = string.Concat(reading.Chars ?? Array.Empty<string>()).Trim();
        if (reading.Chars is null || reading.CharScores is null || reading.Chars.Length != reading.CharScores.Length ||
            reading.CharScores.Length == 0 || reading.CharScores.Any(value => !float.IsFinite(value)) ||
            reading.CharScores.Average() < minimumConfidence || text.Count(character =>
                script == OcrLanguageScript.Cyrillic ? IsCyrillic(character) : IsHangul(character)) < minimumScriptCharacters)
            return null;
        // Scores of tokens holding script characters must number at least the minimum, average at
        // least minimumConfidence, and 75% must reach min(0.8, minimumConfidence). For example,
        // 0.95, 0.9, 0.9 and 0.7 average 0.8625, and 3 of 4 reach 0.8, so they pass.
        var scriptScores = reading.Chars.Select((value, index) => (Value: value, Score: reading.CharScores[index]))
            .Where(pair => pair.Value.Any(character =>
                script == OcrLanguageScript.Cyrillic ? IsCyrillic(character) : IsHangul(character)))
            .Select(pair => pair.Score).ToArray();
        if (scriptScores.Length < minimumScriptCharacters || scriptScores.Average() < minimumConfidence ||
            scriptScores.Count(score => score >= Math.Min(0.8f, minimumConfidence)) < scriptScores.Length * 0.75)
            return null;
        var consumed = candidate.PrimaryIndices.Where(index => index >= 0 && index < primary.Regions.Count).ToArray();
        var replacedText = string.Concat(consumed.Select(index => primary.Regions[index].Text));
        // Short leading Latin fragments judged uncertain are left out of the identifiers the
        // reading must preserve.
        var reliableAll = string.Join(" ", consumed.Select(index => primary.Regions[index]).Where(region => !IsUncertainLeadingFragment(region, candidate, text)).Select(region => region.Text));
        if (!KeepsKnownLiterals(replacedText, text, reliableAll))
            return null;
        // Normalizes list and checkbox spacing, so "-[x]foo" becomes "- [x] foo".
        text = Regex.Replace(text, @"^([-*+])\s*(\[[xX ]?\])\s*(?=\S)", "$1 $2 ", RegexOptions.CultureInvariant);
        // The reading must have visible characters for at least 45% of the ink groups; 20 groups
        // need 9.
        if (text.Count(character => !char.IsWhiteSpace(character)) < candidate.InkGroups * 0.45)
            return null;
        // Mean script score scaled by coverage min(1, n / max(3, groups / 2)). With 10 groups and
        // 4 script tokens averaging 0.9, the score is 0.9 × 0.8 = 0.72.
        score = scriptScores.Average() * Math.Min(1, scriptScores.Length / Math.Max(3, candidate.InkGroups * 0.5f));
        return text;
    }

    /// <summary>
    /// A region counts as uncertain when all of these hold: confidence lies strictly between 0 and
    /// 0.9 (NaN fails), it holds 2 to 4 ASCII letters, it starts within one candidate height of the
    /// left edge, and it is narrow. The reading must also begin with a shorter non-empty prefix of
    /// those letters, such as "A" for "Ab".
    /// </summary>
    private static bool IsUncertainLeadingFragment(OcrTextRegion region, OcrLanguageLineCandidate candidate, string reading)
    {
        var text = region.Text.Trim();
        if (!(region.RecognitionConfidence > 0) || !(region.RecognitionConfidence < 0.9f) ||
            !Regex.IsMatch(text, "^[A-Za-z]{2,4}$", RegexOptions.CultureInvariant) ||
            region.X - candidate.Bounds.Left > candidate.Bounds.Height ||
            region.Width > Math.Min(candidate.Bounds.Width * 0.2, region.Height * 3))
            return false;
        var letterPrefix = Regex.Match(reading, "^[A-Za-z]+", RegexOptions.CultureInvariant).Value;
        return letterPrefix.Length > 0 && letterPrefix.Length < text.Length &&
            text.StartsWith(letterPrefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Numbers must match in count and order unless an incomplete time is completed, which applies
    /// only when the original has numbers. Every identifier of 2 or more characters in the reliable
    /// text must appear in the reading, and leading list markers and checkboxes must survive.
    /// Example: "10:" may become "10:45".
    /// </summary>
    private static bool KeepsKnownLiterals(string original, string candidate, string reliableAscii)
    {
        // Korean OCR may replace decorations, but it must not damage the literals likely to be quoted later.
        var originalNumbers = Regex.Matches(original, @"\d+(?::\d*)+|\d+(?:\.\d+)*", RegexOptions.CultureInvariant).Select(match => match.Value).ToArray();
        var candidateNumbers = Regex.Matches(candidate, @"\d+(?::\d*)+|\d+(?:\.\d+)*", RegexOptions.CultureInvariant).Select(match => match.Value).ToArray();
        if (originalNumbers.Length != 0 && (originalNumbers.Length != candidateNumbers.Length ||
            originalNumbers.Where((number, index) => number != candidateNumbers[index] && !ExpandsIncompleteTime(number, candidateNumbers[index])).Any()))
            return false;
        // Whitespace is removed before the marker checks, so "[ ]" compares as "[]".
        string Compact(string text) => string.Concat(text.Where(character => !char.IsWhiteSpace(character)));
        var originalText = Compact(original);
        var candidateText = Compact(candidate);
        var candidateTokens = Regex.Matches(candidate, @"[A-Za-z][A-Za-z0-9_]*", RegexOptions.CultureInvariant)
            .Select(match => match.Value).ToHashSet(StringComparer.Ordinal);
        if (Regex.Matches(reliableAscii, @"[A-Za-z][A-Za-z0-9_]*", RegexOptions.CultureInvariant)
            .Any(match => match.Length >= 2 && !candidateTokens.Contains(match.Value)))
            return false;
        if (originalText.Length > 0 && originalText[0] is '-' or '*' or '+' &&
            (candidateText.Length == 0 || candidateText[0] != originalText[0]))
            return false;
        foreach (var marker in new[] { "[x]", "[X]", "[]" })
            if (originalText.Contains(marker, StringComparison.Ordinal) && !candidateText.Contains(marker, StringComparison.Ordinal))
                return false;
        return true;
    }

    /// <summary>
    /// Example: "10:" accepts "10:45". "1:3" accepts "11:35", since it starts with "1" and the
    /// minute digit is 3, but it rejects "13:45".
    /// </summary>
    private static bool ExpandsIncompleteTime(string prior, string after)
    {
        // Keep this narrow: only a partial clock value (for example "1:" or "10:") may be completed to a full time.
        if (!Regex.IsMatch(prior, @"^(?:[1-9]:[0-9]?|(?:[01][0-9]|2[0-3]):)$", RegexOptions.CultureInvariant) ||
            !Regex.IsMatch(after, @"^(?:[01][0-9]|2[0-3]):[0-5][0-9]$", RegexOptions.CultureInvariant)) return false;
        var parts = prior.Split(':');
        return after.StartsWith(parts[0], StringComparison.Ordinal) &&
            (parts[1].Length == 0 || parts[1][0] == after[3]);
    }

    /// <summary>
    /// Finds each primary region's text in order with a forward-only ordinal search, and falls back
    /// to newline-joined new regions if any is missing. A replacement spans from its regions' first
    /// start to last end, so text between them is replaced too. Edits are applied from the highest
    /// offset down, keeping earlier offsets valid.
    /// </summary>
    private static string ReplaceTextPreservingGaps(
        OcrRecognitionResult primary,
        IReadOnlyList<(OcrLanguageLineCandidate Candidate, string Text)> replacements,
        IReadOnlyList<OcrTextRegion> regions)
    {
        var offsets = new (int Start, int End)[primary.Regions.Count];
        var searchStart = 0;
        for (var index = 0; index < offsets.Length; index++)
        {
            var region = primary.Regions[index];
            var start = primary.Text.IndexOf(region.Text, searchStart, StringComparison.Ordinal);
            if (start < 0)
                return string.Join(Environment.NewLine, regions.Select(region => region.Text));
            searchStart = start + region.Text.Length;
            offsets[index] = (start, searchStart);
        }
        var edits = new List<(int Start, int End, string Text)>();
        foreach (var (candidate, text) in replacements)
        {
            var indices = candidate.PrimaryIndices
                .Where(index => index >= 0 && index < offsets.Length).ToArray();
            if (indices.Length == 0)
            {
                // A line without primary regions is inserted before the first region below it, or appended at the end.
                var insertionIndex = Enumerable.Range(0, primary.Regions.Count)
                    .FirstOrDefault(index => primary.Regions[index].Y >= candidate.Bounds.Bottom, -1);
                var insertion = insertionIndex >= 0 ? offsets[insertionIndex].Start : primary.Text.Length;
                edits.Add((insertion, insertion, insertionIndex >= 0
                    ? text + Environment.NewLine
                    : (insertion > 0 ? Environment.NewLine : "") + text));
                continue;
            }
            edits.Add((indices.Min(index => offsets[index].Start), indices.Max(index => offsets[index].End), text));
        }
        var result = primary.Text;
        // At one offset the replacement goes first, then the insertions from last to first, so they keep their order.
        foreach (var edit in edits.AsEnumerable().Reverse().OrderByDescending(edit => edit.Start).ThenByDescending(edit => edit.End))
            result = result[..edit.Start] + edit.Text + result[edit.End..];
        return result;
    }

    /// <summary>
    /// The center test includes the region's edges.
    /// </summary>
    private static bool ContainsCenter(OcrTextRegion region, OcrWordRegion word)
        => word.X + word.Width / 2 >= region.X && word.X + word.Width / 2 <= region.X + region.Width &&
           word.Y + word.Height / 2 >= region.Y && word.Y + word.Height / 2 <= region.Y + region.Height;

    /// <summary>
    /// Hangul Jamo, Hangul Compatibility Jamo and precomposed Hangul syllable ranges.
    /// </summary>
    private static bool IsHangul(char character)
        => (character >= '\u1100' && character <= '\u11FF') ||
           (character >= '\u3130' && character <= '\u318F') ||
           (character >= '\uAC00' && character <= '\uD7A3');

    /// <summary>
    /// Cyrillic, Cyrillic Supplement, Cyrillic Extended-A and Cyrillic Extended-B ranges.
    /// </summary>
    private static bool IsCyrillic(char character)
        => character is >= '\u0400' and <= '\u052F' or >= '\u2DE0' and <= '\u2DFF' or >= '\uA640' and <= '\uA69F';

    /// <summary>
    /// Pixels with alpha below 128 are never ink. Otherwise a pixel is ink when any channel differs
    /// from the background by 48 or more; (200,210,220) on white differs by 55, so it counts.
    /// </summary>
    private static bool IsInk(ReadOnlySpan<byte> pixels, int offset, SKColorType colorType, SKColor background)
    {
        if (pixels[offset + 3] < 128) return false;
        var red = pixels[offset + (colorType == SKColorType.Bgra8888 ? 2 : 0)];
        var green = pixels[offset + 1];
        var blue = pixels[offset + (colorType == SKColorType.Bgra8888 ? 0 : 2)];
        return Math.Max(Math.Abs(red - background.Red), Math.Max(Math.Abs(green - background.Green), Math.Abs(blue - background.Blue))) >= 48;
    }

    /// <summary>
    /// Takes ten samples at five x positions in the top and bottom rows and buckets them by 16
    /// levels per channel. It returns the first sample of the largest bucket, and on ties the
    /// bucket met first.
    /// </summary>
    private static SKColor Background(SKBitmap source)
    {
        var samples = new List<SKColor>();
        foreach (var x in new[] { 0, source.Width / 4, source.Width / 2, source.Width * 3 / 4, source.Width - 1 })
        {
            samples.Add(source.GetPixel(x, 0));
            samples.Add(source.GetPixel(x, source.Height - 1));
        }
        return samples.GroupBy(color => (color.Red / 16, color.Green / 16, color.Blue / 16)).OrderByDescending(group => group.Count()).First().First();
    }

    private static SKColor DominantBackground(SKBitmap source)
    {
        // Sample only the middle half of the rows to skip title and menu bars; the most frequent
        // quantized row color is taken as the content background.
        var counts = new Dictionary<(byte Red, byte Green, byte Blue), (int Count, SKColor Color)>();
        // With 1280-pixel width the step is 20, about 63 samples per row. When no row yields a
        // sample, edge sampling is used instead.
        var step = Math.Max(1, source.Width / 64);
        for (var y = Math.Max(1, source.Height / 4); y < Math.Min(source.Height - 1, (source.Height * 3 + 3) / 4); y++)
        {
            var rowBuckets = new Dictionary<(byte Red, byte Green, byte Blue), (int Count, SKColor Color)>();
            for (var x = 1; x < source.Width - 1; x += step)
            {
                var color = source.GetPixel(x, y);
                var key = ((byte)(color.Red / 16), (byte)(color.Green / 16), (byte)(color.Blue / 16));
                var current = rowBuckets.GetValueOrDefault(key);
                rowBuckets[key] = (current.Count + 1, color);
            }
            if (rowBuckets.Count == 0) continue;
            // Count each row's dominant bucket once so a text-heavy row cannot dominate long surface rows.
            var dominant = rowBuckets.MaxBy(pair => pair.Value.Count);
            var aggregate = counts.GetValueOrDefault(dominant.Key);
            counts[dominant.Key] = (aggregate.Count + 1, dominant.Value.Color);
        }
        return counts.Count > 0 ? counts.Values.MaxBy(pair => pair.Count).Color : Background(source);
    }

    /// <summary>
    /// Notices accumulate, joined with newlines, and blank values are dropped.
    /// </summary>
    private static OcrRecognitionResult WithNotice(OcrRecognitionResult result, string notice)
        => result with { Notice = string.Join("\n", new[] { result.Notice, notice }.Where(value => !string.IsNullOrWhiteSpace(value))) };
}

/*
 * Tests the OCR host and its recovery rules. Host tests write BGRA pixels with MacOcrPixelTransfer
 * and call Program.Run, which writes a JSON result to a TextWriter that RunHost parses. The
 * remaining tests call static rules directly: thread count, device choice, language recovery,
 * vertical and poster column recovery, and reading order. Small builders (Box, Line, Block) supply
 * their recogniser objects. Each test instance creates its own temporary folder, which Dispose
 * deletes recursively.
 */
using System.Text.Json;
using RapidOcrNet;
using Screenshot.App.Text;
using SkiaSharp;
using TalteNor.Mac.OcrHost;
using TalteNor.Mac.OcrHost.Text;
using TalteNor.Mac.Text;

namespace TalteNor.Tests;

public sealed class OcrTests : IDisposable
{
    private const string Font = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
    private readonly string folder = Directory.CreateTempSubdirectory("ocr-tests-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task HostReadsPixelFileAndPrintsTextInReadingOrder()
    {
        string[] lines = ["Hello world from OCR", "Second line of text", "Invoice 2026"];
        // The drawn text depends on this font file, so its absence fails here rather than as a
        // recognition mismatch.
        Assert.True(File.Exists(Font));
        using var bitmap = new SKBitmap(new SKImageInfo(640, 240, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        using (var canvas = new SKCanvas(bitmap))
        using (var font = new SKFont(SKTypeface.FromFile(Font), 32))
        using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
        {
            canvas.Clear(SKColors.White);
            // The three lines are drawn at the same left edge with baselines 64 pixels apart, so
            // reading order is top to bottom.
            for (var i = 0; i < lines.Length; i++) canvas.DrawText(lines[i], 30, 60 + i * 64, font, paint);
        }
        var path = Path.Combine(folder, "text.bgra");
        // The row stride is passed alongside width and height, so rows padded beyond width × 4
        // bytes can be transferred.
        await MacOcrPixelTransfer.WriteAsync(path, bitmap.Width, bitmap.Height, bitmap.RowBytes, bitmap.Bytes, CancellationToken.None);

        var (code, json) = RunHost(path);

        Assert.Equal(0, code);
        Assert.True(json.GetProperty("IsSuccess").GetBoolean());
        // The text joins lines with Environment.NewLine, and region tops must already be in
        // ascending order.
        Assert.Equal(lines, json.GetProperty("Text").GetString()!.Split(Environment.NewLine));
        var regions = json.GetProperty("Regions").EnumerateArray().ToArray();
        Assert.Equal(lines, regions.Select(region => region.GetProperty("Text").GetString()));
        var tops = regions.Select(region => region.GetProperty("Y").GetDouble()).ToArray();
        Assert.Equal(tops.Order(), tops);
        Assert.Contains(json.GetProperty("Words").EnumerateArray(), word => word.GetProperty("Text").GetString() == "Invoice");
        var performance = json.GetProperty("Performance");
        Assert.Equal(640, performance.GetProperty("ImageWidth").GetInt32());
        // The reported thread count must equal OcrThreads for this machine's processor count.
        Assert.Equal(MacOcrPixelTransfer.OcrThreads(Environment.ProcessorCount), performance.GetProperty("CpuThreads").GetInt32());
        Assert.True(performance.GetProperty("RecognitionMilliseconds").GetDouble() > 0);
    }

    [Fact]
    public async Task HostReadsChineseLinesAndVerticalColumnTopToBottom()
    {
        // The sample image is read from the Data folder next to the test binaries and converted to
        // BGRA before writing.
        using var png = SKBitmap.Decode(Path.Combine(AppContext.BaseDirectory, "Data", "chinese.png"));
        using var bitmap = png.Copy(SKColorType.Bgra8888);
        var path = Path.Combine(folder, "chinese.bgra");
        await MacOcrPixelTransfer.WriteAsync(path, bitmap.Width, bitmap.Height, bitmap.RowBytes, bitmap.Bytes, CancellationToken.None);

        var (code, json) = RunHost(path);

        Assert.Equal(0, code);
        // The vertical column is read first, as one line, before the horizontal lines.
        Assert.Equal(["竖排文字测试", "截图工具设置", "文字识别结果：第一行中文", "Total 42.50元，共三件"],
            json.GetProperty("Text").GetString()!.Split(Environment.NewLine));
        // A null Notice means no language-recovery notice was added for this image.
        Assert.Equal(JsonValueKind.Null, json.GetProperty("Notice").ValueKind);
        Assert.Equal(OcrRunner.ModelName, json.GetProperty("Performance").GetProperty("ModelName").GetString());
    }

    [Theory]
    [InlineData("SCBGRA02", 4, 64, "OCR 像素头无效。")]
    [InlineData("SCBGRA01", 4, 60, "OCR 像素数据长度不匹配。")]
    [InlineData("SCBGRA01", 0, 64, "OCR 像素尺寸超过安全范围。")]
    [InlineData("missing", 0, 0, "无法打开像素文件：")]
    [InlineData("folder", 0, 0, "无法打开像素文件：")]
    public void HostRejectsPixelFileThatDecodeRejects(string magic, int width, int payload, string message)
    {
        // Starts from a valid 4×4 header with stride 16, overwrites its first eight bytes with the
        // tag and its width field at offset 8. The payload is 64 bytes (4 × 4 × 4) or 60 to force
        // a length mismatch. A width of 0 fails the size check, and a wrong tag fails the header
        // check.
        var header = MacOcrPixelTransfer.Header(4, 4, 16);
        System.Text.Encoding.ASCII.GetBytes(magic).CopyTo(header, 0);
        BitConverter.GetBytes(width).CopyTo(header, 8);
        var path = Path.Combine(folder, "bad.bgra");
        if (magic == "folder") Directory.CreateDirectory(path);
        else if (magic != "missing") File.WriteAllBytes(path, [.. header, .. new byte[payload]]);

        var (code, json) = RunHost(path);

        Assert.Equal(1, code);
        Assert.False(json.GetProperty("IsSuccess").GetBoolean());
        var error = json.GetProperty("ErrorMessage").GetString()!;
        // Errors for unopenable paths carry extra detail after the fixed message, so only their
        // prefix is compared.
        if (magic.StartsWith("SCBGRA")) Assert.Equal(message, error);
        else Assert.StartsWith(message, error);
    }

    [Theory]
    [InlineData(1, 1)]
    [InlineData(2, 1)]
    [InlineData(3, 2)]
    [InlineData(11, 2)]
    [InlineData(12, 4)]
    [InlineData(16, 6)]
    [InlineData(24, 8)]
    [InlineData(64, 12)]
    public void OcrThreadsFollowCoreCount(int cores, int threads) => Assert.Equal(threads, MacOcrPixelTransfer.OcrThreads(cores));

    [Fact]
    public void DevicePolicyUsesGpuOnlyForMediumModelAndClampsBatch()
    {
        // The first value is true only when both flags are true, and only then does the batch size
        // vary: 10 becomes 6 and 0 becomes 1. Every other case returns a batch of 1.
        Assert.Equal((true, 6), MacOcrDevicePolicy.Select(true, true, 10));
        Assert.Equal((true, 1), MacOcrDevicePolicy.Select(true, true, 0));
        Assert.Equal((false, 1), MacOcrDevicePolicy.Select(false, true, 4));
        Assert.Equal((false, 1), MacOcrDevicePolicy.Select(true, false, 4));
    }

    [Fact]
    public void LanguageRecoveryReplacesCoveredRegionsOrReportsMissingModel()
    {
        var primary = new OcrRecognitionResult(true, "Hello\n~~\nWorld")
        {
            Regions = [new("Hello", 10, 10, 200, 30), new("~~", 10, 50, 200, 30), new("World", 10, 90, 200, 30)]
        };
        // The candidate rectangle encloses the middle region (10..210 × 50..80), and its list
        // names that region by index 1.
        var candidate = new OcrLanguageLineCandidate(new SKRectI(7, 47, 213, 83), [1], 6);
        var korean = new OcrLanguageLineReading(candidate, Line("안녕하세요", 0.95f), OcrLanguageScript.Korean);

        // A confident Korean reading replaces the covered garbage region in place and rebuilds the
        // text, while a Cyrillic reading sets its own notice.
        var merged = OcrLanguageRecovery.Merge(primary, [korean]);
        Assert.Equal(["Hello", "안녕하세요", "World"], merged.Regions.Select(region => region.Text));
        Assert.Equal("Hello\n안녕하세요\nWorld", merged.Text);
        Assert.Equal(OcrLanguageRecovery.RecoveredNotice, merged.Notice);
        var cyrillic = OcrLanguageRecovery.Merge(primary, [new OcrLanguageLineReading(candidate, Line("Привет", 0.95f), OcrLanguageScript.Cyrillic)]);
        Assert.Equal(OcrLanguageRecovery.CyrillicRecoveredNotice, cyrillic.Notice);
        // Recovered lines without primary regions, directly above another recovered line, are inserted before it in order.
        var above = new OcrLanguageLineReading(new OcrLanguageLineCandidate(new SKRectI(7, 40, 213, 44), [], 4), Line("반갑습니다", 0.95f), OcrLanguageScript.Korean);
        var next = above with { Candidate = new OcrLanguageLineCandidate(new SKRectI(7, 44, 213, 48), [], 4), Reading = Line("감사합니다", 0.95f) };
        Assert.Equal("Hello\n반갑습니다\n감사합니다\n안녕하세요\nWorld", OcrLanguageRecovery.Merge(primary, [above, next, korean]).Text);
        // A doubtful reading is not merged.
        Assert.Same(primary, OcrLanguageRecovery.Merge(primary, [korean with { Reading = Line("안녕하세요", 0.5f) }]));

        // When readings exist they are merged. When none exist, the text is unchanged and the
        // notice names the missing script: Cyrillic, Korean, or both together.
        Assert.Equal(OcrLanguageRecovery.RecoveredNotice, OcrLanguageRecovery.MergeAvailable(primary, [candidate], [korean], [OcrLanguageScript.Cyrillic], false).Notice);
        var missing = OcrLanguageRecovery.MergeAvailable(primary, [candidate], [], [OcrLanguageScript.Cyrillic], false);
        Assert.Equal((primary.Text, OcrLanguageRecovery.CyrillicMissingModelNotice), (missing.Text, missing.Notice));
        Assert.Equal(OcrLanguageRecovery.MissingModelNotice, OcrLanguageRecovery.MergeAvailable(primary, [candidate], [], [OcrLanguageScript.Korean], false).Notice);
        Assert.Equal(OcrLanguageRecovery.MultipleMissingModelNotice,
            OcrLanguageRecovery.MergeAvailable(primary, [candidate], [], [OcrLanguageScript.Korean, OcrLanguageScript.Cyrillic], true).Notice);
    }

    [Fact]
    public void VerticalRecoveryAcceptsUprightColumnsAndMapsCharactersBack()
    {
        // A 40×200 box in a 1000×1000 image yields its own rectangle as the column and a count of
        // 5.
        Assert.True(VerticalOcrRecovery.TryGetColumn(Box(100, 100, 40, 200), 1000, 1000, out var column, out var count));
        Assert.Equal((new SKRectI(100, 100, 140, 300), 5), (column, count));
        Assert.False(VerticalOcrRecovery.TryGetColumn(Box(0, 0, 10, 100), 1000, 1000, out _, out _)); // too narrow
        Assert.False(VerticalOcrRecovery.TryGetColumn(Box(0, 0, 200, 40), 1000, 1000, out _, out _)); // horizontal
        Assert.False(VerticalOcrRecovery.TryGetColumn([new(100, 100), new(140, 100), new(160, 300), new(120, 300)], 1000, 1000, out _, out _)); // slanted

        var original = Block("中", 0.5f, 1);
        // The new reading must have exactly the expected count, one word box per character, only
        // CJK characters, and a large enough score gain: 0.5 to 0.95 passes, but 0.85 to 0.95 does
        // not.
        Assert.True(VerticalOcrRecovery.IsBetterColumn(original, Block("中文字体测", 0.95f, 5), 5));
        Assert.False(VerticalOcrRecovery.IsBetterColumn(original, Block("中文字体测", 0.95f, 5), 4)); // wrong count
        Assert.False(VerticalOcrRecovery.IsBetterColumn(original, Block("中文字体测", 0.95f, 4), 5)); // a word box short
        Assert.False(VerticalOcrRecovery.IsBetterColumn(original, Block("中文ab测", 0.95f, 5), 5)); // not CJK
        Assert.False(VerticalOcrRecovery.IsBetterColumn(Block("中", 0.85f, 1), Block("中文字体测", 0.95f, 5), 5)); // gain too small

        SKPointI[] points = [new(90, 20), new(110, 20), new(110, 30), new(90, 30)];
        // The points are changed in place: each one moves by +20 in x and +180 in y for this
        // column.
        VerticalOcrRecovery.MapCharacter(points, column, 5, 40);
        Assert.Equal([new(110, 200), new(130, 200), new(130, 210), new(110, 210)], points);
    }

    [Fact]
    public void PosterRecoveryRules()
    {
        var bounds = new SKRectI(0, 0, 40, 200);
        // Two characters are readable at 0.95. At 0.85, five characters pass but four do not, and
        // five at 0.7 also fail.
        Assert.True(PosterOcrRecovery.IsReadableColumn(Block("中文", 0.95f, 2), bounds));
        Assert.True(PosterOcrRecovery.IsReadableColumn(Block("中文标题字", 0.85f, 5), bounds));
        Assert.False(PosterOcrRecovery.IsReadableColumn(Block("中文标题", 0.85f, 4), bounds));
        Assert.False(PosterOcrRecovery.IsReadableColumn(Block("中文标题字", 0.7f, 5), bounds));

        // Puts each character in its own 64-pixel cell along x, as a 48×48 box inset by 8.
        WordBox Word(string text, int cell, float score = 0.9f) => new() { Text = text, Score = score, BoxPoints = Box(cell * 64 + 8, 8, 48, 48) };
        // A layout is complete only with one word per cell, every cell filled, CJK text or CJK
        // punctuation, and no low-scoring word.
        Assert.True(PosterOcrRecovery.IsCompleteLayout([Word("中", 0), Word("文", 1), Word("。", 2)], 3));
        Assert.False(PosterOcrRecovery.IsCompleteLayout([Word("中", 0), Word("文", 1)], 3));
        Assert.False(PosterOcrRecovery.IsCompleteLayout([Word("中", 0), Word("文", 0), Word("字", 2)], 3));
        Assert.False(PosterOcrRecovery.IsCompleteLayout([Word("中", 0), Word("a", 1), Word("字", 2)], 3));
        Assert.False(PosterOcrRecovery.IsCompleteLayout([Word("中", 0), Word("文", 1, 0.5f), Word("字", 2)], 3));

        // Two recovered column halves 5 pixels apart merge into one region spanning their union,
        // as do two verified artistic characters side by side. The plain region is untouched, and
        // the text is rebuilt from the regions.
        var joined = PosterOcrRecovery.JoinColumns(new OcrRecognitionResult(true, "")
        {
            Regions =
            [
                new("上半", 10, 0, 40, 100) { RecoveredVerticalColumn = true },
                new("下半", 12, 105, 40, 100) { RecoveredVerticalColumn = true },
                new("plain", 300, 0, 100, 30),
                new("双", 100, 300, 50, 50) { VerifiedArtisticText = true },
                new("喜", 160, 302, 50, 50) { VerifiedArtisticText = true }
            ]
        });
        Assert.Equal(["上半下半", "plain", "双喜"], joined.Regions.Select(region => region.Text));
        Assert.Equal((10d, 0d, 42d, 205d), (joined.Regions[0].X, joined.Regions[0].Y, joined.Regions[0].Width, joined.Regions[0].Height));
        Assert.Equal((100d, 300d, 110d, 52d), (joined.Regions[2].X, joined.Regions[2].Y, joined.Regions[2].Width, joined.Regions[2].Height));
        Assert.Equal(string.Join(Environment.NewLine, "上半下半", "plain", "双喜"), joined.Text);
    }

    [Fact]
    public void ReadingOrderGroupsRowsThenSortsByX()
    {
        // The tall narrow regions come first, left to right. Regions whose tops differ by 4 pixels
        // share a row and are sorted by x, and the region at y 60 comes last.
        var sorted = OcrReadingOrder.Sort(
        [
            new("below", 10, 60, 100, 30),
            new("right", 200, 14, 100, 30),
            new("left", 10, 10, 100, 30),
            new("column2", 450, 5, 30, 200),
            new("column1", 400, 0, 30, 200)
        ]);
        Assert.Equal(["column1", "column2", "left", "right", "below"], sorted.Select(region => region.Text));
    }

    private (int Code, JsonElement Json) RunHost(string path)
    {
        using var output = new StringWriter();
        var code = Program.Run(path, output);
        // Clone returns an element that does not depend on the parsed JsonDocument.
        return (code, JsonDocument.Parse(output.ToString()).RootElement.Clone());
    }

    /// <summary>
    /// Corners run top-left, top-right, bottom-right, bottom-left, with y growing downward.
    /// </summary>
    private static SKPointI[] Box(int x, int y, int width, int height) =>
        [new(x, y), new(x + width, y), new(x + width, y + height), new(x, y + height)];

    /// <summary>
    /// Each character becomes its own entry, and every entry gets the same score.
    /// </summary>
    private static TextLine Line(string text, float score) => new()
    {
        Chars = text.Select(character => character.ToString()).ToArray(),
        CharScores = text.Select(_ => score).ToArray()
    };

    /// <summary>
    /// Every block has a 40×200 box, but word boxes are made only for the first `words` characters,
    /// which lets a test leave a word box missing.
    /// </summary>
    private static TextBlock Block(string text, float score, int words) => new()
    {
        Text = text,
        Chars = text.Select(character => character.ToString()).ToArray(),
        CharScores = text.Select(_ => score).ToArray(),
        BoxPoints = Box(0, 0, 40, 200),
        WordResults = text.Take(words).Select(character => new WordBox { Text = character.ToString(), Score = score, BoxPoints = Box(0, 0, 10, 10) }).ToArray()
    };
}

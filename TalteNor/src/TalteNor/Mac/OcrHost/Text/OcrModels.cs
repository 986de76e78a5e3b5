/*
 * Records that carry OCR output: line-level regions, word-level regions, a success-or-failure
 * result, and optional timing details. The result's ResultNotice property merges its notice text
 * with the timing summary.
 */
namespace TalteNor.Mac.OcrHost.Text;

public sealed record OcrTextRegion(
    string Text,
    double X,
    double Y,
    double Width,
    double Height)
{
    public double EstimatedFontSize { get; init; }
    internal float RecognitionConfidence { get; init; }
    internal bool RecoveredVerticalColumn { get; init; }
    internal bool VerifiedArtisticText { get; init; }
}

public sealed record OcrWordRegion(
    string Text,
    double X,
    double Y,
    double Width,
    double Height)
{
    internal bool IsTableCellText { get; init; }
}

public sealed record OcrRecognitionResult(
    bool IsSuccess,
    string Text,
    string ErrorMessage = "")
{
    public string? Notice { get; init; }
    public OcrPerformanceDetails? Performance { get; init; }

    /// <summary>
    /// With Performance set, Notice and the timing Description are joined by newlines, and null or
    /// whitespace entries are skipped. A null Notice therefore yields only Description. Without
    /// Performance, Notice is returned unchanged and may be null.
    /// </summary>
    public string? ResultNotice =>
        Performance is not null
            ? string.Join("\n", new[] { Notice, Performance.Description }.Where(value => !string.IsNullOrWhiteSpace(value)))
            : Notice;

    public IReadOnlyList<OcrTextRegion> Regions { get; init; } = Array.Empty<OcrTextRegion>();
    public IReadOnlyList<OcrWordRegion> Words { get; init; } = Array.Empty<OcrWordRegion>();

    /// <summary>
    /// Failure results have empty Text, and their Regions and Words stay empty arrays.
    /// </summary>
    public static OcrRecognitionResult Failure(string errorMessage) => new(false, string.Empty, errorMessage);
}

public sealed record OcrPerformanceDetails(
    double ModelPreparationMilliseconds,
    double RecognitionMilliseconds,
    int CpuThreads,
    int RowParallelism)
{
    public double WorkerStartMilliseconds { get; init; }
    public double QueueMilliseconds { get; init; }
    public double TotalMilliseconds { get; init; }
    public int ImageWidth { get; init; }
    public int ImageHeight { get; init; }
    public bool UsedArtisticModel { get; init; }
    public double ArtisticMilliseconds { get; init; }
    public string? ModelName { get; init; }

    /// <summary>
    /// Times are stored in milliseconds and shown as seconds with two decimals, so 1534 ms prints
    /// as 1.53. A set ModelName replaces the model label. Otherwise UsedArtisticModel chooses
    /// between the Small label and the Small + Medium label with its extra time.
    /// </summary>
    public string Description =>
        $"OCR 共 {TotalMilliseconds / 1000:F2} 秒 · {ImageWidth} × {ImageHeight} · " +
        $"{(ModelName ?? (UsedArtisticModel ? $"Small + Medium 增强（增强 {ArtisticMilliseconds / 1000:F2} 秒）" : "Small"))}" +
        $"。排队／预准备等待 {QueueMilliseconds / 1000:F2} 秒，进程准备 {WorkerStartMilliseconds / 1000:F2} 秒，" +
        $"模型准备 {ModelPreparationMilliseconds / 1000:F2} 秒，识别 {RecognitionMilliseconds / 1000:F2} 秒；" +
        $"{CpuThreads} 个 CPU 线程，{RowParallelism} 行并行。";
}

/*
 * Runs text recognition on a bitmap and returns recognised regions, words, notices and timing. The
 * constructor loads a detector, a classifier and a primary recognizer from one directory, plus any
 * supplementary script recognizers whose files are present. Recognize detects text blocks, adds
 * recovered vertical columns, sorts regions into reading order, may swap in poster-recovered
 * regions, joins columns, and then runs language recovery. On macOS that recovery goes through
 * Vision; elsewhere it reads candidate line crops with the supplementary recognizers. Dispose
 * releases every recognizer and the engine.
 */
using System.Diagnostics;
using SkiaSharp;
using Microsoft.ML.OnnxRuntime;
using RapidOcrNet;
using TalteNor.Mac.OcrHost.Text;
using TalteNor.Mac.Text;

namespace Screenshot.App.Text;

/// <summary>
/// A line area chosen by OcrLanguageRecovery.FindCandidates; its Bounds are cut from the source
/// image and read by each supplementary recognizer.
/// </summary>
internal sealed record OcrLanguageLineCandidate(
    SKRectI Bounds,
    IReadOnlyList<int> PrimaryIndices,
    int InkGroups);

/// <summary>
/// Pairs a candidate with the line that one supplementary recognizer read from its crop, tagged
/// with that recognizer's script.
/// </summary>
internal sealed record OcrLanguageLineReading(
    OcrLanguageLineCandidate Candidate,
    TextLine Reading,
    OcrLanguageScript Script);

internal sealed class OcrRunner : IDisposable
{
    /// <summary>
    /// Reported as the model name in the performance details of every result.
    /// </summary>
    internal const string ModelName = "PP-OCRv4 Chinese";

    // The primary recognizer ships in models/ and is copied beside the bundled detector and classifier.
    private const string RecognitionModel = "ch_PP-OCRv4_rec_infer.onnx", RecognitionKeys = "ppocr_keys_v1.txt";

    // Supplementary recognizers are used only when their files lie beside the bundled models.
    private static readonly (OcrLanguageScript Script, string Model, string Keys)[] Supplements =
    [
        (OcrLanguageScript.Korean, "korean_PP-OCRv5_rec_mobile_infer.onnx", "ppocrv5_korean_dict.txt"),
        (OcrLanguageScript.Cyrillic, "cyrillic_PP-OCRv5_rec_mobile_infer.onnx", "ppocrv5_cyrillic_dict.txt")
    ];

    private readonly RapidOcr engine = new();
    /// <summary>
    /// Holds only the supplementary recognizers whose files were found; RecoverLanguages treats a
    /// script with no entry as missing.
    /// </summary>
    private readonly Dictionary<OcrLanguageScript, TextRecognizer> recognizers = [];
    /// <summary>
    /// The same thread count is given to every model initialisation and is reported in performance
    /// details.
    /// </summary>
    private readonly int threads = MacOcrPixelTransfer.OcrThreads(Environment.ProcessorCount);
    private readonly double preparationMilliseconds;

    internal OcrRunner()
        : this(Path.Combine(AppContext.BaseDirectory, RapidOcr.ModelsFolderName, RapidOcr.ModelsVersion))
    {
    }

    internal OcrRunner(string modelDirectory)
    {
        var watch = Stopwatch.StartNew();
        var models = RapidOcrModelSet.PPOCRv5Latin;
        // The Latin model set contributes only the detector and classifier file names; all four
        // paths are rebased onto modelDirectory, and the recognizer and keys are replaced with the
        // primary pair.
        engine.InitModels(models with
        {
            DetModelPath = Path.Combine(modelDirectory, Path.GetFileName(models.DetModelPath)),
            ClsModelPath = Path.Combine(modelDirectory, Path.GetFileName(models.ClsModelPath)),
            RecModelPath = Path.Combine(modelDirectory, RecognitionModel),
            KeysPath = Path.Combine(modelDirectory, RecognitionKeys)
        }, threads);
        foreach (var (script, model, keys) in Supplements)
        {
            // A script is loaded only when both its model and its dictionary exist; otherwise it
            // is skipped without error.
            if (!File.Exists(Path.Combine(modelDirectory, model)) || !File.Exists(Path.Combine(modelDirectory, keys))) continue;
            var recognizer = new TextRecognizer();
            recognizer.InitModel(Path.Combine(modelDirectory, model), Path.Combine(modelDirectory, keys), threads);
            recognizers[script] = recognizer;
        }
        // Covers model loading only, and is added to the recognition time of every later Recognize
        // call.
        preparationMilliseconds = watch.Elapsed.TotalMilliseconds;
    }

    internal OcrRecognitionResult Recognize(SKBitmap source, CancellationToken token = default)
    {
        var watch = Stopwatch.StartNew();
        // ReturnWordBox makes blocks carry the WordResults that become Words below.
        var options = RapidOcrOptions.Default with { ReturnWordBox = true, TextScore = VerticalOcrRecovery.TextThreshold };
        var raw = engine.Detect(source, options, token).TextBlocks;
        var blocks = VerticalOcrRecovery.Recover(engine, source, options, raw, token);
        // A block counts as a recovered vertical column when it was not among the raw detections.
        // The font size is the shorter side divided by 1.12 and clamped to 8–64, so a 200×28 box
        // gives 25.
        var regions = OcrReadingOrder.Sort(blocks.Select(block =>
        {
            var bounds = Bounds(block.BoxPoints, source.Width, source.Height);
            return new OcrTextRegion(block.Text, bounds.Left, bounds.Top, bounds.Width, bounds.Height)
            {
                RecognitionConfidence = VerticalOcrRecovery.Score(block),
                RecoveredVerticalColumn = !raw.Contains(block),
                EstimatedFontSize = Math.Clamp(Math.Min(bounds.Width, bounds.Height) / 1.12, 8, 64)
            };
        }));
        // The full text joins region texts with newlines, in the sorted reading order.
        var result = new OcrRecognitionResult(true, string.Join(Environment.NewLine, regions.Select(region => region.Text)))
        {
            Regions = regions,
            Words = blocks.SelectMany(block => block.WordResults ?? []).Select(word =>
            {
                var bounds = Bounds(word.BoxPoints, source.Width, source.Height);
                // Width and height are raised to at least 1, so a word whose box points are empty
                // still has a nonzero size.
                return new OcrWordRegion(word.Text, bounds.Left, bounds.Top, Math.Max(1, bounds.Width), Math.Max(1, bounds.Height));
            }).ToArray()
        };
        if (PosterOcrRecovery.NeedsRecovery(source, blocks))
        {
            // Recovered regions replace the primary regions and words whose centre they cover.
            var poster = PosterOcrRecovery.Recover(engine, source, blocks, token);
            // Only a region's centre is tested, with inclusive edges: a region at X 10 with Width
            // 20 has centre X 20 and is dropped when any poster region spans X 20 and its centre
            // Y. Poster regions are appended after the kept ones.
            bool Covered(double x, double y, double width, double height) => poster.Regions.Any(region =>
                x + width / 2 >= region.X && x + width / 2 <= region.X + region.Width
                && y + height / 2 >= region.Y && y + height / 2 <= region.Y + region.Height);
            result = result with
            {
                Regions = result.Regions.Where(region => !Covered(region.X, region.Y, region.Width, region.Height)).Concat(poster.Regions).ToArray(),
                Words = result.Words.Where(word => !Covered(word.X, word.Y, word.Width, word.Height)).Concat(poster.Words).ToArray()
            };
        }
        // Columns are joined whether or not poster recovery ran.
        result = PosterOcrRecovery.JoinColumns(result);
        result = OperatingSystem.IsMacOS()
            ? MacVisionLanguageRecovery.Recover(source, result, token)
            : RecoverLanguages(source, result, token);
        // Recognition time excludes preparation; the total adds the two.
        var recognition = watch.Elapsed.TotalMilliseconds;
        return result with
        {
            Performance = new OcrPerformanceDetails(preparationMilliseconds, recognition, threads, options.RecMaxDegreeOfParallelism)
            {
                TotalMilliseconds = preparationMilliseconds + recognition,
                ImageWidth = source.Width,
                ImageHeight = source.Height,
                ModelName = ModelName
            }
        };
    }

    /// <summary>
    /// Returns primary unchanged when there are no candidates. Otherwise every loaded script reads
    /// every candidate crop, and each script without a recognizer is recorded as missing.
    /// </summary>
    private OcrRecognitionResult RecoverLanguages(SKBitmap source, OcrRecognitionResult primary, CancellationToken token)
    {
        var candidates = OcrLanguageRecovery.FindCandidates(source, primary, token);
        if (candidates.Count == 0) return primary;
        var readings = new List<OcrLanguageLineReading>();
        var missing = new List<OcrLanguageScript>();
        var failures = new List<string>();
        foreach (var (script, _, _) in Supplements)
        {
            if (!recognizers.TryGetValue(script, out var recognizer))
            {
                missing.Add(script);
                continue;
            }
            try
            {
                // Readings for a script are added only after all of its candidates succeed, so a
                // failing script leaves no partial readings.
                var lines = new List<OcrLanguageLineReading>();
                foreach (var candidate in candidates)
                {
                    // The crop keeps the source colour and alpha types; drawing the source at the
                    // negated origin puts the candidate's top-left corner at (0, 0).
                    using var crop = new SKBitmap(candidate.Bounds.Width, candidate.Bounds.Height, source.ColorType, source.AlphaType);
                    using (var canvas = new SKCanvas(crop))
                        canvas.DrawBitmap(source, -candidate.Bounds.Left, -candidate.Bounds.Top);
                    lines.Add(new OcrLanguageLineReading(candidate, recognizer.GetTextLine(crop, token), script));
                }
                readings.AddRange(lines);
            }
            catch (OnnxRuntimeException)
            {
                // Cyrillic failures have their own notice; other scripts share the generic one.
                failures.Add(script == OcrLanguageScript.Cyrillic ? OcrLanguageRecovery.CyrillicFailureNotice : OcrLanguageRecovery.FailureNotice);
            }
        }
        // The final flag is true only when more than one script is missing.
        var merged = OcrLanguageRecovery.MergeAvailable(primary, candidates, readings, missing, missing.Count > 1);
        // Failure notices follow any existing notice, with blank entries dropped.
        return failures.Count == 0 ? merged : merged with
        {
            Notice = string.Join("\n", new[] { merged.Notice }.Concat(failures).Where(value => !string.IsNullOrWhiteSpace(value)))
        };
    }

    /// <summary>
    /// Gives the axis-aligned box of the points, clamped to the image, or an all-zero rectangle for
    /// no points. For example, points (-5, 10) and (40, 30) in a 30×20 image give left 0, top 10,
    /// right 30, bottom 20.
    /// </summary>
    private static SKRectI Bounds(SKPointI[] points, int width, int height) => points.Length == 0 ? default : new SKRectI(
        Math.Clamp(points.Min(point => point.X), 0, width),
        Math.Clamp(points.Min(point => point.Y), 0, height),
        Math.Clamp(points.Max(point => point.X), 0, width),
        Math.Clamp(points.Max(point => point.Y), 0, height));

    public void Dispose()
    {
        // The supplementary recognizers are disposed first, then the engine.
        foreach (var recognizer in recognizers.Values) recognizer.Dispose();
        engine.Dispose();
    }
}

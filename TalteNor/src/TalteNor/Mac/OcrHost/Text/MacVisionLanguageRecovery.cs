/*
 * Adds a second reading from macOS Vision for text lines the primary OCR result may have misread,
 * without discarding the primary result. Recover asks OcrLanguageRecovery for candidate lines and
 * crops each one from the source bitmap. Read saves each crop to a temporary PNG, runs a shared
 * VNRecognizeTextRequest on it through the Objective-C runtime, and turns the observations into a
 * TextLine. Readings are collected per script group, merged back through OcrLanguageRecovery, and
 * explained by appending notices. Native wraps objc_msgSend calls, and an autorelease pool that
 * Recover owns holds the convenience-constructed objects until its finally block.
 */
using System.IO;
using System.Runtime.InteropServices;
using RapidOcrNet;
using Screenshot.App.Text;
using SkiaSharp;

namespace TalteNor.Mac.OcrHost.Text;

internal static class MacVisionLanguageRecovery
{
    internal const string RecoveredNotice = "已使用 macOS Vision 补充缺失字形；保留所选主模型的其他识别结果。";
    internal const string UnavailableNotice = "检测到可能缺字的文字行；本机 Vision 不支持所需补充语种，已保留主模型识别结果。";
    internal const string FailureNotice = "macOS Vision 补充识别未完成，已保留主模型识别结果。";
    /// <summary>
    /// Loaded once when the type initialises and used only as a presence check; it is zero off
    /// macOS or when loading fails, and Recover then reports the unavailable notice.
    /// </summary>
    private static readonly nint Vision = LoadVision();

    internal static OcrRecognitionResult Recover(
        SKBitmap source,
        OcrRecognitionResult primary,
        CancellationToken token = default)
    {
        // Failed primary results and non-macOS hosts are returned as the same instance, unchanged.
        if (!primary.IsSuccess || !OperatingSystem.IsMacOS())
            return primary;

        var candidates = OcrLanguageRecovery.FindCandidates(source, primary, token);
        if (candidates.Count == 0)
            return primary;
        // Candidates were found but Vision cannot be loaded, so the primary text stays and only
        // the notice changes.
        if (Vision == nint.Zero)
            return primary with { Notice = Join(primary.Notice, UnavailableNotice) };

        // Autoreleased objects from later calls (arrays, dictionaries, URLs) stay alive until this
        // pool is released, which is the last step of the finally block.
        var pool = Native.Send(Native.Class("NSAutoreleasePool"), "new");
        var request = Native.Send(Native.Send(Native.Class("VNRecognizeTextRequest"), "alloc"), "initWithCompletionHandler:", nint.Zero);
        try
        {
            if (request == nint.Zero)
                return primary with { Notice = Join(primary.Notice, FailureNotice) };

            // Recognition level 0 is Vision's accurate level. Language correction is on and
            // automatic detection is off, so the per-group languages set below decide the
            // recognition.
            Native.Set(request, "setRecognitionLevel:", nint.Zero);
            Native.Set(request, "setUsesLanguageCorrection:", new nint(1));
            Native.Set(request, "setAutomaticallyDetectsLanguage:", nint.Zero);
            var supported = SupportedLanguages(request);
            // Each script pairs with Vision language tags, and only the tags this machine supports
            // are passed to the request.
            var groups = new[] { (OcrLanguageScript.Korean, new[] { "ko-KR" }), (OcrLanguageScript.Cyrillic, new[] { "ru-RU", "uk-UA" }) };
            var readings = new List<OcrLanguageLineReading>();
            // Cancelling the token sends cancel to the request so a running performRequests can
            // stop; the registration is disposed before the finally block releases the request.
            using var cancellation = token.Register(() => Native.Set(request, "cancel"));
            foreach (var group in groups)
            {
                // A group with no supported tag is skipped here and later counts towards
                // coverageFailed.
                if (group.Item2.All(language => !supported.Contains(language)))
                    continue;
                var languages = group.Item2.Where(supported.Contains).ToArray();
                SetLanguages(request, languages);
                foreach (var candidate in candidates)
                {
                    token.ThrowIfCancellationRequested();
                    // The source is drawn at the negated candidate offset, so the candidate's
                    // top-left corner lands at the crop's origin.
                    using var crop = new SKBitmap(candidate.Bounds.Width, candidate.Bounds.Height, source.ColorType, source.AlphaType);
                    using (var canvas = new SKCanvas(crop))
                        canvas.DrawBitmap(source, -candidate.Bounds.Left, -candidate.Bounds.Top);
                    // Short lines are doubled before reading: a 400×20 crop becomes 800×40. Crops
                    // 32 px tall or more, or larger than one million pixels, stay null and the
                    // original crop is read.
                    using var image = crop.Height < 32 && (long)crop.Width * crop.Height <= 1_000_000
                        ? crop.Resize(new SKImageInfo(crop.Width * 2, crop.Height * 2, crop.ColorType, crop.AlphaType), new SKSamplingOptions(SKFilterMode.Linear))
                        : null;
                    // The same candidate is read once for each usable group, so it can yield one
                    // reading per script.
                    var reading = Read(request, image ?? crop, token);
                    if (reading is not null)
                        readings.Add(new OcrLanguageLineReading(candidate, reading, group.Item1));
                }
            }
            token.ThrowIfCancellationRequested();
            var recovered = OcrLanguageRecovery.Merge(primary, readings);
            // True only when some group had no supported tag and some candidate has no reading
            // that CanMerge accepts. Both notices can then be appended.
            var coverageFailed = groups.Any(group => !group.Item2.Any(supported.Contains))
                && candidates.Any(candidate => readings.All(reading =>
                    reading.Candidate != candidate || !OcrLanguageRecovery.CanMerge(primary, reading)));
            var notice = !ReferenceEquals(recovered, primary) ? Join(primary.Notice, RecoveredNotice) : primary.Notice;
            if (coverageFailed)
                notice = Join(notice, UnavailableNotice);
            // The record is copied only when the notice text differs.
            return notice == recovered.Notice ? recovered : recovered with { Notice = notice };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or ExternalException)
        {
            // Only these exception types fall back to the primary result with the failure notice;
            // any other exception propagates.
            return primary with { Notice = Join(primary.Notice, FailureNotice) };
        }
        finally
        {
            // The request was alloc/init'd here, so it is released here; the pool is released
            // after it so the autoreleased objects drain last.
            Native.Release(request);
            Native.Release(pool);
        }
    }

    /// <summary>
    /// Returns the request's supported language tags, compared without regard to case. A nil array
    /// counts as empty, and a nil element is stored as an empty string.
    /// </summary>
    private static unsafe HashSet<string> SupportedLanguages(nint request)
    {
        var languages = Native.Send(request, "supportedRecognitionLanguagesAndReturnError:", nint.Zero);
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (nint index = 0; index < Native.Count(languages); index++)
            result.Add(Native.String(Native.Send(languages, "objectAtIndex:", index)) ?? "");
        return result;
    }

    /// <summary>
    /// The mutable array is autoreleased into the caller's pool. Each owned NSString is released
    /// right after addObject: because the array keeps its own reference.
    /// </summary>
    private static void SetLanguages(nint request, IEnumerable<string> languages)
    {
        var array = Native.Send(Native.Class("NSMutableArray"), "array");
        foreach (var language in languages)
        {
            var value = Native.CreateString(language);
            try { Native.Set(array, "addObject:", value); }
            finally { Native.Release(value); }
        }
        Native.Set(request, "setRecognitionLanguages:", array);
    }

    /// <summary>
    /// Writes the crop to a unique temporary PNG and runs the request on it. It returns null when
    /// the request fails, finds no text, or finds text spread over more than one line.
    /// </summary>
    private static unsafe TextLine? Read(nint request, SKBitmap source, CancellationToken token)
    {
        var path = Path.Combine(Path.GetTempPath(), "TalteNor-VisionLine-" + Guid.NewGuid().ToString("N") + ".png");
        nint handler = nint.Zero;
        nint pathValue = nint.Zero;
        // Pointer-sized slot for the NSError out argument; it is zeroed just before the request
        // runs.
        nint errorValue = Marshal.AllocHGlobal(nint.Size);
        try
        {
            using (var encoded = source.Encode(SKEncodedImageFormat.Png, 100))
            using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                encoded.SaveTo(output);
            if (OperatingSystem.IsMacOS())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            pathValue = Native.CreateString(path);
            var url = Native.Send(Native.Class("NSURL"), "fileURLWithPath:", pathValue);
            handler = Native.Send(Native.Send(Native.Class("VNImageRequestHandler"), "alloc"), "initWithURL:options:", url, Native.Send(Native.Class("NSDictionary"), "dictionary"));
            var requests = Native.Send(Native.Class("NSArray"), "arrayWithObject:", request);
            Marshal.WriteIntPtr(errorValue, nint.Zero);
            token.ThrowIfCancellationRequested();
            if (!Native.Perform(handler, Native.Selector("performRequests:error:"), requests, errorValue))
                return null;
            token.ThrowIfCancellationRequested();

            var observations = Native.Send(request, "results");
            var pieces = new List<(double X, double Y, string Text, float Confidence)>();
            for (nint index = 0; index < Native.Count(observations); index++)
            {
                var observation = Native.Send(observations, "objectAtIndex:", index);
                var candidates = Native.Send(observation, "topCandidates:", new nint(1));
                if (Native.Count(candidates) == 0)
                    continue;
                var value = Native.Send(candidates, "objectAtIndex:", nint.Zero);
                var text = Native.String(Native.Send(value, "string"));
                if (string.IsNullOrWhiteSpace(text))
                    continue;
                var bounds = Native.Bounds(observation);
                // Vision boxes are normalised with a bottom-left origin; 1 - y - height gives the
                // top edge measured from the top. For example, y 0.2 and height 0.3 give 0.5.
                pieces.Add((bounds.X, 1 - bounds.Y - bounds.Height, text, Native.Confidence(value)));
            }
            // Observations whose top edges differ by more than 0.4 of the image height are treated
            // as several lines: tops at 0.1 and 0.6 give null.
            if (pieces.Count == 0 || pieces.Max(p => p.Y) - pieces.Min(p => p.Y) > 0.4)
                return null;

            var chars = new List<string>();
            var scores = new List<float>();
            foreach (var piece in pieces.OrderBy(piece => piece.X))
            {
                // The space between pieces takes the confidence of the piece that follows it.
                if (chars.Count > 0)
                {
                    chars.Add(" ");
                    scores.Add(piece.Confidence);
                }
                // Adds one entry per UTF-16 code unit, each scored with its observation's
                // confidence.
                foreach (var character in piece.Text)
                {
                    chars.Add(character.ToString());
                    scores.Add(piece.Confidence);
                }
            }
            return new TextLine { Chars = chars.ToArray(), CharScores = scores.ToArray() };
        }
        finally
        {
            // The handler and path string were alloc'd here and are released here. A failed delete
            // of the temporary file is ignored so cleanup never replaces the result.
            Marshal.FreeHGlobal(errorValue);
            Native.Release(handler);
            Native.Release(pathValue);
            try { File.Delete(path); }
            catch (Exception cleanupError) when (cleanupError is IOException or UnauthorizedAccessException) { }
        }
    }

    private static string Join(string? first, string second)
    {
        // Notices are separated by a newline; an empty or whitespace first notice yields only the
        // second.
        return string.IsNullOrWhiteSpace(first) ? second : first + "\n" + second;
    }

    private static nint LoadVision()
    {
        // Loading the framework registers its classes with the Objective-C runtime, which lets
        // objc_getClass find VNRecognizeTextRequest.
        return OperatingSystem.IsMacOS() && NativeLibrary.TryLoad("/System/Library/Frameworks/Vision.framework/Vision", out var value)
            ? value
            : nint.Zero;
    }

    /// <summary>
    /// Bindings to objc_msgSend with pointer-sized arguments, one overload per argument count plus
    /// typed returns for BOOL, float and CGRect.
    /// </summary>
    private static class Native
    {
        private const string Lib = "/usr/lib/libobjc.A.dylib";
        [DllImport(Lib, EntryPoint = "objc_getClass")] internal static extern nint Class(string name);
        [DllImport(Lib, EntryPoint = "sel_registerName")] internal static extern nint Selector(string name);
        [DllImport(Lib, EntryPoint = "objc_msgSend")] private static extern nint Message(nint receiver, nint selector);
        [DllImport(Lib, EntryPoint = "objc_msgSend")] private static extern nint Message(nint receiver, nint selector, nint first);
        [DllImport(Lib, EntryPoint = "objc_msgSend")] private static extern nint Message(nint receiver, nint selector, nint first, nint second);
        /// <summary>
        /// BOOL is returned as a single byte.
        /// </summary>
        [DllImport(Lib, EntryPoint = "objc_msgSend")][return: MarshalAs(UnmanagedType.I1)] internal static extern bool Perform(nint receiver, nint selector, nint first, nint second);
        [DllImport(Lib, EntryPoint = "objc_msgSend")] private static extern float ReadFloat(nint receiver, nint selector);
        [DllImport(Lib, EntryPoint = "objc_msgSend")] private static extern Rect ReadRect(nint receiver, nint selector);
        [DllImport(Lib, EntryPoint = "objc_msgSend_stret")] private static extern void ReadRect(out Rect rect, nint receiver, nint selector);
        /// <summary>
        /// Matches the 64-bit CGRect layout: origin x and y, then width and height, all doubles.
        /// </summary>
        internal struct Rect
        {
            internal double X;
            internal double Y;
            internal double Width;
            internal double Height;
        }

        internal static nint Send(nint receiver, string selector) => Message(receiver, Selector(selector));

        internal static nint Send(nint receiver, string selector, nint first) => Message(receiver, Selector(selector), first);

        internal static nint Send(nint receiver, string selector, nint first, nint second)
            => Message(receiver, Selector(selector), first, second);

        internal static void Set(nint receiver, string selector) => Send(receiver, selector);

        internal static void Set(nint receiver, string selector, nint value) => Send(receiver, selector, value);

        internal static nint Count(nint array) => array == nint.Zero ? 0 : Send(array, "count");

        internal static float Confidence(nint value) => ReadFloat(value, Selector("confidence"));

        /// <summary>
        /// On x64 a 32-byte struct comes back through a hidden pointer, so objc_msgSend_stret is
        /// used there. Other architectures return it directly from objc_msgSend.
        /// </summary>
        internal static Rect Bounds(nint value)
        {
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
                return ReadRect(value, Selector("boundingBox"));
            ReadRect(out var rect, value, Selector("boundingBox"));
            return rect;
        }

        /// <summary>
        /// Returns an owned NSString that the caller must release. The UTF-8 buffer is freed once
        /// the initialiser has copied it.
        /// </summary>
        internal static nint CreateString(string value)
        {
            var pointer = Marshal.StringToCoTaskMemUTF8(value);
            try { return Send(Send(Class("NSString"), "alloc"), "initWithUTF8String:", pointer); }
            finally { Marshal.FreeCoTaskMem(pointer); }
        }

        internal static string? String(nint value)
        {
            // A nil object gives null; otherwise the UTF-8 bytes are copied into a managed string.
            return value == nint.Zero ? null : Marshal.PtrToStringUTF8(Send(value, "UTF8String"));
        }

        internal static void Release(nint value)
        {
            if (value != nint.Zero)
                Send(value, "release");
        }
    }
}

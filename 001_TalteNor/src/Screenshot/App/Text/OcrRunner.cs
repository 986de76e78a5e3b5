using SkiaSharp;
using Microsoft.ML.OnnxRuntime;
using RapidOcrNet;

namespace Screenshot.App.Text;

internal sealed record OcrLanguageLineCandidate(
    SKRectI Bounds,
    IReadOnlyList<int> PrimaryIndices,
    int InkGroups);

internal sealed record OcrLanguageLineReading(
    OcrLanguageLineCandidate Candidate,
    TextLine Reading,
    OcrLanguageScript Script);

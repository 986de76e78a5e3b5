/*
 * Sorts toolbar feature ids into categories and keeps toolbar orders grouped by category. A move
 * can therefore place an item only within its own category's block. The string overloads use each
 * value itself as the feature id.
 */
namespace TalteNor.Core.SettingsPresentation;

public static class ToolbarFeatureLayout
{
    public static ToolbarFeatureCategory Category(string featureId) =>
        featureId switch
        {
            "Shape" or "Emoji" or "Arrow" or "Brush" or "Brace" or "DoubleArrow" or "Highlighter" or "Number" or "Eraser" or "Mosaic" or "Line" or "Text" => ToolbarFeatureCategory.Annotation,
            "Translation" or "AspectRatio" or "Save" or "VideoRecording" or "ScrollCapture" or "RecognizeText" or "ImageQuestion" or "QrRecognition" or "TextRecognition" or "CopyTable" or "Watermark" or "Formula" or "Markdown" or "PinImage" or "MarkdownRecognition" or "CopyRecognizedText" or "PrivacyRedaction" => ToolbarFeatureCategory.Action,
            "UndoRedo" => ToolbarFeatureCategory.History,
            _ => ToolbarFeatureCategory.Unknown
        };

    /// <summary>
    /// Drops duplicates, then sorts by the category's enum value. OrderBy is stable, so items in
    /// one category keep their relative order, and unknown ids group under Unknown.
    /// </summary>
    public static T[] NormalizeOrder<T>(IEnumerable<T> order, Func<T, string> featureId) =>
        order.Distinct().OrderBy(value => Category(featureId(value))).ToArray();

    public static string[] NormalizeOrder(IEnumerable<string> order) =>
        NormalizeOrder(order, value => value);

    public static T[] MoveWithinCategory<T>(
        IEnumerable<T> order,
        T source,
        int proposedIndex,
        Func<T, string> featureId)
    {
        var normalized = NormalizeOrder(order, featureId).ToList();
        if (!normalized.Remove(source))
        {
            return normalized.ToArray();
        }

        var category = Category(featureId(source));
        // The normalized order keeps each category contiguous, so the block spans first to
        // afterLast. With [A1, A2, B1, B2], where A sorts before B, moving B2 to 0 leaves [A1, A2,
        // B1] with first 2. The index 0 clamps to 2, giving [A1, A2, B2, B1].
        var first = normalized.Count(value => Category(featureId(value)) < category);
        var afterLast = first + normalized.Count(value => Category(featureId(value)) == category);
        normalized.Insert(Math.Clamp(proposedIndex, first, afterLast), source);
        return normalized.ToArray();
    }

    public static string[] MoveWithinCategory(
        IEnumerable<string> order,
        string source,
        int proposedIndex) =>
        MoveWithinCategory(order, source, proposedIndex, value => value);
}

/*
 * Holds width limits and opacity for annotation ink strokes.
 */
namespace TalteNor.Core;

/// <summary>Pure stroke geometry for annotation editors.</summary>
public static class AnnotationInk
{
    public const double HighlighterOpacity = .35;
    public const double HighlighterWidth = 12;
    public const double HighlighterMaximumWidth = 160;

    /// <summary>
    /// Highlighter takes precedence over eraser: 160, else 80 for an eraser, else 24.
    /// </summary>
    public static double MaximumWidth(bool highlighter, bool eraser = false) =>
        highlighter ? HighlighterMaximumWidth : (eraser ? 80 : 24);

    /// <summary>
    /// Scales alpha by 0.35 and rounds, so 255 becomes 89.
    /// </summary>
    public static byte HighlighterAlpha(byte alpha) =>
        (byte)Math.Round(alpha * HighlighterOpacity);
}

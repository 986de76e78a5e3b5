/*
 * Immutable records that describe icon drawings: points, paint settings, path commands holding
 * point lists, and shapes that each carry a paint.
 */
namespace TalteNor.Core.ClipboardIcons;

public readonly record struct ClipboardSvgPoint(double X, double Y);

public sealed record ClipboardSvgPaint(string Fill, string Stroke, double StrokeWidth);

public sealed record ClipboardSvgPathCommand(
    ClipboardSvgPathCommandKind Kind,
    IReadOnlyList<ClipboardSvgPoint> Points);

public abstract record ClipboardSvgShape(ClipboardSvgPaint Paint);

/// <summary>
/// Passes its Paint up to ClipboardSvgShape, so code holding any shape can read the paint without
/// knowing it is a rectangle.
/// </summary>
public sealed record ClipboardSvgRect(
    double X,
    double Y,
    double Width,
    double Height,
    double Radius,
    ClipboardSvgPaint Paint)
    : ClipboardSvgShape(Paint);

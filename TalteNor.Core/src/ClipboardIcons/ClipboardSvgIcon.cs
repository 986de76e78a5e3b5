/*
 * Immutable records describe an icon by name, source, width, height and shapes; circles, polylines
 * and paths each pass their paint to the ClipboardSvgShape base.
 */
using System.Collections.Generic;

namespace TalteNor.Core.ClipboardIcons;

/// <summary>
/// Record equality compares Shapes by list reference, so icons holding separate but equal shape
/// lists are unequal.
/// </summary>
public sealed record ClipboardSvgIcon(
    string Name,
    string Source,
    double Width,
    double Height,
    IReadOnlyList<ClipboardSvgShape> Shapes);

public sealed record ClipboardSvgCircle(
    double Cx,
    double Cy,
    double Radius,
    ClipboardSvgPaint Paint) : ClipboardSvgShape(Paint);

public sealed record ClipboardSvgPolyline(
    IReadOnlyList<ClipboardSvgPoint> Points,
    ClipboardSvgPaint Paint) : ClipboardSvgShape(Paint);

public sealed record ClipboardSvgPath(
    IReadOnlyList<ClipboardSvgPathCommand> Commands,
    ClipboardSvgPaint Paint) : ClipboardSvgShape(Paint);

/*
 * Builds a curly-brace centerline between two points. It lays the shape out in a local frame whose
 * x axis runs from start to end and whose y axis is perpendicular, then rotates and shifts every
 * point into place. The local Cubic function appends samples that continue from the last point
 * added, so the segments must be added in this order.
 */
namespace TalteNor.Core;

public readonly record struct AnnotationPoint(double X, double Y);

/// <summary>Create the editable two-handle brace centerline.</summary>
public static class AnnotationBraceGeometry
{
    public static AnnotationPoint[] Create(
        double startX, double startY, double endX, double endY, double strokeWidth)
    {
        if (!double.IsFinite(startX) || !double.IsFinite(startY) ||
            !double.IsFinite(endX) || !double.IsFinite(endY) || !double.IsFinite(strokeWidth))
            return [];
        double dx = endX - startX;
        double dy = endY - startY;
        double length = Math.Sqrt(dx * dx + dy * dy);
        // Segments shorter than two units return an empty array, as non-finite inputs do.
        if (length < 2) return [];
        // half is the tip height: stroke width times three, clamped to 8..24, then capped at a
        // quarter of the length. For example, width 2 and length 200 give half 8, shoulder 10 and
        // y 4.4.
        double half = Math.Min(Math.Clamp(strokeWidth * 3, 8, 24), length / 4);
        double shoulder = Math.Min(half * 1.25, length / 4);
        double y = half * .55;
        var local = new List<AnnotationPoint>(37) { new(0, 0) };
        Cubic(new(0, y), new(shoulder * .35, y), new(shoulder, y));
        local.Add(new(length / 2 - shoulder, y));
        // Rises from the flat run to the tip at (length/2, half), and the next cubic drops back to
        // the flat run.
        Cubic(new(length / 2 - shoulder * .25, y), new(length / 2, y), new(length / 2, half));
        Cubic(new(length / 2, y), new(length / 2 + shoulder * .25, y), new(length / 2 + shoulder, y));
        local.Add(new(length - shoulder, y));
        Cubic(new(length - shoulder * .35, y), new(length, y), new(length, 0));
        double ux = dx / length;
        double uy = dy / length;
        // A local (px, py) maps to start + px·(ux, uy) + py·(uy, −ux). For a left-to-right
        // segment, positive local y therefore moves toward smaller Y.
        return local.Select(point => new AnnotationPoint(
            startX + point.X * ux + point.Y * uy,
            startY + point.X * uy - point.Y * ux)).ToArray();

        // Samples t = 1/8 through 8/8 and skips t = 0, because the start point is already the
        // list's last entry. The final sample lands exactly on end.
        void Cubic(AnnotationPoint a, AnnotationPoint b, AnnotationPoint end)
        {
            var start = local[^1];
            for (int i = 1; i <= 8; i++)
            {
                double t = i / 8d, mt = 1 - t;
                local.Add(new AnnotationPoint(
                    mt * mt * mt * start.X + 3 * mt * mt * t * a.X +
                    3 * mt * t * t * b.X + t * t * t * end.X,
                    mt * mt * mt * start.Y + 3 * mt * mt * t * a.Y +
                    3 * mt * t * t * b.Y + t * t * t * end.Y));
            }
        }
    }
}

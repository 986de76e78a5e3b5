using Screenshot.Native.Geometry;

namespace Screenshot.Native.Drawing;

/// <summary>
/// Represents the converted, parametric form (center-parameterized
/// form) of an elliptical arc (<see cref="VectorSegmentKind.Arc"/>).
/// </summary>
/// <param name="Center">The center of the detected SVG ellipse.</param>
/// <param name="RadiusX">The X radius of the ellipse.</param>
/// <param name="RadiusY">The Y radius of the ellipse.</param>
/// <param name="RotationRadians">The rotation/tilt of the ellipse, in radians.</param>
/// <param name="StartRadians">
/// The starting angle along the ellipse, in radians.
/// </param>
/// <param name="SweepRadians">The sweeping angle along the ellipse, in radians.</param>
/// <remarks>
/// <para>
/// SVG represents an elliptical arc using a start point, an end point, radii and flags
/// (<see cref="VectorSegmentKind.Arc"/>). Drawing APIs are usually easier to use with
/// the "center" parameterized form, which describes the ellipse's center, radii and rotation,
/// and the start angle and sweep angle along the ellipse.
/// </para>
/// <para>
/// This type represents the latter form. Refer to
/// <see cref="EllipticalArc.FromEndpoints(ImagePoint, VectorSegment)"/> for the conversion
/// itself, and to <see cref="EllipticalArc.At(CenterArc, double)"/> for how to sample
/// specific points on this arc.
/// </para>
/// </remarks>
internal readonly record struct CenterArc(
    ImagePoint Center,
    double RadiusX,
    double RadiusY,
    double RotationRadians,
    double StartRadians,
    double SweepRadians);

/// <summary>
/// Provides a static logic helper class, responsible for converting elliptical arcs from
/// <see cref="VectorSegmentKind.Arc"/> into center-parameterized form, which represents
/// the arc's center, radii and rotation along with the start angle and sweep angle along the arc.
/// </summary>
internal static class EllipticalArc
{
    /// <summary>
    /// Converts an elliptical arc segment, specifically an instance of
    /// <see cref="VectorSegmentKind.Arc"/> represented in endpoint parameterized form,
    /// to center parameterized form (<see cref="CenterArc"/>).
    /// </summary>
    /// <param name="from">The starting point of the arc.</param>
    /// <param name="arc">
    /// The segment representing the arc, specifically an instance of
    /// <see cref="VectorSegmentKind.Arc"/>.
    /// </param>
    /// <returns>
    /// The converted ellipse and the start and sweep angles along it, or <c>null</c> if the
    /// arc is degenerate (a single point, or a zero-sized ellipse).
    /// </returns>
    /// <remarks>
    /// <para>
    /// This implements the endpoint-to-center parameterization used by SVG 1.1: F.6.5 "Conversion
    /// from endpoint to center parameterization". If the declared radii are too small to span
    /// between the arc's endpoints, the radii are scaled up just enough so the arc can be formed
    /// (SVG 1.1: F.6.6, correction of out-of-range radii).
    /// </para>
    /// <para>
    /// When the arc's sweep flag is not set, the sweep angle is negative.
    /// Otherwise, the sweep angle is positive. This matches how the
    /// sweep flag is defined by SVG.
    /// </para>
    /// </remarks>
    internal static CenterArc? FromEndpoints(ImagePoint from, VectorSegment arc)
    {
        // Negative radii are treated as their absolute values, as SVG specifies; the sign carries
        // no meaning here.
        var rx = Math.Abs(arc.RadiusX);
        var ry = Math.Abs(arc.RadiusY);

        // A single point or zero-sized ellipse cannot be converted.
        if (from == arc.End || rx == 0 || ry == 0)
        {
            return null;
        }

        // The rotation of the ellipse, in radians.
        var phi = arc.Rotation % 360 * Math.PI / 180;
        var cosPhi = Math.Cos(phi);
        var sinPhi = Math.Sin(phi);

        // The vector from the end point to the starting point, expressed in the
        // ellipse's own coordinate system (i.e. de-rotated by phi).
        var halfX = (from.X - arc.End.X) / 2;
        var halfY = (from.Y - arc.End.Y) / 2;

        var primedX = (cosPhi * halfX) + (sinPhi * halfY);
        var primedY = (-sinPhi * halfX) + (cosPhi * halfY);

        // Correct out-of-range radii when they cannot span across the endpoints.
        // SVG 1.1: F.6.6 - correction of out-of-range radii, applied up to once.
        var lambda = ((primedX * primedX) / (rx * rx)) + ((primedY * primedY) / (ry * ry));
        if (lambda > 1)
        {
            // Scaling both radii by sqrt(lambda) keeps their ratio and makes lambda exactly 1. For
            // example, rx = ry = 1 with endpoints 4 apart gives primedX = 2 and lambda = 4, so
            // both radii become 2 and the arc is a half ellipse.
            var scale = Math.Sqrt(lambda);
            rx *= scale;
            ry *= scale;
        }

        // The magnitude of the displacement of the ellipse's center off the midpoint
        // of the arc's endpoints. Clamped against any floating point round-off.
        var normalizer = ((rx * rx * primedY * primedY) + (ry * ry * primedX * primedX));
        // normalizer is zero only when primedX and primedY are both zero, which the early return
        // rules out because the endpoints differ. When lambda was scaled to exactly 1 the
        // numerator is near zero, so round-off could make it slightly negative; the clamp yields a
        // center at the midpoint instead of NaN.
        var magnitude = Math.Sqrt(Math.Max(0, ((rx * rx * ry * ry) - normalizer) / normalizer));

        // Determines which of the two possible mirrored solutions to follow,
        // based on the large-arc and sweep flags of the segment.
        var sign = arc.LargeArc == arc.Sweep ? -1 : 1;
        var signedMagnitude = sign * magnitude;

        var doublePrimedX = signedMagnitude * (rx * primedY / ry);
        var doublePrimedY = signedMagnitude * (-ry * primedX / rx);

        // Maps the center found back into the coordinate system of the given ellipse.
        var center = new ImagePoint(
            (cosPhi * doublePrimedX) - (sinPhi * doublePrimedY) + ((from.X + arc.End.X) / 2),
            (sinPhi * doublePrimedX) + (cosPhi * doublePrimedY) + ((from.Y + arc.End.Y) / 2));

        // The starting angle along the ellipse.
        var startVectorX = (primedX - doublePrimedX) / rx;
        var startVectorY = (primedY - doublePrimedY) / ry;

        // Atan2 yields a start angle in the range -pi to pi, measured in the unrotated ellipse
        // frame scaled to a unit circle.
        var start = Math.Atan2(startVectorY, startVectorX);

        // The signed sweep angle, calculated relative to the starting angle.
        var endVectorX = (-primedX - doublePrimedX) / rx;
        var endVectorY = (-primedY - doublePrimedY) / ry;

        // The cross and dot products of the two unit vectors give the signed angle between them,
        // in the range -pi to pi, before the flag adjustment below.
        var sweep = Math.Atan2(
            (startVectorX * endVectorY) - (startVectorY * endVectorX),
            (startVectorX * endVectorX) + (startVectorY * endVectorY));

        // Adjusts the sign of the sweep angle so it always ends up in the
        // range specified by the sweep flag of the segment.
        if (!arc.Sweep && sweep > 0)
        {
            // With the sweep flag clear, a positive angle is turned into the equivalent negative
            // one, so sweep ends in the range -2pi to 0.
            sweep -= (2 * Math.PI);
        }
        else if (arc.Sweep && sweep < 0)
        {
            // With the sweep flag set, the result ends in the range 0 to 2pi.
            sweep += (2 * Math.PI);
        }

        // The returned radii are the corrected ones, so they can be larger than the segment's
        // declared radii.
        return new CenterArc(center, rx, ry, phi, start, sweep);
    }

    /// <summary>
    /// Returns the point on the arc's ellipse at the given angle.
    /// </summary>
    /// <param name="arc">The arc to sample the point from.</param>
    /// <param name="angle">The angle along the ellipse, in radians.</param>
    /// <returns>The image point on the ellipse at the given angle.</returns>
    internal static ImagePoint At(CenterArc arc, double angle)
    {
        // This applies the parametric point (rx cos a, ry sin a), rotates it by RotationRadians,
        // then translates it to Center. The angle is measured in the ellipse's own frame, not as a
        // screen angle from the center.
        var x = arc.Center.X + (arc.RadiusX * Math.Cos(angle) * Math.Cos(arc.RotationRadians)) - (arc.RadiusY * Math.Sin(angle) * Math.Sin(arc.RotationRadians));
        var y = arc.Center.Y + (arc.RadiusX * Math.Cos(angle) * Math.Sin(arc.RotationRadians)) + (arc.RadiusY * Math.Sin(angle) * Math.Cos(arc.RotationRadians));

        return new ImagePoint(x, y);
    }
}

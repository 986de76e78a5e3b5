/*
 * Tests NativeVectorPath.Parse, which reads SVG-style path data into figures of absolute segments,
 * and EllipticalArc, which turns an arc given by its endpoints into center form that At can
 * evaluate by angle. Parse rejects relative commands, unsupported ones and bad numbers with
 * FormatException, and FromEndpoints returns null for arcs it cannot build.
 */
using Screenshot.Native.Drawing;
using Screenshot.Native.Geometry;

namespace TalteNor.Tests;

public sealed class VectorPathTests
{
    [Fact]
    public void Parse_ReadsEveryCommandIntoFigures()
    {
        // H5 keeps y 4 and V6 keeps x 5. S reflects the previous control (9,10) through the
        // current point (11,12) to get (13,14). The arc reads -.5 and +1e1 as (-0.5, 10) with
        // flags 1 and 0. Z closes the first figure, and the trailing M7 7 makes an empty third
        // figure.
        var figures = NativeVectorPath.Parse("M1,2 L3 4 H5 V6 C7 8 9 10 11 12 S20,,21 22 23 A5 6 30 1 0 -.5 +1e1 Z\nM0 0 L10 10 S6 4 20 20 M7 7").Figures;
        Assert.Equal(3, figures.Count);
        Assert.True(figures[0].Closed);
        Assert.False(figures[1].Closed || figures[2].Closed);
        Assert.Equal(new ImagePoint(1, 2), figures[0].Start);
        Assert.Empty(figures[2].Segments);
        Assert.Equal(
        [
            new(VectorSegmentKind.Line, new(3, 4)),
            new(VectorSegmentKind.Line, new(5, 4)),
            new(VectorSegmentKind.Line, new(5, 6)),
            new(VectorSegmentKind.Cubic, new(11, 12), new(7, 8), new(9, 10)),
            new(VectorSegmentKind.Cubic, new(22, 23), new(13, 14), new(20, 21)),
            new VectorSegment(VectorSegmentKind.Arc, new(-0.5, 10), RadiusX: 5, RadiusY: 6, Rotation: 30, LargeArc: true, Sweep: false),
        ], figures[0].Segments);
        // In the second figure S follows a line, not a cubic, so its first control is the current
        // point (10,10).
        Assert.Equal(new ImagePoint(10, 10), figures[1].Segments[1].Control1);
        Assert.Empty(NativeVectorPath.Parse(" \n ").Figures);
    }

    [Theory]
    [InlineData("L1 1")]
    [InlineData("M0 0 Z L1 1")]
    [InlineData("M0 0 l1 1")]
    [InlineData("M0 0 Q1 1 2 2")]
    [InlineData("M0 0 L1 1 2 2")]
    [InlineData("M0 0 L1")]
    [InlineData("M1.2.3 4")]
    [InlineData("M- 4")]
    [InlineData("M1e999 0")]
    [InlineData("M0 0 A1 1 0 2 0 3 3")]
    public void Parse_RejectsMalformedData(string data) =>
        Assert.Throws<FormatException>(() => NativeVectorPath.Parse(data));

    [Theory]
    [InlineData(0, 0, 10, 0, 5, 5, 0, false, true)]
    [InlineData(0, 0, 10, 4, 8, 5, 30, true, true)]
    [InlineData(3, 7, -4, 2, 6, 9, -45, true, false)]
    [InlineData(3, 7, -4, 2, -6, 9, 400, false, false)]
    public void Arc_StartsAndEndsAtItsEndpoints(double x0, double y0, double x1, double y1, double rx, double ry,
        double rotation, bool large, bool sweep)
    {
        var arc = EllipticalArc.FromEndpoints(new(x0, y0),
            new(VectorSegmentKind.Arc, new(x1, y1), RadiusX: rx, RadiusY: ry, Rotation: rotation, LargeArc: large, Sweep: sweep))!.Value;
        AssertNear(new(x0, y0), EllipticalArc.At(arc, arc.StartRadians));
        AssertNear(new(x1, y1), EllipticalArc.At(arc, arc.StartRadians + arc.SweepRadians));
        // The sweep sign follows the sweep flag, and the large-arc flag means the sweep exceeds
        // pi.
        Assert.Equal(sweep, arc.SweepRadians > 0);
        Assert.Equal(large, Math.Abs(arc.SweepRadians) > Math.PI);
    }

    [Fact]
    public void Arc_ScalesSmallRadiiAndRejectsDegenerateArcs()
    {
        // A radius of 1 cannot span a chord of 4, so the radii scale up to 2, half the chord, with
        // the center at the midpoint (2,0) and a sweep of pi; halfway along, the arc is at (2,-2).
        var arc = EllipticalArc.FromEndpoints(new(0, 0), new(VectorSegmentKind.Arc, new(4, 0), RadiusX: 1, RadiusY: 1, Sweep: true))!.Value;
        Assert.Equal(2, arc.RadiusX, 9);
        Assert.Equal(2, arc.RadiusY, 9);
        AssertNear(new(2, 0), arc.Center);
        Assert.Equal(Math.PI, arc.SweepRadians, 9);
        AssertNear(new(2, -2), EllipticalArc.At(arc, arc.StartRadians + arc.SweepRadians / 2));
        // Coinciding endpoints or a zero radius give null instead of an arc.
        foreach (var (end, rx, ry) in new[] { (0.0, 5.0, 5.0), (4, 0, 5), (4, 5, 0) })
            Assert.Null(EllipticalArc.FromEndpoints(new(0, 0), new(VectorSegmentKind.Arc, new(end, 0), RadiusX: rx, RadiusY: ry)));
    }

    /// <summary>
    /// Compares each coordinate to 9 decimal places so floating-point rounding from the
    /// trigonometry does not fail the tests.
    /// </summary>
    private static void AssertNear(ImagePoint expected, ImagePoint actual)
    {
        Assert.Equal(expected.X, actual.X, 9);
        Assert.Equal(expected.Y, actual.Y, 9);
    }
}

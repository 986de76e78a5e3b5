/*
 * Tests the capture helpers one at a time on small synthetic images whose expected results can be
 * traced by hand. The areas covered are annotation brace geometry and ink widths, barcode bounds,
 * frame-change gating, scroll-capture placement and fixed regions, mosaic, model residency, the
 * rotation dial and rounded-corner masks. Image, Noise and Pixel write and read pixels as B, G, R,
 * A bytes in row-major order, so pixel (x, y) always starts at (y * width + x) * 4. Noise is
 * seeded, so the scroll tests can rebuild the same page several times and cut viewports of it at
 * chosen offsets.
 */
using TalteNor.Core;

namespace TalteNor.Tests;

public sealed class CaptureTests
{
    /// <summary>
    /// Calls colour once per pixel in row-major order and stores the tuple as B, G, R, with alpha
    /// fixed at 255. Noise depends on that call order to draw its random values in a repeatable
    /// way.
    /// </summary>
    private static PixelImage Image(int width, int height, Func<int, int, (int B, int G, int R)> colour)
    {
        var image = new PixelImage(width, height);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                var (b, g, r) = colour(x, y);
                image.Pixels[(y * width + x) * 4] = (byte)b; image.Pixels[(y * width + x) * 4 + 1] = (byte)g;
                image.Pixels[(y * width + x) * 4 + 2] = (byte)r; image.Pixels[(y * width + x) * 4 + 3] = 255;
            }
        return image;
    }

    /// <summary>
    /// The seed fixes the sequence, so equal seeds and sizes give byte-identical images. Different
    /// seeds are what make a page, header or footer unrelated in the scroll tests.
    /// </summary>
    private static PixelImage Noise(int width, int height, int seed)
    {
        var random = new Random(seed);
        return Image(width, height, (_, _) => (random.Next(256), random.Next(256), random.Next(256)));
    }

    /// <summary>
    /// Copies the four B, G, R, A bytes of pixel (x, y) so they can be compared with plain array
    /// equality.
    /// </summary>
    private static byte[] Pixel(PixelImage image, int x, int y) => image.Pixels.AsSpan((y * image.Width + x) * 4, 4).ToArray();

    [Fact]
    public void BraceRunsFromStartToEndAndBulgesToOneSide()
    {
        // For the span (0,0) to (100,0), every point stays within x 0..100 and at or above y 0,
        // and the furthest point is the midpoint (50, -8). Swapping start and end moves the bulge
        // to positive y. Endpoints about 1.4 apart, a NaN coordinate or an infinite last argument
        // give an empty list rather than an exception.
        var points = AnnotationBraceGeometry.Create(0, 0, 100, 0, 2);
        Assert.Equal(new AnnotationPoint(0, 0), points[0]);
        Assert.Equal(100, points[^1].X, 6); Assert.Equal(0, points[^1].Y, 6);
        Assert.All(points, p => Assert.True(p.Y <= 1e-9 && p.X >= -1e-9 && p.X <= 100 + 1e-9));
        var tip = points.MinBy(p => p.Y);
        Assert.Equal(50, tip.X, 6); Assert.Equal(-8, tip.Y, 6);
        var reversed = AnnotationBraceGeometry.Create(100, 0, 0, 0, 2);
        Assert.Equal(8, reversed.Max(p => p.Y), 6);
        Assert.Empty(AnnotationBraceGeometry.Create(0, 0, 1, 1, 2));
        Assert.Empty(AnnotationBraceGeometry.Create(0, double.NaN, 100, 0, 2));
        Assert.Empty(AnnotationBraceGeometry.Create(0, 0, 100, 0, double.PositiveInfinity));
    }

    [Fact]
    public void InkWidthsAndHighlighterAlpha()
    {
        // A first argument of true gives 160, false with the second argument true gives 80, and
        // neither gives 24.
        Assert.Equal(160, AnnotationInk.MaximumWidth(true));
        Assert.Equal(80, AnnotationInk.MaximumWidth(false, true));
        Assert.Equal(24, AnnotationInk.MaximumWidth(false));
        Assert.Equal(89, AnnotationInk.HighlighterAlpha(255));
        Assert.Equal(35, AnnotationInk.HighlighterAlpha(100));
    }

    [Fact]
    public void LinearBarcodeGrowsAcrossTheBarsAndOtherPointsGiveTheirBounds()
    {
        int width = 100, height = 60;
        // Builds a 100 x 60 grey buffer with one byte per pixel and a barcode in rows 10..49 and
        // columns 20..79. The test x / 3 % 2 == 0 makes dark bars three columns wide between white
        // gaps, and columns 20 and 79 both fall inside dark bars, so the bars span exactly 60
        // columns.
        var gray = new byte[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                gray[y * width + x] = y >= 10 && y < 50 && x >= 20 && x < 80 && x / 3 % 2 == 0 ? (byte)0 : (byte)255;
        // Two points on row 30, at the first and the last bar, grow across the whole barcode to 60
        // x 40 from (20, 10) when the flag is true.
        Assert.Equal(new BarcodeBounds(20, 10, 60, 40), BarcodeRegionGeometry.Find(gray, width, height, [new(20, 30), new(79, 30)], true));
        // With the flag false the result is the points' own box, rounded outwards and including
        // the last pixel. x runs 10..40.2, so columns 10..41 and width 32; y runs 5..50, so height
        // 46.
        Assert.Equal(new BarcodeBounds(10, 5, 32, 46), BarcodeRegionGeometry.Find(gray, width, height, [new(10, 5), new(40.2, 20), new(25, 50)], false));
        // A NaN coordinate falls back to the full 100 x 60 frame.
        Assert.Equal(new BarcodeBounds(0, 0, width, height), BarcodeRegionGeometry.Find(gray, width, height, [new(double.NaN, 3)], true));
        // A height of 59 no longer matches the 6000-byte buffer, and the call throws; the point
        // list is also empty here.
        Assert.Throws<ArgumentException>(() => BarcodeRegionGeometry.Find(gray, width, 59, [], true));
    }

    [Fact]
    public void UiDetectionSettingsAreNormalised()
    {
        // An undefined mode value 7 falls back to Windows, and margins are clamped into 0..32.
        Assert.Equal(CaptureUiDetectionMode.Windows, CaptureUiDetection.Normalize((CaptureUiDetectionMode)7));
        Assert.Equal(new[] { 0, 5, 32 }, new[] { -3, 5, 40 }.Select(CaptureUiDetection.NormalizeMargin));
    }

    [Fact]
    public void FrameGateReportsChangesAgainstTheAcceptedFrame()
    {
        // HasChanged compares a frame with the accepted frame and keeps it as pending,
        // AcceptPending promotes that pending frame, and Accept sets the accepted frame directly.
        // The very first frame counts as changed because nothing has been accepted yet.
        using var gate = new CapturedFrameGate();
        var first = Noise(20, 10, 1);
        Assert.True(gate.HasChanged(first));
        gate.AcceptPending();
        Assert.False(gate.HasChanged(first.Clone()));
        // Flipping the lowest bit of a single byte is enough to count as a change.
        var second = first.Clone(); second.Pixels[17] ^= 1;
        Assert.True(gate.HasChanged(second));
        Assert.False(gate.HasChanged(first)); // the pending frame is only a candidate
        gate.Accept(second);
        Assert.False(gate.HasChanged(second));
        // The same bytes with width and height swapped still count as changed, so the dimensions
        // take part in the comparison.
        var reshaped = new PixelImage(10, 20); second.Pixels.CopyTo(reshaped.Pixels, 0);
        Assert.True(gate.HasChanged(reshaped));
    }

    [Fact]
    public void BlankMotionNeedsInputAndOneFlatColourBetweenTheFixedRows()
    {
        using var gate = new CapturedFrameGate();
        // A 100 x 40 frame whose top five and bottom five rows vary across x, while rows 5..34 are
        // one flat colour.
        var frame = Image(100, 40, (x, y) => y < 5 || y >= 35 ? (x * 2, y, 0) : (50, 60, 70));
        // No frame has been seen yet, so the answer is false even with the first argument true.
        Assert.False(gate.ShouldRetainBlankMotion(true, 5, 5));
        gate.HasChanged(frame);
        // With five fixed rows at top and bottom, only the flat middle is checked and the motion
        // is kept. A false first argument refuses it, and so do 0 top rows, which leave the
        // varying rows in view. So does 20 + 20 rows, which covers all 40 rows.
        Assert.True(gate.ShouldRetainBlankMotion(true, 5, 5));
        Assert.False(gate.ShouldRetainBlankMotion(false, 5, 5));
        Assert.False(gate.ShouldRetainBlankMotion(true, 0, 5));
        Assert.False(gate.ShouldRetainBlankMotion(true, 20, 20));
        frame.Pixels[(20 * 100 + 95) * 4] = 0; // inside the ignored right margin
        gate.HasChanged(frame);
        Assert.True(gate.ShouldRetainBlankMotion(true, 5, 5));
        // A change at column 50 breaks the single flat colour, and the motion is refused again.
        // Each check uses the frame most recently passed to HasChanged.
        frame.Pixels[(20 * 100 + 50) * 4] = 0;
        gate.HasChanged(frame);
        Assert.False(gate.ShouldRetainBlankMotion(true, 5, 5));
    }

    // A viewport of 200 rows over one tall page: a fixed 20-row header, 164 body rows from the page at offset, a fixed 16-row footer.
    private static PixelImage Viewport(PixelImage page, PixelImage header, PixelImage footer, int offset)
    {
        var frame = new PixelImage(page.Width, 200);
        // 20 header rows, 164 body rows from the page's row offset, and 16 footer rows together
        // fill all 200 rows of the viewport.
        header.BlitRowsTo(frame, 0, 20, 0, 0);
        page.BlitRowsTo(frame, offset, 164, 20, 0);
        footer.BlitRowsTo(frame, 0, 16, 184, 0);
        return frame;
    }

    [Fact]
    public void ExtractRecordsTrueOffsetsWhileScrollingDownAndBackUp()
    {
        PixelImage page = Noise(96, 400, 2), header = Noise(96, 20, 3), footer = Noise(96, 16, 4);
        // Built with the header height 20 and body height 164. Extract returns only the body, so
        // content row 0 is page row offset, and it tags the result with a position whose Rows is
        // that offset and whose Session object is shared by every frame from one context.
        using var context = new ScrollCaptureContext(20, 164);
        using var other = new ScrollCaptureContext(20, 164);
        // The offsets scroll down to 160 and back up to 30, so the context must place frames in
        // both directions, not just add up forward moves.
        int[] offsets = [0, 40, 100, 160, 100, 30];
        var read = new List<int?>();
        object? session = null;
        foreach (int offset in offsets)
        {
            var content = context.Extract(Viewport(page, header, footer, offset));
            Assert.Equal(Pixel(page, 5, offset), Pixel(content, 5, 0));
            var position = ScrollCapturePosition.Read(content)!;
            session ??= position.Session;
            Assert.Same(session, position.Session);
            read.Add(position.Rows);
        }
        Assert.Equal(offsets.Select(o => (int?)o), read);
        // A frame that matches nothing gets no rows; the next one is still placed against the last placed frame.
        Assert.Null(ScrollCapturePosition.Read(context.Extract(Viewport(Noise(96, 400, 9), header, footer, 0)))!.Rows);
        // This frame is placed against the frame at 30 rather than the unmatched one, so the
        // 60-row shift gives 90.
        Assert.Equal(90, ScrollCapturePosition.Read(context.Extract(Viewport(page, header, footer, 90)))!.Rows);
        // A second context starts its own session object.
        Assert.NotSame(session, ScrollCapturePosition.Read(other.Extract(Viewport(page, header, footer, 0)))!.Session);
        // A plain image that never went through Extract carries no position.
        Assert.Null(ScrollCapturePosition.Read(page));
    }

    [Fact]
    public void FixedRegionsCropAndWrapABody()
    {
        // A 40 x 100 frame: rows 0..9 in a header colour, rows 94..99 in a footer colour, and a
        // body whose pixels encode their own x and y, so any row or column mix-up shows.
        var initial = Image(40, 100, (x, y) => y < 10 ? (10, 20, 30) : y >= 94 ? (200, 210, 220) : (x, y, 0));
        // For even i, pixel i + 1 is an odd column because rows are 40 wide. Clearing its four
        // bytes leaves every odd header column transparent black.
        for (int i = 0; i < 10 * 40; i += 2) initial.Pixels.AsSpan(i * 4 + 4, 4).Clear(); // transparent odd header columns
        var regions = new ScrollCaptureFixedRegions(initial, 10, 6);
        using var context = new ScrollCaptureContext(0, 100);
        var positioned = context.Extract(initial);
        // With 10 header rows and 6 footer rows, 100 - 10 - 6 = 84 body rows remain: content row 0
        // is frame row 10 and content row 83 is frame row 93.
        var content = regions.CropContent(positioned);
        Assert.Equal(84, content.Height);
        Assert.Equal(Pixel(initial, 7, 10), Pixel(content, 7, 0));
        Assert.Equal(Pixel(initial, 7, 93), Pixel(content, 7, 83));
        // Cropping keeps the same position object rather than dropping it.
        Assert.Same(ScrollCapturePosition.Read(positioned), ScrollCapturePosition.Read(content));

        // Wrapping the cropped body puts the stored header and footer back and reproduces the
        // original bytes exactly.
        var wrapped = regions.Wrap(content);
        Assert.Equal(initial.Pixels, wrapped.Pixels);
        // Halving the width to 20 shrinks the header and footer with it, from 10 and 6 rows to 5
        // and 3, so a 30-row body gives a height of 38.
        var narrow = regions.Wrap(Image(20, 30, (_, _) => (1, 2, 3)));
        Assert.Equal((20, 5 + 30 + 3), (narrow.Width, narrow.Height));
        // The header pixel ends up half transparent, with alpha 128, yet keeps the opaque colour
        // (10, 20, 30).
        Assert.Equal(new byte[] { 10, 20, 30, 128 }, Pixel(narrow, 19, 4)); // transparent pixels do not darken the colour
        Assert.Equal(new byte[] { 1, 2, 3, 255 }, Pixel(narrow, 0, 5));
        Assert.Equal(new byte[] { 200, 210, 220, 255 }, Pixel(narrow, 0, 37));
    }

    [Fact]
    public void DecimationPicksTheMiddleFrame()
    {
        // Five and four frames both pick index 2, and two frames are refused.
        Assert.Equal(2, ScrollFrameSelection.SelectDecimationIndex(5));
        Assert.Equal(2, ScrollFrameSelection.SelectDecimationIndex(4));
        Assert.Throws<ArgumentOutOfRangeException>(() => ScrollFrameSelection.SelectDecimationIndex(2));
    }

    [Fact]
    public void ManualFramesLocateShiftsAndFixedRegions()
    {
        PixelImage page = Noise(96, 400, 5), header = Noise(96, 20, 6), footer = Noise(96, 16, 7);
        // Three viewports of one page at offsets 50, 120 and 50, all sharing the same 20-row
        // header and 16-row footer.
        using var top = new ManualScrollFrame(Viewport(page, header, footer, 50));
        using var lower = new ManualScrollFrame(Viewport(page, header, footer, 120));
        using var same = new ManualScrollFrame(Viewport(page, header, footer, 50));
        // Frames that scrolled apart reveal the unchanged 20 top rows and 16 bottom rows.
        // Identical frames give null because nothing moved.
        Assert.Equal((20, 16), top.FindFixedRegions(lower, 48));
        Assert.Null(top.FindFixedRegions(same, 48));
        // The shift is the other frame's offset minus this one's, 120 - 50 = 70, and it is
        // negative when the receiver is the lower frame. The fixed-row counts may be passed in or
        // left out.
        Assert.Equal(70, top.Locate(lower, 48, 20, 16)!.Value.Shift);
        Assert.Equal(-70, lower.Locate(top, 48, 20, 16)!.Value.Shift);
        Assert.Equal(0, top.Locate(same, 48)!.Value.Shift);
        using var unrelated = new ManualScrollFrame(Viewport(Noise(96, 400, 8), Noise(96, 20, 10), Noise(96, 16, 11), 0));
        // A different page, header and footer gives no match. So does a 100-row frame compared
        // with a 200-row one.
        Assert.Null(top.Locate(unrelated, 48));
        // A page with only a few text lines is placed by exact overlap.
        var lines = Noise(96, 400, 15);
        // A white page in which only rows with y % 100 of 61..63 carry noise in the blue channel:
        // three-row lines, 100 rows apart.
        var sparse = Image(96, 400, (x, y) => y % 100 is > 60 and < 64 ? (lines.Pixels[(y * 96 + x) * 4], 0, 0) : (255, 255, 255));
        using var sparseTop = new ManualScrollFrame(sparse.CropRows(0, 200));
        // Rows 50..249 overlap rows 0..199 exactly at a shift of 50.
        using var sparseLower = new ManualScrollFrame(sparse.CropRows(50, 200));
        Assert.Equal(new ManualScrollFrame.Match(50, 1), sparseTop.Locate(sparseLower, 48));
        using var small = new ManualScrollFrame(Noise(96, 100, 12));
        Assert.Null(top.Locate(small, 48));
    }

    [Fact]
    public void LocateAcrossBlankUsesTheSharedBlankRows()
    {
        var blankColour = (240, 240, 240);
        var random = new Random(13);
        // textAbove has random content in rows 0..139 and the blank colour in rows 140..199. blank
        // is all that colour, and grey is a different flat colour.
        using var textAbove = new ManualScrollFrame(Image(96, 200, (_, y) => y < 140 ? (random.Next(256), random.Next(256), 0) : blankColour));
        using var blank = new ManualScrollFrame(Image(96, 200, (_, _) => blankColour));
        using var grey = new ManualScrollFrame(Image(96, 200, (_, _) => (100, 100, 100)));
        // With 20 as the third argument, the shift can run from 140, where the blank frame starts
        // at textAbove's first blank row, up to 180, which still shares 200 - 180 = 20 rows. No
        // hint gives 140, a hint of 170 is kept, and 190 is cut to 180. Asking for 61 fails,
        // because only 60 blank rows exist below the text.
        Assert.Equal(new ManualScrollFrame.Match(140, 1), textAbove.LocateAcrossBlank(blank, ScrollCaptureDirection.Down, 20, null));
        Assert.Equal(170, textAbove.LocateAcrossBlank(blank, ScrollCaptureDirection.Down, 20, 170)!.Value.Shift);
        Assert.Equal(180, textAbove.LocateAcrossBlank(blank, ScrollCaptureDirection.Down, 20, 190)!.Value.Shift);
        // Scrolling up swaps the roles and the sign of the shift.
        Assert.Equal(-140, blank.LocateAcrossBlank(textAbove, ScrollCaptureDirection.Up, 20, null)!.Value.Shift);
        Assert.Null(textAbove.LocateAcrossBlank(blank, ScrollCaptureDirection.Down, 61, null));
        // A flat colour different from the blank rows gives no match, and so does a frame with
        // text all the way down.
        Assert.Null(textAbove.LocateAcrossBlank(grey, ScrollCaptureDirection.Down, 20, null));
        Assert.Null(textAbove.LocateAcrossBlank(textAbove, ScrollCaptureDirection.Down, 20, null));
    }

    [Theory]
    [InlineData(MosaicPattern.Pixels)]
    [InlineData(MosaicPattern.Texture)]
    public void MosaicFillsMaskedPixelsFromTheBlockCentre(MosaicPattern pattern)
    {
        // Alpha bytes are set to i % 200 + 10, so pixels carry varied alpha values that must
        // survive. The mask holds one byte per pixel and marks columns 0..5 of every row.
        var source = Noise(10, 8, 14);
        for (int i = 3; i < source.Pixels.Length; i += 4) source.Pixels[i] = (byte)(i % 200 + 10);
        var original = source.Clone();
        var mask = new byte[80];
        for (int y = 0; y < 8; y++) for (int x = 0; x < 6; x++) mask[y * 10 + x] = 255;
        // With block size 4, a masked pixel takes the colour of its block's centre pixel (x / 4 *
        // 4 + 2, y / 4 * 4 + 2); for example (5, 3) copies (6, 2). Texture also adds
        // TextureVariation(x, y), clamped to 0..255, while alpha stays each pixel's own. Columns
        // 6..9 are copied unchanged, and the source itself is left unmodified.
        var result = MosaicPatternRenderer.Apply(source, mask, 4, pattern);
        Assert.Equal(original.Pixels, source.Pixels);
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 10; x++)
            {
                var pixel = Pixel(result, x, y);
                if (x >= 6) { Assert.Equal(Pixel(source, x, y), pixel); continue; }
                var centre = Pixel(source, Math.Min(x / 4 * 4 + 2, 9), y / 4 * 4 + 2);
                int offset = pattern == MosaicPattern.Texture ? MosaicPatternRenderer.TextureVariation(x, y) : 0;
                for (int c = 0; c < 3; c++) Assert.Equal(Math.Clamp(centre[c] + offset, 0, 255), pixel[c]);
                Assert.Equal(source.Pixels[(y * 10 + x) * 4 + 3], pixel[3]);
            }
        Assert.Equal(13, MosaicPatternRenderer.TextureVariation(0, 0));
        // A 79-byte mask does not cover the 80 pixels and throws. A block size of 1 throws
        // ArgumentOutOfRangeException, here with a null mask.
        Assert.Throws<ArgumentException>(() => MosaicPatternRenderer.Apply(source, new byte[79], 4, pattern));
        Assert.Throws<ArgumentOutOfRangeException>(() => MosaicPatternRenderer.Apply(source, null, 1, pattern));
    }

    [Fact]
    public void ModelResidencyPrefersSecondsAndClampsBoth()
    {
        // With no seconds, the minutes are used, at least one minute and at most 86400 seconds: 0
        // gives 60, 2 gives 120, and 5000 minutes caps at 86400. Given seconds take priority and
        // are clamped into 1..86400.
        Assert.Equal(60, ModelResidencyDuration.Resolve(null, 0));
        Assert.Equal(120, ModelResidencyDuration.Resolve(null, 2));
        Assert.Equal(86400, ModelResidencyDuration.Resolve(null, 5000));
        Assert.Equal(1, ModelResidencyDuration.Resolve(0, 30));
        Assert.Equal(86400, ModelResidencyDuration.Resolve(100000, 30));
        // Converting back rounds up to whole minutes, with at least one: 61 seconds gives 2 and 0
        // gives 1. Normalize passes null through and raises -5 to 1.
        Assert.Equal(2, ModelResidencyDuration.LegacyMinutes(61));
        Assert.Equal(1, ModelResidencyDuration.LegacyMinutes(0));
        Assert.Null(ModelResidencyDuration.Normalize(null));
        Assert.Equal(1, ModelResidencyDuration.Normalize(-5));
    }

    /// <summary>
    /// A point on a circle of radius 100: 0 degrees is straight up (negative y), and angles grow
    /// clockwise in screen coordinates where y points down.
    /// </summary>
    private static (double X, double Y) At(double degrees) => (100 * Math.Sin(degrees * Math.PI / 180), -100 * Math.Cos(degrees * Math.PI / 180));

    [Fact]
    public void RotationDialDragsSnapsToQuarterTurnsAndCancels()
    {
        var dial = new RotationDialController();
        // (3, 4) lies 5 units from the centre, inside the dead zone, so no drag starts.
        Assert.False(dial.Begin(3, 4)); // inside the dead zone
        Assert.True(dial.Begin(At(0).X, At(0).Y));
        Assert.Equal(30, dial.Update(At(30).X, At(30).Y).NormalizedAbsoluteAngle, 6);
        // At 89 degrees the angle snaps to 90 with Degrees90 alignment and stays there at 92.5. At
        // 94 it lets go and follows the pointer again, so leaving the snap takes a larger distance
        // than entering it.
        var snapped = dial.Update(At(89).X, At(89).Y);
        Assert.Equal((90.0, RotationCardinalAlignment.Degrees90, true), (snapped.NormalizedAbsoluteAngle, snapped.CardinalAlignment, snapped.IsDragging));
        Assert.Equal(90, dial.Update(At(92.5).X, At(92.5).Y).NormalizedAbsoluteAngle, 6);
        var released = dial.Update(At(94).X, At(94).Y);
        Assert.Equal((94.0, 94.0), (Math.Round(released.NormalizedAbsoluteAngle, 6), Math.Round(released.UnwrappedAngle, 6)));
        Assert.Equal(RotationCardinalAlignment.None, released.CardinalAlignment);
        // Cancel ends the drag and returns every angle to 0.
        var cancelled = dial.Cancel();
        Assert.Equal((0.0, 0.0, false), (cancelled.NormalizedAbsoluteAngle, cancelled.UnwrappedAngle, cancelled.IsDragging));

        Assert.True(dial.Begin(At(0).X, At(0).Y));
        // Dragging 100 degrees anticlockwise gives an unwrapped angle of -100 and a normalised one
        // of 260. End commits it with a preview delta of -100.
        dial.Update(At(-100).X, At(-100).Y);
        var committed = dial.End();
        Assert.Equal((260.0, -100.0, -100.0), (Math.Round(committed.NormalizedAbsoluteAngle, 6), Math.Round(committed.UnwrappedAngle, 6), Math.Round(committed.PreviewDelta, 6)));
        // Adjusting by -260 brings the normalised angle to 0, while DisplayAngle reads 360.
        Assert.Equal((0.0, 360.0), (dial.Adjust(-260).NormalizedAbsoluteAngle, dial.State.DisplayAngle));
        // A snap-enter threshold larger than the exit threshold is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => new RotationDialController(snapEnterDegrees: 4, snapExitDegrees: 3));
    }

    [Fact]
    public void RoundedMaskClearsCornersAndKeepsTheRest()
    {
        var image = Image(10, 10, (_, _) => (200, 100, 50));
        var straight = image.Clone();
        RoundedCaptureMask.Apply(straight.Pixels, 10, 10, 4);
        // The four corner pixels become all zero, and (3, 0) on the curve gets partial alpha 246.
        // Pixels from (4, 0) inwards stay opaque, and colour bytes are left alone in this mode.
        foreach (var (x, y) in new[] { (0, 0), (9, 0), (0, 9), (9, 9) }) Assert.Equal(new byte[4], Pixel(straight, x, y));
        Assert.Equal(new byte[] { 200, 100, 50, 246 }, Pixel(straight, 3, 0));
        Assert.Equal(new byte[] { 200, 100, 50, 255 }, Pixel(straight, 4, 0));
        Assert.Equal(new byte[] { 200, 100, 50, 255 }, Pixel(straight, 5, 5));
        var premultiplied = image.Clone();
        // With the premultiplied flag, the colour bytes scale with alpha: 200 * 246 / 255 is about
        // 192.9, giving 193; 100 gives 96 and 50 gives 48.
        RoundedCaptureMask.Apply(premultiplied.Pixels, 10, 10, 4, true);
        Assert.Equal(new byte[] { 193, 96, 48, 246 }, Pixel(premultiplied, 9, 6));
        // A radius of 16 becomes 3 for a 10 x 6 image, half its shorter side. Radii are normalised
        // into 1..256.
        Assert.Equal((3, 1, 256), (RoundedCaptureMask.EffectiveRadius(10, 6, 16), RoundedCaptureMask.NormalizeRadius(0), RoundedCaptureMask.NormalizeRadius(999)));
        // A height of 9 does not match the 400-byte buffer and throws.
        Assert.Throws<ArgumentException>(() => RoundedCaptureMask.Apply(image.Pixels, 10, 9, 4));
    }
}

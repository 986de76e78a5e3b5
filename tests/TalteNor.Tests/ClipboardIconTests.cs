/*
 * Tests the clipboard icon catalogue: every content and UI icon kind loads from its resource under
 * its lower-cased enum name, and Parse accepts only a narrow SVG subset. Svg wraps a body in an
 * svg element whose attributes are Root unless a test supplies its own. Each refusal case departs
 * from Root or from the minimal Rect shape in one respect and expects InvalidDataException, while
 * the budget test repeats Rect to probe the shape-count limits.
 */
using TalteNor.Core.ClipboardIcons;

namespace TalteNor.Tests;

public class ClipboardIconTests
{
    /// <summary>
    /// The 64 x 64 root the tests treat as valid: the namespace, a matching size and viewBox, and
    /// round caps and joins.
    /// </summary>
    const string Root = "xmlns=\"http://www.w3.org/2000/svg\" width=\"64\" height=\"64\" viewBox=\"0 0 64 64\" stroke-linecap=\"round\" stroke-linejoin=\"round\"";
    /// <summary>
    /// The smallest valid body used here: a solid black 4 x 4 rectangle.
    /// </summary>
    const string Rect = "<rect width=\"4\" height=\"4\" fill=\"#000000\"/>";

    static string Svg(string? root, string body) => $"<svg {root ?? Root}>{body}</svg>";

    [Fact]
    public void EveryContentAndUiIconLoadsFromItsResource()
    {
        foreach (var kind in ClipboardSvgCatalog.Kinds)
            Assert.Equal(kind.ToString().ToLowerInvariant(), ClipboardSvgCatalog.Get(kind).Name);
        foreach (var kind in ClipboardSvgCatalog.UiKinds)
            Assert.Equal(kind.ToString().ToLowerInvariant(), ClipboardSvgCatalog.GetUi(kind).Name);
        // There are seven content kinds and 24 UI kinds.
        Assert.Equal(7, ClipboardSvgCatalog.Kinds.Count);
        Assert.Equal(24, ClipboardSvgCatalog.UiKinds.Count);
        Assert.NotEmpty(ClipboardSvgCatalog.GetUi(ClipboardUiIconKind.Info).Shapes);
        Assert.StartsWith("<svg", ClipboardSvgCatalog.ReadSvg(ClipboardContentIconKind.Image));
    }

    [Fact]
    public void ParseReadsPathCommandsAndPaint()
    {
        // The absolute M, L, C and Z commands are kept in order, and the cubic's third point is
        // its end point (9, 10).
        var icon = ClipboardSvgCatalog.Parse("t", Svg(null,
            "<path d=\"M1 2 L3 4 C5 6, 7 8, 9 10 Z\" fill=\"#abcdef\"/><circle cx=\"8\" cy=\"8\" r=\"4\" fill=\"#000000\" stroke=\"#FFFFFF\"/>"));
        var path = Assert.IsType<ClipboardSvgPath>(icon.Shapes[0]);
        Assert.Equal([ClipboardSvgPathCommandKind.MoveTo, ClipboardSvgPathCommandKind.LineTo, ClipboardSvgPathCommandKind.CubicBezierTo,
            ClipboardSvgPathCommandKind.Close], path.Commands.Select(c => c.Kind));
        Assert.Equal(new ClipboardSvgPoint(9, 10), path.Commands[2].Points[2]);
        // Fill colours come back upper-cased. With no stroke, the stroke is null and the width 0;
        // with a stroke, the width is 1.
        Assert.Equal(new ClipboardSvgPaint("#ABCDEF", null!, 0), path.Paint);
        Assert.Equal(new ClipboardSvgPaint("#000000", "#FFFFFF", 1), icon.Shapes[1].Paint);
    }

    /// <summary>
    /// The cases, in order, are: no namespace; a 32 viewBox against size 64; width 48; butt caps; a
    /// rectangle reaching x 68, past the 64 viewBox; a missing fill, fill none and a named fill;
    /// ellipse, group and transform; relative commands, H, a path not starting with a move, a
    /// command after Z, a negative coordinate, and a lone move.
    /// </summary>
    [Theory]
    // namespace
    [InlineData("width=\"64\" height=\"64\" viewBox=\"0 0 64 64\" stroke-linecap=\"round\" stroke-linejoin=\"round\"", Rect)]
    // viewport and stroke style
    [InlineData("xmlns=\"http://www.w3.org/2000/svg\" width=\"64\" height=\"64\" viewBox=\"0 0 32 32\" stroke-linecap=\"round\" stroke-linejoin=\"round\"", Rect)]
    [InlineData("xmlns=\"http://www.w3.org/2000/svg\" width=\"48\" height=\"64\" viewBox=\"0 0 64 64\" stroke-linecap=\"round\" stroke-linejoin=\"round\"", Rect)]
    [InlineData("xmlns=\"http://www.w3.org/2000/svg\" width=\"64\" height=\"64\" viewBox=\"0 0 64 64\" stroke-linecap=\"butt\" stroke-linejoin=\"round\"", Rect)]
    [InlineData(null, "<rect x=\"60\" width=\"8\" height=\"4\" fill=\"#000000\"/>")]
    // fill
    [InlineData(null, "<rect width=\"4\" height=\"4\"/>")]
    [InlineData(null, "<rect width=\"4\" height=\"4\" fill=\"none\"/>")]
    [InlineData(null, "<rect width=\"4\" height=\"4\" fill=\"red\"/>")]
    // elements
    [InlineData(null, "<ellipse cx=\"8\" cy=\"8\" rx=\"4\" ry=\"4\" fill=\"#000000\"/>")]
    [InlineData(null, "<g fill=\"#000000\">" + Rect + "</g>")]
    [InlineData(null, "<rect width=\"4\" height=\"4\" fill=\"#000000\" transform=\"scale(2)\"/>")]
    // path commands
    [InlineData(null, "<path d=\"m1 1 l2 2\" fill=\"#000000\"/>")]
    [InlineData(null, "<path d=\"M1 1 H8\" fill=\"#000000\"/>")]
    [InlineData(null, "<path d=\"L1 1 L2 2\" fill=\"#000000\"/>")]
    [InlineData(null, "<path d=\"M1 1 Z L2 2\" fill=\"#000000\"/>")]
    [InlineData(null, "<path d=\"M1 1 L-2 2\" fill=\"#000000\"/>")]
    [InlineData(null, "<path d=\"M1 1\" fill=\"#000000\"/>")]
    public void ParseRefusesWhatTheSubsetExcludes(string? root, string body)
        => Assert.Throws<InvalidDataException>(() => ClipboardSvgCatalog.Parse("x", Svg(root, body)));

    [Fact]
    public void ShapeBudgetIsOneToFortyEight()
    {
        // Repeats Rect n times: 48 shapes parse, while 49 and 0 are refused.
        string Shapes(int n) => Svg(null, string.Concat(Enumerable.Repeat(Rect, n)));
        Assert.Equal(48, ClipboardSvgCatalog.Parse("x", Shapes(48)).Shapes.Count);
        Assert.Throws<InvalidDataException>(() => ClipboardSvgCatalog.Parse("x", Shapes(49)));
        Assert.Throws<InvalidDataException>(() => ClipboardSvgCatalog.Parse("x", Shapes(0)));
    }
}

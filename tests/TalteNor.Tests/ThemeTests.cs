/*
 * Tests custom themes: deriving a full palette from a dark flag and an accent while meeting
 * contrast minimums, and keeping explicitly given colours as given. It also covers normalizing and
 * validating theme definitions, and moving themes through settings JSON with strict reading,
 * case-insensitive duplicate checks, merge by id and a theme-count limit. Theme builds a
 * definition from a fixed valid id with optional overrides. JSON cases are written with single
 * quotes and converted to double quotes before parsing.
 */
using System.Text.Json.Nodes;
using TalteNor.Core.Themes;

namespace TalteNor.Tests;

public sealed class ThemeTests
{
    /// <summary>
    /// A valid id is "custom-" followed by 32 lowercase hex digits.
    /// </summary>
    private const string Id = "custom-0123456789abcdef0123456789abcdef";

    /// <summary>
    /// The null-forgiving operator lets an omitted colours argument reach Colors as null.
    /// </summary>
    private static CustomThemeDefinition Theme(string id = Id, string name = "Mine", string accent = "#3366CC", CustomThemeColors? colors = null) =>
        new(id, name, true, accent) { Colors = colors! };

    /// <summary>
    /// The accents include white and an eight-digit value with an alpha byte. The accent is kept as
    /// given in AccentStart.
    /// </summary>
    [Theory]
    [InlineData(false, "#0078D4")]
    [InlineData(false, "#FFFFFF")]
    [InlineData(true, "#FFD400")]
    [InlineData(true, "#80FF2020")]
    public void DerivedPaletteMeetsContrastMinimumsOnEverySurface(bool dark, string accent)
    {
        CustomThemePalette p = CustomThemePaletteBuilder.Create(dark, accent);
        // Every listed background is checked against every text colour for MinimumTextContrast and
        // against both outline colours for MinimumOutlineContrast.
        string[] surfaces = [p.WindowStart, p.WindowEnd, p.GlassStart, p.GlassEnd, p.SidebarStart, p.SidebarEnd, p.PanelStart, p.PanelEnd,
            p.InputStart, p.InputEnd, p.Hover, p.Pressed, p.SelectedBackground, p.TooltipBackground, p.AccentMuted];
        foreach (string surface in surfaces)
        {
            foreach (string text in new[] { p.TextPrimary, p.TextSecondary, p.ControlForeground, p.AccentText, p.SelectedForeground, p.TooltipForeground })
                Assert.True(CustomThemePaletteBuilder.ContrastRatio(text, surface) >= CustomThemePaletteBuilder.MinimumTextContrast, $"{text} on {surface}");
            foreach (string outline in new[] { p.Border, p.FocusBorder })
                Assert.True(CustomThemePaletteBuilder.ContrastRatio(outline, surface) >= CustomThemePaletteBuilder.MinimumOutlineContrast, $"{outline} on {surface}");
        }
        Assert.Equal(dark, p.IsDark);
        Assert.Equal(accent, p.AccentStart);
    }

    [Fact]
    public void ExplicitColorsAreKeptUnadjustedAndOthersDerived()
    {
        CustomThemePalette derived = CustomThemePaletteBuilder.Create(true, "#3366CC");
        CustomThemePalette p = CustomThemePaletteBuilder.Create(true, "#3366CC", new CustomThemeColors { Window = "#ffffff", Text = "#FFFFFF", Selected = "#FF112233", Hover = " " });

        // Explicit colours come out uppercase, with an FF alpha removed, so #FF112233 becomes
        // #112233. Window also feeds GlassEnd, Text feeds ControlForeground and Selected feeds
        // AccentMuted, and the blank Hover counts as unset.
        Assert.Equal(["#FFFFFF", "#FFFFFF", "#FFFFFF", "#FFFFFF", "#112233", "#112233"], [p.WindowStart, p.GlassEnd, p.TextPrimary, p.ControlForeground, p.SelectedBackground, p.AccentMuted]);
        // Apart from the fields driven by the explicit colours, the palette equals the purely
        // derived one.
        Assert.Equal(derived with { WindowStart = p.WindowStart, WindowEnd = p.WindowEnd, GlassStart = p.GlassStart, GlassEnd = p.GlassEnd, TextPrimary = p.TextPrimary,
            ControlForeground = p.ControlForeground, SelectedBackground = p.SelectedBackground, AccentMuted = p.AccentMuted }, p);
        // Unlike the accent, an explicit colour with a non-FF alpha is refused. A named colour as
        // accent is refused too.
        Assert.Throws<ArgumentException>(() => CustomThemePaletteBuilder.Create(true, "#3366CC", new CustomThemeColors { Panel = "#80112233" }));
        Assert.Throws<ArgumentException>(() => CustomThemePaletteBuilder.Create(false, "blue"));
    }

    [Fact]
    public void TryNormalizeRewritesIdNameAccentAndColors()
    {
        var source = Theme("CUSTOM-0123456789ABCDEF0123456789ABCDEF", "  Night 🌙 ", "#ff3366cc", new CustomThemeColors { Border = "#aabbcc", Text = "" });

        Assert.True(CustomThemeDefinition.TryNormalize(source, out var theme, out var error));
        Assert.Equal(CustomThemeValidationError.None, error);
        // Traced: the id is lowercased, the name trimmed with its emoji kept, "#ff3366cc" becomes
        // "#3366CC", the border is uppercased and the empty Text is dropped.
        Assert.Equal(Theme(Id, "Night 🌙", "#3366CC", new CustomThemeColors { Border = "#AABBCC" }), theme);
        Assert.True(CustomThemeDefinition.TryNormalize(Theme(colors: new CustomThemeColors { Text = " " }), out theme, out _));
        // When every given colour is blank, Colors collapses to null rather than an empty object.
        Assert.Null(theme!.Colors);
        Assert.True(CustomThemeDefinition.TryNormalize(Theme(name: new string('x', CustomThemeDefinition.MaxNameLength)), out _, out _));
        // A name one over MaxNameLength fails, and so do a lone high surrogate and a lone low
        // surrogate. A complete surrogate pair, like the emoji above, passes.
        foreach (string name in new[] { new string('x', CustomThemeDefinition.MaxNameLength + 1), "a\ud83d", "\ude19a" })
        {
            Assert.False(CustomThemeDefinition.TryNormalize(Theme(name: name), out _, out error));
            Assert.Equal(CustomThemeValidationError.InvalidName, error);
        }
    }

    [Theory]
    [InlineData("custom-00000000000000000000000000000000", "n", "#112233", null, CustomThemeValidationError.InvalidId)]
    [InlineData("theme--0123456789abcdef0123456789abcdef", "n", "#112233", null, CustomThemeValidationError.InvalidId)]
    [InlineData(Id, "  ", "#112233", null, CustomThemeValidationError.InvalidName)]
    [InlineData(Id, "a\u0001b", "#112233", null, CustomThemeValidationError.InvalidName)]
    [InlineData(Id, "n", "#12345", null, CustomThemeValidationError.InvalidAccent)]
    [InlineData(Id, "n", "#GG2233", null, CustomThemeValidationError.InvalidAccent)]
    [InlineData(Id, "n", "#80112233", "#80112233", CustomThemeValidationError.InvalidColor)]
    [InlineData(Id, "n", "#112233", "red", CustomThemeValidationError.InvalidColor)]
    public void TryNormalizeReportsFirstInvalidPart(string id, string name, string accent, string? color, CustomThemeValidationError expected)
    {
        // The per-case colour goes into Pressed. In the case where both the accent and Pressed
        // carry alpha 80, only InvalidColor is reported, because the accent allows alpha.
        Assert.False(CustomThemeDefinition.TryNormalize(Theme(id, name, accent, new CustomThemeColors { Pressed = color }), out var theme, out var error));
        Assert.Null(theme);
        Assert.Equal(expected, error);
    }

    [Fact]
    public void TransferRoundTripsAndMergesById()
    {
        CustomThemeDefinition first = Theme(colors: new CustomThemeColors { Window = "#101010", TooltipForeground = "#fafafa" });
        CustomThemeDefinition second = Theme(CustomThemeDefinition.NewId(), "Second", "#80FF0000");
        CustomThemeDefinition other = Theme(CustomThemeDefinition.NewId(), "Other");

        // Converting to a string and parsing again makes the round trip go through plain JSON
        // text.
        JsonObject exported = JsonNode.Parse(CustomThemeTransfer.Export([first, second]).ToJsonString())!.AsObject();
        CustomThemeDefinition[] read = CustomThemeTransfer.Read(exported);

        Assert.True(CustomThemeTransfer.ContainsThemes(exported));
        // Reading uppercases TooltipForeground, and the second theme keeps its accent with alpha.
        Assert.Equal([first with { Colors = first.Colors with { TooltipForeground = "#FAFAFA" } }, second], read);
        // The existing list holds the first theme's id in uppercase under the name "Old". Merge
        // matches ids ignoring case and replaces that entry in place, keeps other, and appends the
        // new theme, giving one added and one replaced.
        CustomThemeImportPlan plan = CustomThemeTransfer.Merge([first with { Name = "Old", Id = Id.ToUpperInvariant() }, other], read);
        Assert.Equal([read[0], other, second], plan.Themes);
        Assert.Equal((1, 1), (plan.Added, plan.Replaced));
        // RequireUnchanged passes when the current list equals the one read and throws
        // ConcurrentChange when it differs.
        CustomThemeTransfer.RequireUnchanged(read, [first with { Colors = first.Colors with { TooltipForeground = "#FAFAFA" } }, second]);
        Assert.Equal(CustomThemeTransferFailure.ConcurrentChange,
            Assert.Throws<CustomThemeTransferException>(() => CustomThemeTransfer.RequireUnchanged(read, [read[0]])).Reason);
    }

    /// <summary>
    /// Valid is left unclosed, so each case can add fields before closing the object.
    /// </summary>
    private const string Valid = "{'id':'" + Id + "','name':'n','isDark':true,'accentHex':'#112233'";

    /// <summary>
    /// The cases are a missing key, a non-array, a non-object item, two keys differing only by
    /// case, an extra field, a case-variant field, an unknown colour, a missing isDark, an isDark
    /// of the wrong type, a translucent colour and a repeated id.
    /// </summary>
    [Theory]
    [InlineData("{}", CustomThemeTransferFailure.MissingThemes)]
    [InlineData("{'customThemes':{}}", CustomThemeTransferFailure.InvalidTheme)]
    [InlineData("{'customThemes':[1]}", CustomThemeTransferFailure.InvalidTheme)]
    [InlineData("{'customThemes':[],'CustomThemes':[]}", CustomThemeTransferFailure.UnsupportedFields)]
    [InlineData("{'customThemes':[" + Valid + ",'extra':1}]}", CustomThemeTransferFailure.UnsupportedFields)]
    [InlineData("{'customThemes':[" + Valid + ",'Name':'m'}]}", CustomThemeTransferFailure.UnsupportedFields)]
    [InlineData("{'customThemes':[" + Valid + ",'colors':{'glow':'#000000'}}]}", CustomThemeTransferFailure.UnsupportedFields)]
    [InlineData("{'customThemes':[{'id':'" + Id + "','name':'n','accentHex':'#112233'}]}", CustomThemeTransferFailure.InvalidTheme)]
    [InlineData("{'customThemes':[{'id':'" + Id + "','name':'n','isDark':'yes','accentHex':'#112233'}]}", CustomThemeTransferFailure.InvalidTheme)]
    [InlineData("{'customThemes':[" + Valid + ",'colors':{'text':'#80000000'}}]}", CustomThemeTransferFailure.InvalidTheme)]
    [InlineData("{'customThemes':[" + Valid + "}," + Valid + "}]}", CustomThemeTransferFailure.DuplicateId)]
    public void ReadRefusesInvalidSettings(string json, CustomThemeTransferFailure expected)
    {
        var settings = JsonNode.Parse(json.Replace('\'', '"'))!.AsObject();
        Assert.Equal(expected, Assert.Throws<CustomThemeTransferException>(() => CustomThemeTransfer.Read(settings)).Reason);
    }

    [Fact]
    public void TransferRefusesMoreThanMaximumThemes()
    {
        // Exactly MaximumThemes themes, with one more appended for the read case.
        CustomThemeDefinition[] many = Enumerable.Range(0, CustomThemeTransfer.MaximumThemes).Select(_ => Theme(CustomThemeDefinition.NewId())).ToArray();
        // Each theme is exported on its own, taken out of its customThemes array and reparsed, so
        // the node can join the new array.
        var array = new JsonArray(many.Append(Theme(CustomThemeDefinition.NewId())).Select(t => JsonNode.Parse(CustomThemeTransfer.Export([t])["customThemes"]![0]!.ToJsonString())).ToArray());

        Assert.Equal(CustomThemeTransferFailure.TooManyThemes, Assert.Throws<CustomThemeTransferException>(() => CustomThemeTransfer.Read(new JsonObject { ["customThemes"] = array })).Reason);
        // Merge applies the same limit to the combined result: a full list plus one new theme
        // fails.
        Assert.Equal(CustomThemeTransferFailure.TooManyThemes, Assert.Throws<CustomThemeTransferException>(() => CustomThemeTransfer.Merge(many, [Theme()])).Reason);
        // Export also refuses ids that differ only by case.
        Assert.Equal(CustomThemeTransferFailure.DuplicateId, Assert.Throws<CustomThemeTransferException>(() => CustomThemeTransfer.Export([Theme(), Theme(Id.ToUpperInvariant())])).Reason);
    }
}

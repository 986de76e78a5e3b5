/*
 * Defines a fixed set of settings themes as named colour strings and turns each into a
 * CustomThemePalette. The catalog has three families, each with one light and one dark variant.
 * Because of this, a lookup by id and a switch between light and dark within a family each resolve
 * to a single entry.
 */
namespace TalteNor.Core.SettingsPresentation;

public sealed record SettingsThemeDefinition(
    string Id,
    string FamilyId,
    string NameKey,
    bool IsDark,
    string Window,
    string Sidebar,
    string Panel,
    string Input,
    string Border,
    string Text,
    string SecondaryText,
    string Accent,
    string AccentForeground,
    string Hover,
    string Separator,
    string Selected)
{
    /// <summary>
    /// IsDark and Accent go to the palette builder as separate arguments; the other colours travel
    /// in a CustomThemeColors object.
    /// </summary>
    public TalteNor.Core.Themes.CustomThemePalette ToPalette() =>
        TalteNor.Core.Themes.CustomThemePaletteBuilder.Create(
            IsDark,
            Accent,
            new TalteNor.Core.Themes.CustomThemeColors
            {
                Window = Window,
                Sidebar = Sidebar,
                Panel = Panel,
                Input = Input,
                Border = Border,
                Text = Text,
                SecondaryText = SecondaryText,
                AccentForeground = AccentForeground,
                Hover = Hover,
                Separator = Separator,
                Selected = Selected
            });
}

public static class SettingsThemeCatalog
{
    /// <summary>
    /// The colour arguments follow Theme's parameter order: window, sidebar, panel, input, border,
    /// text, secondary, accent, onAccent, hover, separator, selected.
    /// </summary>
    public static IReadOnlyList<SettingsThemeDefinition> All { get; } = Array.AsReadOnly(
    [
        Theme("pure-light", "pure", false, "#FFFFFF", "#FFFFFF", "#FFFFFF", "#FFFFFF", "#8C8C8C", "#000000", "#000000", "#202020", "#FFFFFF", "#F5F5F5", "#E7E7E7", "#EFEFEF"),
        Theme("pure-dark", "pure", true, "#000000", "#000000", "#000000", "#000000", "#777777", "#FFFFFF", "#FFFFFF", "#FFFFFF", "#000000", "#151515", "#292929", "#222222"),
        Theme("celadon-light", "celadon", false, "#F4F8F6", "#E7F0EA", "#FFFFFF", "#FBFDFC", "#728A7D", "#000000", "#435D51", "#246B58", "#FFFFFF", "#E9F1EC", "#D6E2DB", "#D4E6DC"),
        Theme("celadon-dark", "celadon", true, "#141B18", "#18221D", "#1C2822", "#151F1A", "#536D5D", "#CEDAD2", "#9EAEA2", "#80B49A", "#142019", "#223128", "#34483B", "#293D31"),
        Theme("stone-light", "stone", false, "#FAF8F4", "#EFEAE2", "#FFFFFF", "#FCFAF7", "#8B7F70", "#000000", "#62584B", "#786047", "#FFFFFF", "#F0EAE1", "#E2DACC", "#E7DDD0"),
        Theme("stone-dark", "stone", true, "#1A1816", "#211E1A", "#27221D", "#1B1815", "#786B5C", "#DBD1C5", "#B0A393", "#B89A78", "#211A13", "#2B251F", "#3E352B", "#382E24")
    ]);

    public static bool TryGet(string id, out SettingsThemeDefinition theme)
    {
        // Matches the id exactly and case-sensitively; an unknown id leaves theme null and returns
        // false.
        theme = All.FirstOrDefault(candidate => string.Equals(candidate.Id, id, StringComparison.Ordinal))!;
        return theme is not null;
    }

    /// <summary>
    /// Returns the family member with the requested darkness, so celadon-light with true gives
    /// celadon-dark, and a theme's own darkness returns that theme. Single throws unless the family
    /// has exactly one such variant, which holds for every family in this catalog. An unknown id
    /// gives null.
    /// </summary>
    public static SettingsThemeDefinition? GetPairedTheme(string id, bool isDark) =>
        TryGet(id, out var theme)
            ? All.Single(candidate => candidate.FamilyId == theme.FamilyId && candidate.IsDark == isDark)
            : null;

    /// <summary>
    /// Builds the localisation key from the id, so stone-dark gets settings.theme.stone-dark. The
    /// secondary and onAccent arguments fill SecondaryText and AccentForeground.
    /// </summary>
    private static SettingsThemeDefinition Theme(
        string id,
        string family,
        bool dark,
        string window,
        string sidebar,
        string panel,
        string input,
        string border,
        string text,
        string secondary,
        string accent,
        string onAccent,
        string hover,
        string separator,
        string selected) => new(
            id,
            family,
            "settings.theme." + id,
            dark,
            window,
            sidebar,
            panel,
            input,
            border,
            text,
            secondary,
            accent,
            onAccent,
            hover,
            separator,
            selected);
}

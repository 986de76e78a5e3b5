/*
 * Holds an optional color string for each of seventeen named theme roles, and the Roles list
 * drives every generic pass over them. Get and With map a role name onto its property by exact
 * string match. TryNormalize uses them to rebuild a copy whose non-blank values have passed
 * CustomThemePaletteBuilder.TryNormalizeAccent. Resolve prefers a supplied value and otherwise
 * reads the matching field of a CustomThemePalette, using PanelStart for unknown names.
 */
namespace TalteNor.Core.Themes;

/// <summary>
/// A sparse, user supplied set of core theme roles. Every role is nullable, and an
/// omitted role resolves from the otherwise unchanged base theme.
/// </summary>
public sealed record CustomThemeColors
{
    /// <summary>Core roles supported by the custom theme contract.</summary>
    public static IReadOnlyList<string> Roles { get; } =
    [
        nameof(Window),
        nameof(Sidebar),
        nameof(Panel),
        nameof(Input),
        nameof(Text),
        nameof(SecondaryText),
        nameof(Border),
        nameof(Separator),
        nameof(Selected),
        nameof(SelectedForeground),
        nameof(Hover),
        nameof(Pressed),
        nameof(AccentForeground),
        nameof(AccentText),
        nameof(FocusBorder),
        nameof(TooltipBackground),
        nameof(TooltipForeground)
    ];

    /// <summary>
    /// Each role is init-only, so a changed instance comes from With, which copies the record
    /// rather than mutating it.
    /// </summary>
    public string? Window { get; init; }
    public string? Sidebar { get; init; }
    public string? Panel { get; init; }
    public string? Input { get; init; }
    public string? Text { get; init; }
    public string? SecondaryText { get; init; }
    public string? Border { get; init; }
    public string? Separator { get; init; }
    public string? Selected { get; init; }
    public string? SelectedForeground { get; init; }
    public string? Hover { get; init; }
    public string? Pressed { get; init; }
    public string? AccentForeground { get; init; }
    public string? AccentText { get; init; }
    public string? FocusBorder { get; init; }
    public string? TooltipBackground { get; init; }
    public string? TooltipForeground { get; init; }

    /// <summary>
    /// An unknown role name returns null, the same as an unset role, so callers cannot tell the two
    /// cases apart from this result alone.
    /// </summary>
    public string? Get(string role) => role switch
    {
        nameof(Window) => Window,
        nameof(Sidebar) => Sidebar,
        nameof(Panel) => Panel,
        nameof(Input) => Input,
        nameof(Text) => Text,
        nameof(SecondaryText) => SecondaryText,
        nameof(Border) => Border,
        nameof(Separator) => Separator,
        nameof(Selected) => Selected,
        nameof(SelectedForeground) => SelectedForeground,
        nameof(Hover) => Hover,
        nameof(Pressed) => Pressed,
        nameof(AccentForeground) => AccentForeground,
        nameof(AccentText) => AccentText,
        nameof(FocusBorder) => FocusBorder,
        nameof(TooltipBackground) => TooltipBackground,
        nameof(TooltipForeground) => TooltipForeground,
        _ => null
    };

    /// <summary>
    /// The with-expression leaves every other role as it was, and passing null clears the role. An
    /// unknown role name returns this same instance unchanged.
    /// </summary>
    public CustomThemeColors With(string role, string? value) => role switch
    {
        nameof(Window) => this with { Window = value },
        nameof(Sidebar) => this with { Sidebar = value },
        nameof(Panel) => this with { Panel = value },
        nameof(Input) => this with { Input = value },
        nameof(Text) => this with { Text = value },
        nameof(SecondaryText) => this with { SecondaryText = value },
        nameof(Border) => this with { Border = value },
        nameof(Separator) => this with { Separator = value },
        nameof(Selected) => this with { Selected = value },
        nameof(SelectedForeground) => this with { SelectedForeground = value },
        nameof(Hover) => this with { Hover = value },
        nameof(Pressed) => this with { Pressed = value },
        nameof(AccentForeground) => this with { AccentForeground = value },
        nameof(AccentText) => this with { AccentText = value },
        nameof(FocusBorder) => this with { FocusBorder = value },
        nameof(TooltipBackground) => this with { TooltipBackground = value },
        nameof(TooltipForeground) => this with { TooltipForeground = value },
        _ => this
    };

    /// <summary>
    /// <paramref name="normalized"/> is null when the supplied object contains no roles.
    /// </summary>
    public static bool TryNormalize(CustomThemeColors? source, out CustomThemeColors? normalized)
    {
        // Assigning null first leaves the out value set on every return path. A null source counts
        // as success with nothing to normalize.
        normalized = null;
        if (source is null) return true;

        // Starting from an empty record means that blank values in source are dropped rather than
        // copied into the result.
        CustomThemeColors result = new();
        foreach (string role in Roles)
        {
            string? value = source.Get(role);
            // Null, empty and whitespace-only values are treated as omitted roles, not as errors.
            if (string.IsNullOrWhiteSpace(value)) continue;
            // A value that fails normalization, or whose normalized form is not exactly seven
            // characters long, fails the whole object. For example, if Window is accepted but Text
            // is rejected, the method returns false and normalized stays null, discarding the
            // partial result.
            if (!CustomThemePaletteBuilder.TryNormalizeAccent(value, out string? normalizedValue) ||
                normalizedValue.Length != 7)
            {
                return false;
            }
            result = result.With(role, normalizedValue);
        }

        // If every role was blank, the result is returned as null rather than as an empty record.
        // For example, a source whose only value is Window = "  " yields true with normalized
        // null.
        normalized = Roles.Any(role => result.Get(role) is not null) ? result : null;
        return true;
    }

    /// <summary>Returns the role supplied by this object or the compatible base fallback.</summary>
    public string Resolve(string role, CustomThemePalette palette) => Get(role) ?? role switch
    {
        nameof(Window) => palette.WindowStart,
        nameof(Sidebar) => palette.SidebarStart,
        nameof(Panel) => palette.PanelStart,
        nameof(Input) => palette.InputStart,
        nameof(Text) => palette.TextPrimary,
        nameof(SecondaryText) => palette.TextSecondary,
        nameof(Border) => palette.Border,
        nameof(Separator) => palette.Separator,
        nameof(Selected) => palette.SelectedBackground,
        nameof(SelectedForeground) => palette.SelectedForeground,
        nameof(Hover) => palette.Hover,
        nameof(Pressed) => palette.Pressed,
        nameof(AccentForeground) => palette.AccentForeground,
        nameof(AccentText) => palette.AccentText,
        nameof(FocusBorder) => palette.FocusBorder,
        nameof(TooltipBackground) => palette.TooltipBackground,
        nameof(TooltipForeground) => palette.TooltipForeground,
        _ => palette.PanelStart,
    };
}

namespace TalteNor.Core.Themes;

/// <summary>
/// A persisted, user-authored theme. The editable swatch fields are held
/// together as one <see cref="CustomThemeColors"/>; the accent is stored
/// separately. <see cref="Name"/> stores plain display text.
/// </summary>
public sealed record CustomThemeDefinition(
    string Id,
    string Name,
    bool IsDark,
    string AccentHex
)
{
    public const string IdPrefix = "custom-";
    public const int MaxNameLength = 80;

    public CustomThemeColors Colors { get; init; }

    public static string NewId() => IdPrefix + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Validates a stored theme and returns a copy whose id is rewritten in the
    /// storage format emitted by <see cref="NewId"/>, with a trimmed name and
    /// normalized accent and colors.
    /// </summary>
    public static bool TryNormalize(
        CustomThemeDefinition? source,
        out CustomThemeDefinition? normalized,
        out CustomThemeValidationError error)
    {
        normalized = null;
        error = CustomThemeValidationError.InvalidId;
        var id = source?.Id;
        if (id is null
            || id.Length != IdPrefix.Length + 32
            || !id.StartsWith(IdPrefix, StringComparison.OrdinalIgnoreCase)
            || !Guid.TryParseExact(id.AsSpan(IdPrefix.Length), "N", out var guid)
            || guid == Guid.Empty)
        {
            return false;
        }

        error = CustomThemeValidationError.InvalidName;
        var name = source!.Name?.Trim();
        if (string.IsNullOrEmpty(name)
            || name.Length > MaxNameLength
            || !ValidNameCharacters(name))
        {
            return false;
        }

        error = CustomThemeValidationError.InvalidAccent;
        if (!CustomThemePaletteBuilder.TryNormalizeAccent(source.AccentHex, out var accent))
        {
            return false;
        }

        error = CustomThemeValidationError.InvalidColor;
        if (!CustomThemeColors.TryNormalize(source.Colors, out var colors))
        {
            return false;
        }

        normalized = source with
        {
            Id = IdPrefix + guid.ToString("N"),
            Name = name,
            AccentHex = accent,
            Colors = colors
        };
        error = CustomThemeValidationError.None;
        return true;
    }

    private static bool ValidNameCharacters(string name)
    {
        for (var i = 0; i < name.Length; i++)
        {
            var ch = name[i];
            if (char.IsControl(ch) || char.IsLowSurrogate(ch))
            {
                return false;
            }

            if (!char.IsHighSurrogate(ch))
            {
                continue;
            }

            if (i + 1 != name.Length && char.IsLowSurrogate(name[++i]))
            {
                continue;
            }

            return false;
        }

        return true;
    }
}

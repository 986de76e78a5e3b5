/*
 * Builds a complete theme palette from a dark or light flag, an accent in #RRGGBB or #AARRGGBB
 * form and optional per-role colors, and offers the same accent normalization, compositing and
 * contrast math as public helpers. The Create overloads chain: the definition overload validates
 * and forwards to the colors overload. That overload derives a full palette from the accent and
 * then swaps in any explicit colors. The nested Rgb struct does all parsing, mixing and luminance
 * work, and Readable searches for the smallest shift toward black or white that passes a contrast
 * minimum.
 */
using System;
using System.Globalization;
using System.Linq;

namespace TalteNor.Core.Themes;

/// <summary>
/// Derives the complete role set from explicit validated custom colors and an
/// opaque or translucent accent. The accent's alpha scales how strongly it tints
/// the dark or light base surfaces. Text, border and focus roles are adjusted
/// until they meet their contrast minimums on every surface.
/// </summary>
public static class CustomThemePaletteBuilder
{
    /// <summary>
    /// Required ratio for body-style text (secondary, selected and accent text); primary text uses
    /// a stricter 7.0 set inline.
    /// </summary>
    public const double MinimumTextContrast = 4.5;
    /// <summary>
    /// Required ratio for non-text outlines, used for the neutral border and the focus color.
    /// </summary>
    public const double MinimumOutlineContrast = 3.0;

    /// <summary>
    /// Invalid definitions surface as ArgumentException carrying the normalizer's error text rather
    /// than returning a partial palette.
    /// </summary>
    public static CustomThemePalette Create(CustomThemeDefinition definition)
    {
        if (!CustomThemeDefinition.TryNormalize(definition, out var normalized, out var error))
        {
            throw new ArgumentException($"Invalid custom theme: {error}", nameof(definition));
        }

        return Create(normalized.IsDark, normalized.AccentHex, normalized.Colors);
    }

    public static CustomThemePalette Create(
        bool isDark,
        string accentHex,
        CustomThemeColors colors)
    {
        // Colors that fail normalization throw instead of being ignored, so a bad explicit color
        // never silently falls back to a derived one.
        if (!CustomThemeColors.TryNormalize(colors, out var overrides))
        {
            throw new ArgumentException("Expected opaque #RRGGBB theme colors.", nameof(colors));
        }

        // The accent-only palette is built first so every role has a value. One override can
        // replace several roles: Window covers the window and glass starts and ends, Text covers
        // primary text and control foreground, Separator covers subtle border and separator, and
        // Selected covers selected background and accent muted.
        var derived = Create(isDark, accentHex);
        // With nothing to override, the derived palette is returned unchanged.
        if (overrides is null)
        {
            return derived;
        }

        // Explicit colors are used as given; they are not adjusted for contrast.
        return derived with
        {
            WindowStart = overrides.Window ?? derived.WindowStart,
            WindowEnd = overrides.Window ?? derived.WindowEnd,
            GlassStart = overrides.Window ?? derived.GlassStart,
            GlassEnd = overrides.Window ?? derived.GlassEnd,
            SidebarStart = overrides.Sidebar ?? derived.SidebarStart,
            SidebarEnd = overrides.Sidebar ?? derived.SidebarEnd,
            PanelStart = overrides.Panel ?? derived.PanelStart,
            PanelEnd = overrides.Panel ?? derived.PanelEnd,
            InputStart = overrides.Input ?? derived.InputStart,
            InputEnd = overrides.Input ?? derived.InputEnd,
            TextPrimary = overrides.Text ?? derived.TextPrimary,
            ControlForeground = overrides.Text ?? derived.ControlForeground,
            TextSecondary = overrides.SecondaryText ?? derived.TextSecondary,
            Border = overrides.Border ?? derived.Border,
            SubtleBorder = overrides.Separator ?? derived.SubtleBorder,
            Separator = overrides.Separator ?? derived.Separator,
            SelectedBackground = overrides.Selected ?? derived.SelectedBackground,
            AccentMuted = overrides.Selected ?? derived.AccentMuted,
            SelectedForeground = overrides.SelectedForeground ?? derived.SelectedForeground,
            Hover = overrides.Hover ?? derived.Hover,
            Pressed = overrides.Pressed ?? derived.Pressed,
            AccentForeground = overrides.AccentForeground ?? derived.AccentForeground,
            AccentText = overrides.AccentText ?? derived.AccentText,
            FocusBorder = overrides.FocusBorder ?? derived.FocusBorder,
            TooltipBackground = overrides.TooltipBackground ?? derived.TooltipBackground,
            TooltipForeground = overrides.TooltipForeground ?? derived.TooltipForeground
        };
    }

    public static CustomThemePalette Create(bool isDark, string accentHex)
    {
        if (!TryNormalizeAccent(accentHex, out var normalized))
        {
            throw new ArgumentException(
                "Expected a #RRGGBB or #AARRGGBB accent.",
                nameof(accentHex));
        }

        var accent = Rgb.Parse(normalized);
        // Opacity runs from 0 to 1. A 7-character accent counts as fully opaque, while #80xxxxxx
        // gives 128 / 255 ≈ 0.502, which halves every tint amount below.
        var accentOpacity = Alpha(normalized) / 255.0;
        var black = new Rgb(0, 0, 0);
        var white = new Rgb(255, 255, 255);
        // Readable moves failing colors toward this pole: white on dark bases, black on light
        // ones.
        var textContrastTarget = isDark ? white : black;

        // Base surfaces are tinted by the accent in proportion to its opacity.
        var windowStart = Tint(isDark ? "#141923" : "#F3F5F9", accent, 0.045 * accentOpacity);
        var windowEnd = Tint(isDark ? "#19212D" : "#EDF1F6", accent, 0.055 * accentOpacity);
        var sidebarStart = Tint(isDark ? "#1B2432" : "#E8EDF4", accent, 0.060 * accentOpacity);
        var sidebarEnd = Tint(isDark ? "#202A38" : "#EFF2F7", accent, 0.060 * accentOpacity);
        var panelStart = Tint(isDark ? "#202835" : "#FCFDFE", accent, 0.025 * accentOpacity);
        var panelEnd = Tint(isDark ? "#252F3E" : "#F5F7FA", accent, 0.025 * accentOpacity);
        var inputStart = Tint(isDark ? "#171E29" : "#FFFFFF", accent, 0.012 * accentOpacity);
        var inputEnd = Tint(isDark ? "#1B2431" : "#FAFBFD", accent, 0.012 * accentOpacity);
        var hover = Rgb.Mix(panelStart, accent, (isDark ? 0.14 : 0.07) * accentOpacity);
        var pressed = Rgb.Mix(panelStart, accent, (isDark ? 0.19 : 0.13) * accentOpacity);
        var selectedBackground = Rgb.Mix(panelStart, accent, (isDark ? 0.18 : 0.10) * accentOpacity);
        var accentMuted = Rgb.Mix(panelStart, accent, (isDark ? 0.12 : 0.06) * accentOpacity);
        var warmAccent = Rgb.Mix(panelEnd, accent, 0.08 * accentOpacity);

        // Lists every background that text or outlines may sit on, including hover, pressed and
        // selected tints, so each Readable call must pass against all of them at once.
        Rgb[] surfaces =
        [
            windowStart,
            windowEnd,
            sidebarStart,
            sidebarEnd,
            panelStart,
            panelEnd,
            inputStart,
            inputEnd,
            hover,
            pressed,
            selectedBackground,
            accentMuted,
            warmAccent
        ];

        var primary = Readable(Rgb.Parse(isDark ? "#E9EEF6" : "#243143"), surfaces, textContrastTarget, 7.0);
        var secondary = Readable(Rgb.Parse(isDark ? "#ADBACC" : "#536175"), surfaces, textContrastTarget, MinimumTextContrast);
        var selectedText = Readable(Rgb.Parse(isDark ? "#DCE5F1" : "#304158"), surfaces, textContrastTarget, MinimumTextContrast);
        // This is the accent composited over the main panel at its own opacity, the same result
        // CompositeAccent gives for that background. It is the starting point for both accent text
        // and focus.
        var idealizedAccent = Rgb.Mix(panelStart, accent, accentOpacity);
        var accentText = Readable(idealizedAccent, surfaces, textContrastTarget, MinimumTextContrast);
        // Focus only needs 3.0, so it can stay closer to the accent than accentText, which needs
        // 4.5.
        var focus = Readable(idealizedAccent, surfaces, textContrastTarget, MinimumOutlineContrast);

        // The neutral border moves toward the contrast target only as far as needed.
        var neutralBorder = Readable(
            Rgb.Parse(isDark ? "#788AA4" : "#7F8DA0"),
            surfaces,
            textContrastTarget,
            MinimumOutlineContrast);
        // Subtle border and separator are blends of the panel and the checked border, so they are
        // not contrast-checked themselves.
        var subtleBorder = Rgb.Mix(panelEnd, neutralBorder, 0.42);
        var separator = Rgb.Mix(panelEnd, neutralBorder, 0.35);

        // Accent fills take black or white, whichever keeps the better worst-case contrast.
        var accentFills = surfaces.Select(background => Rgb.Mix(background, accent, accentOpacity)).ToArray();
        var worstContrastWithBlack = accentFills.Select(background => Contrast(black, background)).Min();
        var worstContrastWithWhite = accentFills.Select(background => Contrast(white, background)).Min();
        // Ties go to black. With an opaque accent every fill equals the accent, so this reduces to
        // whichever pole contrasts better with the accent alone.
        var accentForeground = worstContrastWithBlack >= worstContrastWithWhite ? black : white;

        return new CustomThemePalette(
            isDark,
            windowStart.Hex,
            windowEnd.Hex,
            windowStart.Hex,
            windowEnd.Hex,
            sidebarStart.Hex,
            sidebarEnd.Hex,
            panelStart.Hex,
            panelEnd.Hex,
            inputStart.Hex,
            inputEnd.Hex,
            normalized,
            normalized,
            neutralBorder.Hex,
            subtleBorder.Hex,
            primary.Hex,
            secondary.Hex,
            selectedText.Hex,
            separator.Hex,
            panelStart.Hex,
            primary.Hex,
            warmAccent.Hex,
            accentForeground.Hex,
            accentText.Hex,
            accentMuted.Hex,
            hover.Hex,
            pressed.Hex,
            selectedBackground.Hex,
            selectedText.Hex,
            focus.Hex);
    }

    /// <summary>
    /// Returns false for null, blank or malformed input. A null trimmed value has no length, fails
    /// the 7-or-9 test, and short-circuits before indexing.
    /// </summary>
    public static bool TryNormalizeAccent(string? value, out string normalized)
    {
        normalized = string.Empty;
        var trimmed = value?.Trim();
        if ((trimmed?.Length is not 7 and not 9) || trimmed[0] != '#' ||
            !trimmed.AsSpan(1).ContainsOnlyHex())
        {
            return false;
        }

        // Uppercasing makes equal colors compare equal as strings; for example " #80ff0000 "
        // becomes "#80FF0000".
        normalized = trimmed.ToUpperInvariant();
        // A fully opaque alpha is dropped, so "#FF3366CC" becomes "#3366CC"; the 7-character form
        // is what the opaque checks elsewhere require.
        if (normalized!.Length == 9 &&
            normalized.AsSpan(1, 2).SequenceEqual("FF"))
        {
            normalized = '#' + normalized[3..];
        }

        return true;
    }

    /// <summary>
    /// Blends the accent over the background by the accent's alpha. An opaque accent mixes at 1.0
    /// and comes back unchanged; the background may be given as #FFRRGGBB, since normalization
    /// shortens it to 7 characters.
    /// </summary>
    public static string CompositeAccent(string accentHex, string opaqueBackground)
    {
        if (!TryNormalizeAccent(accentHex, out var accent) ||
            !TryNormalizeAccent(opaqueBackground, out var background) ||
            background.Length != 7)
        {
            throw new ArgumentException("Expected an sRGB accent and an opaque #RRGGBB background.");
        }

        var alpha = Alpha(accent) / 255.0;
        return Rgb.Mix(Rgb.Parse(background), Rgb.Parse(accent), alpha).Hex;
    }

    /// <summary>
    /// Expects a normalized string; any length other than 9 means no alpha byte, so it is treated
    /// as opaque.
    /// </summary>
    private static byte Alpha(string normalized)
    {
        if (normalized.Length != 9)
        {
            return 255;
        }

        return byte.Parse(normalized.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Both inputs must be opaque after normalization, so translucent colors are rejected rather
    /// than composited.
    /// </summary>
    public static double ContrastRatio(string foreground, string background)
    {
        if (!TryNormalizeAccent(foreground, out var first) || first.Length != 7 ||
            !TryNormalizeAccent(background, out var second) || second.Length != 7)
        {
            throw new ArgumentException("Expected opaque #RRGGBB colors.");
        }

        return Contrast(Rgb.Parse(first), Rgb.Parse(second));
    }

    private static Rgb Tint(string basis, Rgb accent, double amount)
    {
        return Rgb.Mix(Rgb.Parse(basis), accent, amount);
    }

    /// <summary>
    /// Returns the initial color if it already passes. Otherwise it bisects the mix fraction
    /// between the initial color and the target. It throws only when even the pure target fails on
    /// some surface.
    /// </summary>
    private static Rgb Readable(Rgb initial, Rgb[] backgrounds, Rgb target, double minimum)
    {
        bool Satisfies(Rgb candidate) =>
            backgrounds.All(background => Contrast(candidate, background) >= minimum);

        if (Satisfies(initial))
        {
            return initial;
        }

        if (!Satisfies(target))
        {
            throw new InvalidOperationException("Theme surface range cannot meet its contrast target.");
        }

        var low = 0.0;
        var high = 1.0;
        // Starts at the target, which is already known to pass, so the result passes even if no
        // midpoint does.
        var result = target;
        // After 18 halvings the fraction is within 1/262144, which moves any channel by under
        // 0.001 before rounding, far below one 8-bit step.
        for (var iteration = 0; iteration < 18; iteration++)
        {
            var middle = (low + high) / 2.0;
            var candidate = Rgb.Mix(initial, target, middle);
            if (Satisfies(candidate))
            {
                // A passing midpoint tightens the upper bound, steering toward the smallest shift
                // that still passes.
                high = middle;
                result = candidate;
            }
            else
            {
                low = middle;
            }
        }

        return result;
    }

    /// <summary>
    /// Symmetric in its arguments and ranges from 1 for identical colors to 21 for black against
    /// white: (1 + 0.05) / (0 + 0.05).
    /// </summary>
    private static double Contrast(Rgb first, Rgb second)
    {
        var a = first.Luminance;
        var b = second.Luminance;
        return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
    }

    /// <summary>
    /// Accepts upper and lower case digits; an empty span returns true, but callers have already
    /// required 6 or 8 digits.
    /// </summary>
    private static bool ContainsOnlyHex(this ReadOnlySpan<char> text)
    {
        foreach (var character in text)
        {
            if (!char.IsAsciiHexDigit(character))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Opaque 8-bit color; alpha is handled separately as an opacity factor by the callers.
    /// </summary>
    private readonly record struct Rgb(byte R, byte G, byte B)
    {
        internal string Hex => $"#{R:X2}{G:X2}{B:X2}";

        /// <summary>
        /// Relative luminance from 0 for black to 1 for white, weighting green most heavily.
        /// </summary>
        internal double Luminance =>
            0.2126 * Linear(R) +
            0.7152 * Linear(G) +
            0.0722 * Linear(B);

        /// <summary>
        /// Undoes sRGB gamma, using a linear segment at and below 0.04045 and a power curve above
        /// it.
        /// </summary>
        private static double Linear(byte channel)
        {
            var value = channel / 255.0;
            return value <= 0.04045
                ? value / 12.92
                : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        /// <summary>
        /// Reads the last six digits, so a #AARRGGBB string yields its color channels and its alpha
        /// is ignored; input must already be validated.
        /// </summary>
        internal static Rgb Parse(string hex)
        {
            return new Rgb(
                byte.Parse(hex.AsSpan(hex.Length - 6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                byte.Parse(hex.AsSpan(hex.Length - 4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                byte.Parse(hex.AsSpan(hex.Length - 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Linear interpolation per channel with rounding: a channel of 100 mixed toward 200 at
        /// 0.25 gives 125. Every caller passes amounts between 0 and 1, which keeps results in byte
        /// range.
        /// </summary>
        internal static Rgb Mix(Rgb first, Rgb second, double amount)
        {
            return new Rgb(
                (byte)Math.Round(first.R + (second.R - first.R) * amount),
                (byte)Math.Round(first.G + (second.G - first.G) * amount),
                (byte)Math.Round(first.B + (second.B - first.B) * amount));
        }
    }
}

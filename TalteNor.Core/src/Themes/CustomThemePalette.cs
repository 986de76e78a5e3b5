namespace TalteNor.Core.Themes;

/// <summary>
/// The color slots available to a user-authored theme.
/// </summary>
public sealed record CustomThemePalette(
    bool IsDark,
    string WindowStart,
    string WindowEnd,
    string GlassStart,
    string GlassEnd,
    string SidebarStart,
    string SidebarEnd,
    string PanelStart,
    string PanelEnd,
    string InputStart,
    string InputEnd,
    string AccentStart,
    string AccentEnd,
    string Border,
    string SubtleBorder,
    string TextPrimary,
    string TextSecondary,
    string ControlForeground,
    string Separator,
    string TooltipBackground,
    string TooltipForeground,
    string WarmAccent,
    string AccentForeground,
    string AccentText,
    string AccentMuted,
    string Hover,
    string Pressed,
    string SelectedBackground,
    string SelectedForeground,
    string FocusBorder);

/*
 * Immutable description of one tab listed in a settings page's Tabs.
 */
namespace TalteNor.Core.SettingsPresentation;

/// <summary>
/// Tabs with the same Id and TitleKey compare equal.
/// </summary>
public sealed record SettingsTabDefinition(
    string Id,
    string TitleKey);

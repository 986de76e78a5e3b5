/*
 * Immutable description of a settings page and its ordered tabs.
 */
using System.Collections.Generic;

namespace TalteNor.Core.SettingsPresentation;

/// <summary>
/// Record equality compares Tabs by list reference, not element by element.
/// </summary>
public sealed record SettingsPageDefinition(
    string Id,
    string GroupId,
    string TitleKey,
    string DescriptionKey,
    string GlyphId,
    IReadOnlyList<SettingsTabDefinition> Tabs);

/*
 * Declares a record describing one settings glyph's drawing data.
 */
namespace TalteNor.Core.SettingsPresentation;

public sealed record SettingsGlyphDefinition(string Id, string SourceName, string PathData, string Svg,
    double StrokeWidth = 1.7, double ViewBoxSize = 24d);

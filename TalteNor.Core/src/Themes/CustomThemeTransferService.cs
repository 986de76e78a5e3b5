/*
 * Holds a planned theme import with its added and replaced counts, and an IOException subclass
 * carrying a transfer failure reason.
 */
using System;
using System.IO;

namespace TalteNor.Core.Themes;

public sealed record CustomThemeImportPlan(
    CustomThemeDefinition[] Themes,
    int Added,
    int Replaced);

public sealed class CustomThemeTransferException(
    CustomThemeTransferFailure reason,
    string? message = null,
    Exception? inner = null) : IOException(message, inner)
{
    public CustomThemeTransferFailure Reason { get; } = reason;
}

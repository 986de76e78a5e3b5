/*
 * Immutable record with value equality, holding overlap rows, confidence and optional horizontal
 * offset.
 */
namespace TalteNor.Core;

public sealed record ImageOverlapMatch(
    int OverlapRows,
    double Confidence,
    int HorizontalOffset = 0);

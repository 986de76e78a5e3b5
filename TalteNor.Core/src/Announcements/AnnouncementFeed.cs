/*
 * Holds one parsed announcement feed with its ordering keys, canonical JSON and fingerprint.
 */
namespace TalteNor.Core.Announcements;

internal sealed record AnnouncementFeed(
    long Sequence,
    DateTimeOffset GeneratedAt,
    IReadOnlyList<AnnouncementEntry> Entries,
    string CanonicalJson,
    string Fingerprint,
    string? FeedId = null);

/*
 * Groups announcement items with whether they came from cache, when they were fetched, and the
 * fetch status.
 */
using System;
using System.Collections.Generic;

namespace TalteNor.Core.Announcements;

public sealed record AnnouncementSnapshot(
    IReadOnlyList<AnnouncementItem> Items,
    bool IsCached,
    DateTimeOffset? FetchedAt,
    AnnouncementFetchStatus Status,
    string? FeedId = null)
{
    /// <summary>
    /// Empty has no items and no fetch time, yet reports IsCached true and Cached status.
    /// </summary>
    public static AnnouncementSnapshot Empty { get; } = new([], true, null, AnnouncementFetchStatus.Cached);
}

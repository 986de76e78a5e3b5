/*
 * Describes one published announcement: id and revision, platform, importance, publish and display
 * window, version bounds, an optional link, and its texts keyed by string.
 */
using System;
using System.Collections.Generic;

namespace TalteNor.Core.Announcements;

/// <summary>
/// A null NotBefore, ExpiresAt or version bound leaves that limit unset.
/// </summary>
internal sealed record AnnouncementEntry(
    string Id,
    int Revision,
    AnnouncementPlatform Platform,
    AnnouncementImportance Importance,
    DateTimeOffset PublishedAt,
    DateTimeOffset? NotBefore,
    DateTimeOffset? ExpiresAt,
    Version? MinimumVersion,
    Version? MaximumVersion,
    Uri? Link,
    IReadOnlyDictionary<string, AnnouncementContent> Translations,
    string? PublicationId = null);

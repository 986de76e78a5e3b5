/*
 * One announcement ready to show, with a single text, a non-null link and whether it has been
 * read.
 */
using System;

namespace TalteNor.Core.Announcements;

public sealed record AnnouncementItem(
    string Id,
    int Revision,
    AnnouncementImportance Importance,
    string Title,
    string Body,
    string LinkText,
    Uri Link,
    DateTimeOffset PublishedAt,
    DateTimeOffset? ExpiresAt,
    bool IsRead,
    string? AcknowledgementId = null);

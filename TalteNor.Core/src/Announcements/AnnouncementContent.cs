/*
 * Holds one translation's title, body and link text for an announcement.
 */
namespace TalteNor.Core.Announcements;

internal sealed record AnnouncementContent(
    string Title,
    string Body,
    string LinkText);

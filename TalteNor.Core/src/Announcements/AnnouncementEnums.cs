/*
 * Holds the target platforms, importance levels and fetch outcome values used by the announcement
 * code.
 */
namespace TalteNor.Core.Announcements;

public enum AnnouncementPlatform
{
    Windows,
    MacOS,
}

public enum AnnouncementImportance
{
    Normal,
    Important,
}

public enum AnnouncementFetchStatus
{
    Cached,
    Updated,
    NotModified,
    Unavailable,
    StorageUnavailable,
}

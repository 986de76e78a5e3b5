namespace TalteNor.Core.Announcements;

public static class AnnouncementPollingPolicy
{
    // Non-forced lookups are throttled.
    public static TimeSpan CheckInterval { get; } = TimeSpan.FromMinutes(1);
}

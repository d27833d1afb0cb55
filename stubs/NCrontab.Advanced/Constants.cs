// Stand-in for the NCrontab.Advanced library (outside code that no registry here serves): written from this program's calls.
namespace NCrontab.Advanced;

public static class Constants
{
    /// <summary>The number each weekday has in a cron day-of-week field (Sunday 0 to Saturday 6).</summary>
    public static readonly IReadOnlyDictionary<DayOfWeek, int> CronDays =
        Enum.GetValues<DayOfWeek>().ToDictionary(day => day, day => (int)day);
}

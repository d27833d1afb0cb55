// Stand-in for the NCrontab.Advanced library (outside code that no registry here serves): written from this program's calls.
namespace NCrontab.Advanced.Enumerations;

/// <summary>Which fields a cron string has: minute hour day month day-of-week, plus an optional
/// leading seconds field and an optional trailing years field.</summary>
public enum CronStringFormat
{
    Default,
    WithYears,
    WithSeconds,
    WithSecondsAndYears
}

public enum CrontabFieldKind
{
    Second,
    Minute,
    Hour,
    Day,
    Month,
    DayOfWeek,
    Year
}

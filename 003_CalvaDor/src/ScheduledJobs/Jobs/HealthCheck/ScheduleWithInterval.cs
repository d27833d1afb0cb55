namespace CalvaDor.ScheduledJobs.Jobs.HealthCheck;

/// <summary>
/// A schedule given both as the interval between runs and as the five-field cron expression
/// that fires at that interval (the health check job reads both).
/// </summary>
public class ScheduleWithInterval
{
    ScheduleWithInterval(TimeSpan interval, string cronExpression)
    {
        Interval = interval;
        CronExpression = cronExpression;
    }

    public TimeSpan Interval { get; }
    public string CronExpression { get; }

    /// <summary>
    /// Once a day, at midnight UTC (before any schedule offset is applied).
    /// </summary>
    public static ScheduleWithInterval Daily() => new(TimeSpan.FromDays(1), "0 0 * * *");
}

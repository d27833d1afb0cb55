namespace Octopus.Core.Features.ScheduledJobs.Scheduling;

/// <summary>
/// Fixed spans the scheduled jobs use, for example to spread a job's start over an hour.
/// </summary>
public static class Constants
{
    public const int OneHourInSeconds = 60 * 60;
}

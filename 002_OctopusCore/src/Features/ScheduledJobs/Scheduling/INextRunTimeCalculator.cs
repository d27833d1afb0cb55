/*
 * Works out when scheduled jobs should next run, either from cron expressions or from a fixed
 * interval with jitter. The constant holds the name of the environment variable for a schedule
 * offset in minutes. The cron-with-offset methods return NodaTime Instants, while the other two
 * return DateTimeOffset.
 */
using System;

// ReSharper disable once CheckNamespace
namespace Octopus.Core.Features.ScheduledJobs.Scheduling;

public interface INextRunTimeCalculator
{
    public const string ScheduleOffsetEnvironmentVariable = "OCTOPUS__RecurringJobs__ScheduleOffsetMinutes";
    /// <summary>
    /// The cron string is given without its minutes field, as the parameter name states.
    /// </summary>
    DateTimeOffset GetNextBasedOnCronWithConstantRandomMinutes(string cronWithoutMinutes, NextRunTimeCalculator.Offset offset);
    DateTimeOffset GetNextRunTimeWithJitter(TimeSpan interval, TimeSpan jitter);
    NodaTime.Instant GetNextBasedOnUtcCronWithScheduleOffset(string cron, NextRunTimeCalculator.Offset jobTypeOffset);
    /// <summary>
    /// Overload that works from the time of the last run instead of a job-type offset.
    /// </summary>
    NodaTime.Instant GetNextBasedOnUtcCronWithScheduleOffset(string cron, NodaTime.Instant lastRun);
    /// <summary>
    /// Returns a yes or no rather than a time, with the length of the run window given as a
    /// NodaTime Duration.
    /// </summary>
    bool ShouldRunBasedOnCronWithScheduleOffset(string cron, NodaTime.Duration runWindowDuration);
}

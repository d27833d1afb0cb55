/*
 * Declares two forms of a scheduled job contract. The non-generic form exposes its scheduled task
 * type as a Type, while the generic form fixes that type through its type parameter. Both forms
 * report the time until the next trigger and whether they are enabled, and say which leadership
 * ranks they apply to.
 */
using System;
using Octopus.Core.Model.Clustering;

namespace CalvaDor.Schedules
{
    public interface IRunOnASchedule
    {
        TimeSpan GetTimeUntilNextTrigger();
        bool IsEnabled { get; set; }

        bool AppliesToLeadershipRank(LeadershipRank rank);

        Type ScheduledTaskType { get; }
    }

    public interface IRunOnASchedule<TScheduledTask> where TScheduledTask : IScheduledTask
    {
        TimeSpan GetTimeUntilNextTrigger();
        bool IsEnabled { get; set; }

        bool AppliesToLeadershipRank(LeadershipRank rank);
    }
}

/*
 * Wraps a schedule typed to one scheduled task so it can be handled as a non-generic
 * IRunOnASchedule. Interval, enabled flag and leadership checks pass straight through to the inner
 * schedule, and ScheduledTaskType reports which task type it drives.
 */
using System;
using Octopus.Core.Model.Clustering;

namespace CalvaDor.Schedules
{
    public class RunOnAScheduleAdapter<TScheduledTask> : IRunOnASchedule where TScheduledTask : IScheduledTask
    {
        readonly IRunOnASchedule<TScheduledTask> innerSchedule;

        public RunOnAScheduleAdapter(IRunOnASchedule<TScheduledTask> innerSchedule)
        {
            this.innerSchedule = innerSchedule;
        }
        public TimeSpan GetTimeUntilNextTrigger()
        {
            return innerSchedule.GetTimeUntilNextTrigger();
        }

        public bool IsEnabled
        {
            get => innerSchedule.IsEnabled;
            set => innerSchedule.IsEnabled = value;
        }

        public bool AppliesToLeadershipRank(LeadershipRank rank)
        {
            return innerSchedule.AppliesToLeadershipRank(rank);
        }

        public Type ScheduledTaskType => typeof(TScheduledTask);
    }
}

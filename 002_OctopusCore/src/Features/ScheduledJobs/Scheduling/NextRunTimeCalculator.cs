using NodaTime;
using Octopus.Core.Properties;
using Octopus.Core.Util;
using Octopus.Time;
using IClock = Octopus.Time.IClock;

namespace Octopus.Core.Features.ScheduledJobs.Scheduling
{
    public class NextRunTimeCalculator : INextRunTimeCalculator
    {
        readonly IRandomConstant randomConstant;
        readonly IClock clock;
        readonly Duration scheduleOffset;

        public NextRunTimeCalculator(IRandomConstant randomConstant, IClock clock)
            : this(randomConstant, clock, EnvironmentVariables.TryGetOrDefault("OCTOPUS__RecurringJobs__ScheduleOffsetMinutes", 0))
        {
        }

        public NextRunTimeCalculator(IRandomConstant randomConstant, IClock clock, int offsetValueInMinutes)
        {
            this.randomConstant = randomConstant;
            this.clock = clock;
            this.scheduleOffset = Duration.FromMinutes(offsetValueInMinutes);
        }

        public DateTimeOffset GetNextBasedOnCronWithConstantRandomMinutes(string cronWithoutMinutes, Offset offset)
        {
            // The random minute lies between 5 and 45, and the per-job offset shifts it further;
            // e.g. random 20 plus offset 7 gives minute 27, so jobs sharing a random value still
            // run in a fixed order.
            var minute = randomConstant.Get(5, 45) + (int)offset;
            var cron = $"{minute} {cronWithoutMinutes}";
            var parsed = CronExpressionParser.Parse(cron);
            // Evaluated against local time, unlike the UTC cron methods below.
            var nextOccurrence = parsed.GetNextOccurrence(clock.GetLocalTime().DateTime);
            return nextOccurrence;
        }

        public DateTimeOffset GetNextRunTimeWithJitter(TimeSpan interval, TimeSpan jitter)
        {
            var jitterHalf = jitter.TotalMinutes / 2d;
            // Gives a value spread evenly across plus or minus half the jitter; e.g. a 10 minute
            // jitter shifts the run by anywhere from -5 to +5 minutes.
            var jitterValue = (Random.Shared.NextDouble() * jitter.TotalMinutes) - jitterHalf;
            var nextRun = clock.GetUtcTime();
            nextRun = nextRun.Add(interval);
            nextRun = nextRun.AddMinutes(jitterValue);
            return nextRun;
        }

        public Instant GetNextBasedOnUtcCronWithScheduleOffset(string cron, Offset jobTypeOffset)
        {
            // The clock's UTC offset is dropped by taking UtcDateTime, so Instant conversion
            // always gets a UTC-kind value.
            var now = Instant.FromDateTimeUtc(clock.GetUtcTime().UtcDateTime);
            // The environment-configured offset and the job-type offset add up; e.g. 10 minutes
            // plus offset 4 gives 14 minutes.
            var offset = scheduleOffset + Duration.FromMinutes((int)jobTypeOffset);
            return GetNextBasedOnUtcCronWithScheduleOffset(cron, offset, now);
        }

        public Instant GetNextBasedOnUtcCronWithScheduleOffset(string cron, Instant lastRun)
        {
            return GetNextBasedOnUtcCronWithScheduleOffset(cron, scheduleOffset, lastRun);
        }

        public bool ShouldRunBasedOnCronWithScheduleOffset(string cron, Duration runWindowDuration)
        {
            // True when an occurrence of the (offset) cron fell within the run window that ends now.
            var now = Instant.FromDateTimeUtc(clock.GetUtcTime().UtcDateTime);
            return GetNextBasedOnUtcCronWithScheduleOffset(cron, scheduleOffset, now - runWindowDuration) <= now;
        }

        private Instant GetNextBasedOnUtcCronWithScheduleOffset(string cron, Duration scheduleOffset, Instant lastRun)
        {
            // The cron is evaluated on a clock shifted back by the offset, and the offset is added
            // back after. E.g. with a 10 minute offset, an hourly cron at minute 0 and a last run
            // at 12:05, the virtual time is 11:55, the next occurrence is 12:00, and the result is
            // 12:10.
            var virtualNow = lastRun - scheduleOffset;
            var parsed = CronExpressionParser.Parse(cron);
            var nextOccurrence = parsed.GetNextOccurrence(virtualNow.ToDateTimeUtc());
            // The parser returns an unspecified kind; marking it UTC is needed for FromDateTimeUtc
            // to accept it.
            var nextOccurrenceUtc = DateTime.SpecifyKind(nextOccurrence, DateTimeKind.Utc);
            var instantUtc = Instant.FromDateTimeUtc(nextOccurrenceUtc);
            return instantUtc + scheduleOffset;
        }

        /// <summary>
        /// Adds a constant offset, to the scheduled start of a constant random number of minutes between 05 and 45, to deliberately separate the execution
        /// of specific jobs regardless of where the random number falls. This should ensure (in most cases) that the order we run the jobs each day is constant.
        ///
        /// Many jobs run on (say) the 15th minute each hour, which is an unnecessary processing bottleneck. In theory we could switch them all to run every 15 minutes,
        /// though this could change the time of day that they'd all run each day. Doing this, ensures jobs run as closely as we can predict when they are scheduled,
        /// and avoids unnecessary bottlenecks "late" in the hour if a random number close to 45 were chosen (and jobs don't appear to "run late").
        /// </summary>
        public enum Offset
        {
            /// <summary>
            /// Picking zero means this job runs on the planned minute because everything else is random.
            /// </summary>
            QueueApplyRetentionPolicyTasksJob = 0,
            QueueAutomaticDeprovisioningRuleTasksJob = 3,
            FailOrphanedTasksJob = 4,
            QueueSynchronizeExternalSecurityGroupsTaskJob = 5,
            RaiseExpiryEventsJob = 6,
            QueueSystemIntegrityCheckTaskJob = 7,
            RotateSigningKeysJob = 8,
            ImportExportTaskCleanerJob = 9,

            RaiseLimitEventsJob = 10,
            Eleven = 11,
        }
    }
}

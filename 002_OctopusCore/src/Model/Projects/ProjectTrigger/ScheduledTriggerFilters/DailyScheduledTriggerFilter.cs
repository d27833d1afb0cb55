/*
 * Models schedules that fire daily at a start time, or at an hourly or per-minute interval. The
 * filter type can be passed in, so other schedule types can reuse the class with their own type.
 * Both public constructors run the same sequence: set Interval, force RunType to ScheduledTime,
 * then check StartTime and the interval fields against those values. Because RunType is
 * ScheduledTime during construction, a null startTime always throws in the public constructors.
 * ChangeRunType can later move to another run type, except for OnceDaily. DeepClone copies every
 * field through the copy constructor.
 */
using Newtonsoft.Json;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Resources.Triggers.ScheduledTriggers;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters
{
    [GenerateIDeepCloneable]
    public partial class DailyScheduledTriggerFilter : ScheduleTriggerFilter
    {
        [JsonConstructor]
        protected DailyScheduledTriggerFilter() : base(TriggerFilterType.DailySchedule)
        {
        }

        /// <summary>
        /// Lets a derived class choose its filter type without setting any fields, leaving all
        /// checks to it.
        /// </summary>
        protected DailyScheduledTriggerFilter(TriggerFilterType scheduleType) : base(scheduleType)
        {
        }

        public DailyScheduledTriggerFilter(TriggerFilterType scheduleType, DailyScheduledTriggerInterval interval, string? timezone, DateTime? startTime = null, short? hourInterval = null, short? minuteInterval = null)
            : base(scheduleType, timezone)
        {
            ChangeInterval(interval);
            RunType = ScheduledTriggerFilterRunType.ScheduledTime;
            ChangeStartTime(startTime);
            ChangeHourInterval(hourInterval);
            ChangeMinuteInterval(minuteInterval);
        }

        public DailyScheduledTriggerFilter(DailyScheduledTriggerInterval interval, string? timezone, DateTime? startTime = null, short? hourInterval = null, short? minuteIntervalInterval = null)
            : base(TriggerFilterType.DailySchedule, timezone)
        {
            ChangeInterval(interval);
            // Setting RunType before ChangeStartTime is what makes the start time mandatory at
            // construction.
            RunType = ScheduledTriggerFilterRunType.ScheduledTime;
            ChangeStartTime(startTime);
            ChangeHourInterval(hourInterval);
            ChangeMinuteInterval(minuteIntervalInterval);
        }

        public DateTime? StartTime { get; private set; }

        public ScheduledTriggerFilterRunType RunType { get; private set; }

        public DailyScheduledTriggerInterval Interval { get; private set; }

        public short? HourInterval { get; private set; }

        public short? MinuteInterval { get; private set; }

        public void ChangeStartTime(DateTime? startTime)
        {
            // The start time is required only when RunType is ScheduledTime; for other run types a
            // null is accepted and stored.
            if(RunType == ScheduledTriggerFilterRunType.ScheduledTime && startTime == null)
                throw new DomainException("Daily scheduled triggers must have a start time when the run type is scheduled");

            StartTime = startTime;
        }

        public void ChangeRunType(ScheduledTriggerFilterRunType runType)
        {
            // OnceDaily allows only ScheduledTime. Changing the run type does not clear or recheck
            // StartTime, and changing Interval later does not recheck RunType.
            if(Interval == DailyScheduledTriggerInterval.OnceDaily && runType != ScheduledTriggerFilterRunType.ScheduledTime)
                throw new DomainException("Run once daily scheduled triggers must have a `Scheduled Time` run type");

            RunType = runType;
        }

        public void ChangeInterval(DailyScheduledTriggerInterval? interval)
        {
            if (interval == null)
                throw new DomainException("The interval must be set for daily scheduled triggers");

            Interval = interval.Value;
        }

        public void ChangeHourInterval(short? hourInterval)
        {
            // The hour interval is mandatory only for OnceHourly. For example, Interval OnceHourly
            // with null throws, while Interval OnceDaily with null is accepted.
            if(Interval == DailyScheduledTriggerInterval.OnceHourly && hourInterval == null)
                throw new DomainException("Must set an hourly interval for once hourly daily scheduled triggers");

            HourInterval = hourInterval;
        }

        public void ChangeMinuteInterval(short? minuteInterval)
        {
            if (Interval == DailyScheduledTriggerInterval.OnceEveryMinute && minuteInterval == null)
                throw new DomainException("Must set a minute interval for once every minute daily scheduled triggers");

            MinuteInterval = minuteInterval;
        }

        /// <summary>
        /// No Change methods are called here, so copied values are not checked again.
        /// </summary>
        protected DailyScheduledTriggerFilter(DailyScheduledTriggerFilter source) : base(source)
        {
            StartTime = source.StartTime;
            RunType = source.RunType;
            Interval = source.Interval;
            HourInterval = source.HourInterval;
            MinuteInterval = source.MinuteInterval;
        }

        public override DailyScheduledTriggerFilter DeepClone() => new DailyScheduledTriggerFilter(this);
    }
}

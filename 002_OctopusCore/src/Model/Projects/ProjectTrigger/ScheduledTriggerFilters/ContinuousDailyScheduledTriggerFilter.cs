/*
 * Models a schedule that fires repeatedly during the day on selected weekdays, at an hourly or
 * per-minute interval. The public constructor calls ChangeInterval first because
 * ChangeHourInterval and ChangeMinuteInterval decide what is required from the stored Interval.
 * OnceHourly needs an hour interval and OnceEveryMinute needs a minute interval. At least one
 * weekday must be chosen. RunAfter and RunUntil have public setters with no checks, and DeepClone
 * copies every field through the protected copy constructor.
 */
using Newtonsoft.Json;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Resources.Triggers.ScheduledTriggers;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters
{
    [GenerateIDeepCloneable]
    public partial class ContinuousDailyScheduledTriggerFilter : ScheduleTriggerFilter
    {
        /// <summary>
        /// Used for deserialization: it sets only the filter type, so none of the checks run.
        /// </summary>
        [JsonConstructor]
        protected ContinuousDailyScheduledTriggerFilter() : base(TriggerFilterType.ContinuousDailySchedule)
        {
        }

        public ContinuousDailyScheduledTriggerFilter(DailyScheduledTriggerInterval interval, DaysOfWeek daysOfWeek, string? timezone, short? hourInterval = null, short? minuteInterval = null) : base(TriggerFilterType.ContinuousDailySchedule, timezone)
        {
            ChangeInterval(interval);
            ChangeDaysOfWeek(daysOfWeek);
            ChangeHourInterval(hourInterval);
            ChangeMinuteInterval(minuteInterval);
        }

        public DateTime RunAfter { get; set; }

        public DateTime RunUntil { get; set; }

        public DailyScheduledTriggerInterval Interval { get; private set; }

        public short? HourInterval { get; private set; }

        public short? MinuteInterval { get; private set; }

        public DaysOfWeek DaysOfWeek { get; private set; }

        public void ChangeInterval(DailyScheduledTriggerInterval? interval)
        {
            // Null is rejected with a DomainException; any other value is stored as is.
            if (interval == null)
                throw new DomainException("Continuous Daily Scheduled Trigger Filter Intervals must not be null");

            Interval = interval.Value;
        }

        public void ChangeHourInterval(short? hourInterval)
        {
            // Checked against the current Interval only. Changing Interval afterwards does not
            // recheck HourInterval, and a value is stored even when Interval is not OnceHourly.
            if(Interval == DailyScheduledTriggerInterval.OnceHourly && hourInterval == null)
                throw new DomainException("Must set an hourly interval for once hourly continuous daily scheduled triggers");

            HourInterval = hourInterval;
        }

        public void ChangeMinuteInterval(short? minuteInterval)
        {
            // Same rule for minutes: with Interval OnceEveryMinute, a null minuteInterval throws,
            // while with OnceHourly a null is accepted.
            if (Interval == DailyScheduledTriggerInterval.OnceEveryMinute && minuteInterval == null)
                throw new DomainException("Must set a minute interval for once every minute continuous daily scheduled triggers");

            MinuteInterval = minuteInterval;
        }

        public void ChangeDaysOfWeek(DaysOfWeek daysOfWeek)
        {
            // None, meaning no day selected, is rejected.
            if (daysOfWeek == DaysOfWeek.None)
                throw new DomainException("There must be at least one day selected for continuous daily scheduled triggers");

            DaysOfWeek = daysOfWeek;
        }

        protected ContinuousDailyScheduledTriggerFilter(ContinuousDailyScheduledTriggerFilter source) : base(source)
        {
            RunAfter = source.RunAfter;
            RunUntil = source.RunUntil;
            Interval = source.Interval;
            HourInterval = source.HourInterval;
            MinuteInterval = source.MinuteInterval;
            DaysOfWeek = source.DaysOfWeek;
        }

        public override ContinuousDailyScheduledTriggerFilter DeepClone() => new ContinuousDailyScheduledTriggerFilter(this);
    }
}

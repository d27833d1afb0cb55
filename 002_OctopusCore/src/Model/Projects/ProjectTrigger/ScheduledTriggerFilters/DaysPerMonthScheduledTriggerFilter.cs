/*
 * Models a monthly schedule at a given start time, either on a specific date of the month or on an
 * ordinal weekday. ChangeMonthlyScheduleType must run first, as the constructor does, because the
 * DateOfMonth, DayNumberOfMonth and DayOfWeek checks read the stored MonthlyScheduleType. That
 * type decides which of those fields is required; the others may be null. DeepClone copies every
 * field through the copy constructor.
 */
using Newtonsoft.Json;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Resources.Triggers.ScheduledTriggers;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using DayOfWeek = CalvaDor.MessageContracts.Features.ProjectTriggers.DayOfWeek;

namespace Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters
{
    [GenerateIDeepCloneable]
    public partial class DaysPerMonthScheduledTriggerFilter : ScheduleTriggerFilter
    {

        /// <summary>
        /// Used for deserialization: it sets only the filter type, so none of the checks run.
        /// </summary>
        [JsonConstructor]
        protected DaysPerMonthScheduledTriggerFilter() : base(TriggerFilterType.DaysPerMonthSchedule)
        {
        }

        public DaysPerMonthScheduledTriggerFilter(MonthlyScheduleType monthlyScheduleType, DateTime startTime, string? timezone, string? dateOfMonth = null, string? dayNumberOfMonth = null, DayOfWeek? dayOfWeek = null)
            : base(TriggerFilterType.DaysPerMonthSchedule, timezone)
        {
            ChangeMonthlyScheduleType(monthlyScheduleType);
            ChangeStartTime(startTime);
            ChangeDateOfMonth(dateOfMonth);
            ChangeDayNumberOfMonth(dayNumberOfMonth);
            ChangeDayOfWeek(dayOfWeek);
        }

        public DateTime StartTime { get; private set; }

        public MonthlyScheduleType MonthlyScheduleType { get; private set; }

        public string? DateOfMonth { get; private set; }

        public string? DayNumberOfMonth { get; private set; }

        public DayOfWeek? DayOfWeek { get; private set; }

        /// <summary>
        /// Takes a nullable value although the property is not nullable; a null becomes a
        /// DomainException.
        /// </summary>
        public void ChangeStartTime(DateTime? startTime)
        {
            if (startTime == null)
                throw new DomainException("The start time must not be null for days per month scheduled triggers");

            StartTime = startTime.Value;
        }

        /// <summary>
        /// Changing the type later does not recheck the date or weekday fields already set for the
        /// old type.
        /// </summary>
        public void ChangeMonthlyScheduleType(MonthlyScheduleType? monthlyScheduleType)
        {
            if (monthlyScheduleType == null)
                throw new DomainException("The monthly schedule type must not be null for days per month scheduled triggers");

            MonthlyScheduleType = monthlyScheduleType.Value;
        }

        public void ChangeDateOfMonth(string? dateOfMonth)
        {
            // Required only for the DateOfMonth type. Only null is rejected, so an empty string is
            // stored, and the string's content is never checked.
            if(MonthlyScheduleType == MonthlyScheduleType.DateOfMonth && dateOfMonth == null)
                throw new DomainException("The specific date of the month must be set for days per month type scheduled triggers");

            DateOfMonth = dateOfMonth;
        }

        public void ChangeDayNumberOfMonth(string? dayNumberOfMonth)
        {
            // DayNumberOfMonth and DayOfWeek are both required for the DayOfMonth type; with the
            // DateOfMonth type either may be null.
            if(MonthlyScheduleType == MonthlyScheduleType.DayOfMonth && dayNumberOfMonth == null)
                throw new DomainException("The specific day of the week ordinal must be set on day of the week of every month type scheduled triggers");

            DayNumberOfMonth = dayNumberOfMonth;
        }

        public void ChangeDayOfWeek(DayOfWeek? dayOfWeek)
        {
            if(MonthlyScheduleType == MonthlyScheduleType.DayOfMonth && dayOfWeek == null)
                throw new DomainException("The specific day of the week must be set on day of the week of every month type scheduled triggers");

            DayOfWeek = dayOfWeek;
        }

        protected DaysPerMonthScheduledTriggerFilter(DaysPerMonthScheduledTriggerFilter source) : base(source)
        {
            StartTime = source.StartTime;
            MonthlyScheduleType = source.MonthlyScheduleType;
            DateOfMonth = source.DateOfMonth;
            DayNumberOfMonth = source.DayNumberOfMonth;
            DayOfWeek = source.DayOfWeek;
        }

        public override DaysPerMonthScheduledTriggerFilter DeepClone() => new DaysPerMonthScheduledTriggerFilter(this);
    }
}

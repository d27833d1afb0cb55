/*
 * Converts API recurring-schedule resources back into domain models, mirroring the other mapping
 * class. ToRecurringSchedule dispatches on the resource's Type and calls a per-type builder that
 * uses the model's constructor. Afterwards it can apply the user's UTC offset to the new model.
 * StartDate and EndDate on the resource are not read in this direction, and weekly day names are
 * turned back into the DaysOfWeek flag value.
 */
using System;
using Octopus.Core.Model.DeploymentFreezes.RecurringSchedules;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.DeploymentFreeze.RecurringSchedule;

namespace Octopus.Core.Features.DeploymentFreezes.Mapping
{
    public static class RecurringScheduleResourceExtensionMethods
    {
        /// <summary>
        /// periodHasChanged defaults to true, so callers that omit it always get ChangeUtcOffset
        /// applied with the resource's UserUtcOffsetInMinutes. Passing false skips that call and
        /// keeps whatever offset the constructor produced.
        /// </summary>
        public static RecurringSchedule ToRecurringSchedule(this RecurringScheduleResource source, bool periodHasChanged = true)
        {
            var recurringSchedule = source.Type switch
            {
                RecurringScheduleType.DailyOrMultipleTimesPerDay => (RecurringSchedule)ToDailyRecurringSchedule((DailyRecurringScheduleResource)source),
                RecurringScheduleType.DaysPerWeek => ToWeeklyRecurringSchedule((WeeklyRecurringScheduleResource)source),
                RecurringScheduleType.DaysPerMonth => ToMonthlyRecurringSchedule((MonthlyRecurringScheduleResource)source),
                RecurringScheduleType.DaysPerYear => ToAnnuallyRecurringSchedule((AnnuallyRecurringScheduleResource)source),
                _ => throw new NotImplementedException($"The recurring schedule {source.Type} is not available through the API"),
            };

            // ChangeUtcOffset has to run after construction, because the per-type builders never
            // receive the offset.
            if (periodHasChanged)
            {
                recurringSchedule.ChangeUtcOffset(source.UserUtcOffsetInMinutes);
            }

            return recurringSchedule;
        }

        public static DailyRecurringSchedule ToDailyRecurringSchedule(DailyRecurringScheduleResource source)
        {
            return new DailyRecurringSchedule(
                source.Unit,
                source.EndType,
                source.EndOnDate,
                source.EndAfterOccurrences
            );
        }

        public static WeeklyRecurringSchedule ToWeeklyRecurringSchedule(WeeklyRecurringScheduleResource source)
        {
            return new WeeklyRecurringSchedule(
                source.Unit,
                MapResourceToDaysOfWeek(source.DaysOfWeek),

                source.EndType,
                source.EndOnDate,
                source.EndAfterOccurrences
            );
        }

        /// <summary>
        /// Each name must match an enum name exactly, using ordinal, case-sensitive equality.
        /// Unknown or differently cased entries are ignored, and duplicates change nothing. For
        /// example, ["Friday","monday","Friday"] yields only Friday. A null array becomes an empty
        /// span through AsSpan, which gives no days.
        /// </summary>
        static DaysOfWeek MapResourceToDaysOfWeek(string[] dows)
        {
            // Starts from the enum's zero value, so an empty input maps to no days.
            var daysOfWeek = default(DaysOfWeek);

            if (dows.AsSpan().Contains(DaysOfWeek.Sunday.ToString())) daysOfWeek |= DaysOfWeek.Sunday;
            if (dows.AsSpan().Contains(DaysOfWeek.Monday.ToString())) daysOfWeek |= DaysOfWeek.Monday;
            if (dows.AsSpan().Contains(DaysOfWeek.Tuesday.ToString())) daysOfWeek |= DaysOfWeek.Tuesday;
            if (dows.AsSpan().Contains(DaysOfWeek.Wednesday.ToString())) daysOfWeek |= DaysOfWeek.Wednesday;
            if (dows.AsSpan().Contains(DaysOfWeek.Thursday.ToString())) daysOfWeek |= DaysOfWeek.Thursday;
            if (dows.AsSpan().Contains(DaysOfWeek.Friday.ToString())) daysOfWeek |= DaysOfWeek.Friday;
            if (dows.AsSpan().Contains(DaysOfWeek.Saturday.ToString())) daysOfWeek |= DaysOfWeek.Saturday;

            return daysOfWeek;
        }

        public static MonthlyRecurringSchedule ToMonthlyRecurringSchedule(MonthlyRecurringScheduleResource source)
        {
            return new MonthlyRecurringSchedule(
                source.Unit,
                source.MonthlyScheduleType,
                source.DateOfMonth,
                source.DayNumberOfMonth,
                source.DayOfWeek,

                source.EndType,
                source.EndOnDate,
                source.EndAfterOccurrences
            );
        }

        public static AnnuallyRecurringSchedule ToAnnuallyRecurringSchedule(AnnuallyRecurringScheduleResource source)
        {
            return new AnnuallyRecurringSchedule(
                source.Unit,

                source.EndType,
                source.EndOnDate,
                source.EndAfterOccurrences
            );
        }
    }
}

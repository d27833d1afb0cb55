/*
 * Converts domain recurring-schedule models into API resource objects. ToRecurringScheduleResource
 * reads the schedule's Type, casts it to the matching concrete class and passes it to one of four
 * per-type builders. Each builder copies the shared end settings (Unit, EndType, EndOnDate,
 * EndAfterOccurrences), adds any fields specific to its type, and takes StartDate and EndDate from
 * the optional date tuple. The weekly builder also turns the DaysOfWeek flag value into an array
 * of day-name strings.
 */
using System;
using System.Linq;
using Octopus.Core.Model.DeploymentFreezes.RecurringSchedules;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.DeploymentFreeze.RecurringSchedule;

namespace Octopus.Core.Features.DeploymentFreezes.Mapping
{
    public static class RecurringScheduleExtensionMethods
    {
        /// <summary>
        /// The branch is chosen from Type, not from the object's runtime class, so a Type that
        /// disagrees with the concrete class fails with InvalidCastException. Any Type other than
        /// these four throws NotImplementedException.
        /// </summary>
        public static RecurringScheduleResource ToRecurringScheduleResource(this RecurringSchedule source, (DateTimeOffset? startDate, DateTimeOffset? EndDate)? scheduleDates)
        {
            return source.Type switch
            {
                RecurringScheduleType.DailyOrMultipleTimesPerDay => ToOnceDailyRecurringScheduleResource((DailyRecurringSchedule)source, scheduleDates),
                RecurringScheduleType.DaysPerWeek => ToDaysPerWeekRecurringScheduleResource((WeeklyRecurringSchedule)source, scheduleDates),
                RecurringScheduleType.DaysPerMonth => ToDaysPerMonthRecurringScheduleResource((MonthlyRecurringSchedule)source, scheduleDates),
                RecurringScheduleType.DaysPerYear => ToAnnuallyRecurringScheduleResource((AnnuallyRecurringSchedule)source, scheduleDates),
                _ => throw new NotImplementedException($"The recurring schedule {source.Type} is not available through the API"),
            };
        }

        public static DailyRecurringScheduleResource ToOnceDailyRecurringScheduleResource(DailyRecurringSchedule source, (DateTimeOffset? startDate, DateTimeOffset? EndDate)? scheduleDates)
        {
            // When scheduleDates itself is null, the null-conditional access leaves both StartDate
            // and EndDate null. When it is present, each element can still be null on its own.
            return new DailyRecurringScheduleResource
            {
                Unit = source.Unit,
                EndType = source.EndType,
                EndOnDate = source.EndOnDate,
                EndAfterOccurrences = source.EndAfterOccurrences,
                StartDate = scheduleDates?.startDate,
                EndDate = scheduleDates?.EndDate
            };
        }

        public static WeeklyRecurringScheduleResource ToDaysPerWeekRecurringScheduleResource(WeeklyRecurringSchedule source, (DateTimeOffset? startDate, DateTimeOffset? EndDate)? scheduleDates)
        {
            // The selected days go to the constructor rather than the initializer, already
            // converted into an array of names.
            return new WeeklyRecurringScheduleResource(MapDaysOfWeekToResource(source.DaysOfWeek))
            {
                Unit = source.Unit,
                EndType = source.EndType,
                EndOnDate = source.EndOnDate,
                EndAfterOccurrences = source.EndAfterOccurrences,
                StartDate = scheduleDates?.startDate,
                EndDate = scheduleDates?.EndDate
            };
        }

        /// <summary>
        /// The checks run from Sunday to Saturday, so names come out in that order regardless of
        /// the flag bits' values. For example, Monday|Friday gives ["Monday","Friday"], and a value
        /// with none of these flags gives an empty array. Names come from the enum's ToString,
        /// which is the same text MapResourceToDaysOfWeek matches when converting back.
        /// </summary>
        static string[] MapDaysOfWeekToResource(DaysOfWeek dows)
        {
            var daysOfWeek = new System.Collections.Generic.List<string>();

            if (dows.HasFlag(DaysOfWeek.Sunday)) daysOfWeek.Add(DaysOfWeek.Sunday.ToString());
            if (dows.HasFlag(DaysOfWeek.Monday)) daysOfWeek.Add(DaysOfWeek.Monday.ToString());
            if (dows.HasFlag(DaysOfWeek.Tuesday)) daysOfWeek.Add(DaysOfWeek.Tuesday.ToString());
            if (dows.HasFlag(DaysOfWeek.Wednesday)) daysOfWeek.Add(DaysOfWeek.Wednesday.ToString());
            if (dows.HasFlag(DaysOfWeek.Thursday)) daysOfWeek.Add(DaysOfWeek.Thursday.ToString());
            if (dows.HasFlag(DaysOfWeek.Friday)) daysOfWeek.Add(DaysOfWeek.Friday.ToString());
            if (dows.HasFlag(DaysOfWeek.Saturday)) daysOfWeek.Add(DaysOfWeek.Saturday.ToString());

            return daysOfWeek.ToArray();
        }

        public static MonthlyRecurringScheduleResource ToDaysPerMonthRecurringScheduleResource(MonthlyRecurringSchedule source, (DateTimeOffset? startDate, DateTimeOffset? EndDate)? scheduleDates)
        {
            // All three position fields (DateOfMonth, DayNumberOfMonth, DayOfWeek) are copied as
            // they stand, whichever MonthlyScheduleType is set. Only that type indicates which of
            // them applies.
            return new MonthlyRecurringScheduleResource
            {
                Unit = source.Unit,
                EndType = source.EndType,
                EndOnDate = source.EndOnDate,
                EndAfterOccurrences = source.EndAfterOccurrences,
                MonthlyScheduleType = source.MonthlyScheduleType,
                DateOfMonth = source.DateOfMonth,
                DayNumberOfMonth = source.DayNumberOfMonth,
                DayOfWeek = source.DayOfWeek,

                StartDate = scheduleDates?.startDate,
                EndDate = scheduleDates?.EndDate
            };
        }

        public static AnnuallyRecurringScheduleResource ToAnnuallyRecurringScheduleResource(AnnuallyRecurringSchedule source, (DateTimeOffset? startDate, DateTimeOffset? EndDate)? scheduleDates)
        {
            // An annual schedule carries only the shared end settings and the dates. It adds no
            // fields of its own.
            return new AnnuallyRecurringScheduleResource
            {
                Unit = source.Unit,
                EndType = source.EndType,
                EndOnDate = source.EndOnDate,
                EndAfterOccurrences = source.EndAfterOccurrences,

                StartDate = scheduleDates?.startDate,
                EndDate = scheduleDates?.EndDate
            };
        }
    }
}

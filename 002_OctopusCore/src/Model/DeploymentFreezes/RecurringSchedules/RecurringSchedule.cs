/*
 * Decides whether a moment falls inside a recurring freeze window and finds later windows, for
 * schedules that repeat daily, weekly, monthly or yearly and end never, on a date or after a
 * count. Each public query first shifts its inputs into the schedule's UtcOffset.
 * GetAdjustedDatesForCron then gives the period for occurrence index n, and GetCronScheduleParser
 * turns that period's start into a crontab whose firings are the candidate freeze starts. The
 * Within helpers step n upward until the time lands inside a firing's freeze, and the Upcoming
 * helpers step until a firing lies after the time. The listing overload chains those two lookups
 * to collect several windows in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NCrontab.Advanced;
using Octopus.Core.Converters;
using Octopus.Core.Extensions;
using Octopus.Core.Util;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.MessageContracts.Features.DeploymentFreeze.RecurringSchedule;
using static CalvaDor.MessageContracts.Features.DeploymentFreeze.RecurringSchedule.RecurringScheduleEndType;
using ArgumentException = System.ArgumentException;

namespace Octopus.Core.Model.DeploymentFreezes.RecurringSchedules
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public abstract partial class RecurringSchedule : IDeepCloneable<RecurringSchedule>, IEquatable<RecurringSchedule>
    {
        /// <summary>
        /// Each subclass returns its own copy; the protected copy constructor below copies every
        /// shared property, so a subclass can build on it.
        /// </summary>
        public abstract RecurringSchedule DeepClone();
        /// <summary>
        /// Stays zero until ChangeUtcOffset is called; all schedule arithmetic runs in this offset,
        /// and the windows returned carry it.
        /// </summary>
        public TimeSpan UtcOffset { get; private set; } = TimeSpan.Zero;

        /// <summary>
        /// Unit and UtcOffset are not set here, so a new schedule has Unit 0 and a zero offset
        /// until ChangeUnit and ChangeUtcOffset are called.
        /// </summary>
        protected RecurringSchedule(RecurringScheduleType type,
            RecurringScheduleEndType endType,
            DateTimeOffset? endOnDate,
            int? endAfterOccurrences)
        {
            Type = type;
            EndType = endType;
            EndOnDate = endOnDate;
            EndAfterOccurrences = endAfterOccurrences;
        }

        public RecurringScheduleType Type { get; private set; }
        /// <summary>
        /// Interval multiplier for the occurrence index: GetAdjustedDatesForCron moves period n by
        /// n × Unit days, weeks, months or years, so with 0 every index yields the same period.
        /// </summary>
        public int Unit { get; private set; }
        public RecurringScheduleEndType EndType { get; private set; }
        /// <summary>
        /// Upper bound for OnDate schedules: queries with a time after it get null, and period
        /// iteration stops once a period starts after it.
        /// </summary>
        public DateTimeOffset? EndOnDate { get; private set; }
        public int? EndAfterOccurrences { get; private set; }

        public void ChangeUnit(int unit) => Unit = unit;
        
        /// <summary>
        /// The argument is in minutes, so 330 gives a +05:30 offset and -300 gives -05:00.
        /// </summary>
        public void ChangeUtcOffset(int utcOffsetInMinutes) => UtcOffset = TimeSpan.FromMinutes(utcOffsetInMinutes);

        /// <summary>
        /// Returns the freeze window that contains time, or null. Times before the first freeze
        /// start are rejected at once. Otherwise the inputs are shifted to UtcOffset and the
        /// occurrence-0 period is computed before dispatching on EndType. An OnDate schedule
        /// queried after EndOnDate, or any other end type, falls to null.
        /// </summary>
        public (DateTimeOffset start, DateTimeOffset end)? GetCurrentScheduleDates(DateTimeOffset time,
            DateTimeOffset freezeStart,
            DateTimeOffset freezeEnd)
        {
            if (time < freezeStart)
                return null;

            // Example: with UtcOffset +120 minutes, 10:00+00:00 becomes 12:00+02:00, the same
            // instant shown as the schedule's wall-clock time.
            var (schedulerTime, schedulerFreezeStart, schedulerFreezeEnd) = GetTimesInSpecifiedUtcOffset(time, freezeStart, freezeEnd);

            var (freezeStartTime, freezeEndTime) = GetAdjustedDatesForCron(schedulerFreezeStart, schedulerFreezeEnd);
            return EndType switch
            {
                NumberOfOccurrences => WithinNumberOfOccurrencesSchedule(schedulerTime,
                    schedulerFreezeStart,
                    schedulerFreezeEnd,
                    freezeStartTime,
                    freezeEndTime),
                Never => WithinNeverEndingSchedule(schedulerTime,
                    schedulerFreezeStart,
                    schedulerFreezeEnd,
                    freezeStartTime,
                    freezeEndTime),
                OnDate when time <= EndOnDate => WithinEndOnDateSchedule(schedulerTime,
                    schedulerFreezeStart,
                    schedulerFreezeEnd,
                    freezeStartTime,
                    freezeEndTime),
                _ => null
            };
        }

        /// <summary>
        /// True exactly when GetCurrentScheduleDates finds a window, so it runs the full period
        /// search each time.
        /// </summary>
        public bool IsWithinSchedule(DateTimeOffset time, DateTimeOffset freezeStart, DateTimeOffset freezeEnd)
            => GetCurrentScheduleDates(time, freezeStart, freezeEnd) != null;

        /// <summary>
        /// Returns the next freeze window after time, or null while time is already inside a
        /// window, because GetCurrentScheduleDates answers that case.
        /// </summary>
        public (DateTimeOffset start, DateTimeOffset end)? GetUpcomingScheduleDates(DateTimeOffset time,
            DateTimeOffset freezeStart,
            DateTimeOffset freezeEnd)
        {
            if (IsWithinSchedule(time, freezeStart, freezeEnd))
                return null;

            var (schedulerTime, schedulerFreezeStart, schedulerFreezeEnd) = GetTimesInSpecifiedUtcOffset(time, freezeStart, freezeEnd);
            var (freezeStartDate, freezeEndDate) = GetAdjustedDatesForCron(schedulerFreezeStart, schedulerFreezeEnd);

            // Crontab for the occurrence-0 period; a null expression from the converter means no
            // window can be derived, so the lookup gives up.
            var parser = GetCronScheduleParser(freezeStartDate.DateTime);

            if (parser == null)
                return null;

            // Firings within the first period only; each helper below replaces this sequence with
            // a later period's firings as it advances.
            var nextOccurrences = parser.GetNextOccurrences(freezeStartDate.DateTime, freezeEndDate.DateTime);
            return EndType switch
            {
                NumberOfOccurrences => UpcomingNumberOfOccurrencesSchedule(schedulerTime,
                    schedulerFreezeStart,
                    schedulerFreezeEnd,
                    nextOccurrences),
                Never => UpcomingNeverEndingSchedule(schedulerTime,
                    schedulerFreezeStart,
                    schedulerFreezeEnd,
                    nextOccurrences),
                OnDate when time <= EndOnDate => UpcomingEndOnDateSchedule(schedulerTime,
                    schedulerFreezeStart,
                    schedulerFreezeEnd,
                    nextOccurrences),
                _ => null
            };
        }

        /// <summary>
        /// Decides whether the listing loop stops before looking for another window. schedulesCount
        /// is the number of windows already collected in that call, not an occurrence count since
        /// the freeze start.
        /// </summary>
        private bool ShouldTerminateBasedOnEndConditions(DateTimeOffset currentTime, int schedulesCount)
        {
            if (EndType == OnDate && EndOnDate.HasValue && currentTime > EndOnDate.Value)
            {
                return true;
            }

            // Example: with EndAfterOccurrences 3, the loop stops once three windows are in the
            // list.
            if (EndType == NumberOfOccurrences && EndAfterOccurrences.HasValue && schedulesCount == EndAfterOccurrences.Value)
            {
                return true;
            }

            // Hard cap so the search in the listing method always terminates, even when no end
            // condition is set or reachable.
            return currentTime.Year > 3000;
        }

        /// <summary>
        /// Lists up to occurrences windows, in time order, starting from currentTime. A
        /// non-positive count, or a freeze whose end is not after its start, gives an empty list.
        /// </summary>
        public List<(DateTimeOffset start, DateTimeOffset end)> GetUpcomingScheduleDates(DateTimeOffset currentTime, DateTimeOffset startTime, DateTimeOffset endTime, int occurrences)
        {
            if (occurrences <= 0 || endTime <= startTime)
                return new List<(DateTimeOffset start, DateTimeOffset end)>();

            var schedules = new List<(DateTimeOffset start, DateTimeOffset end)>();

            while (occurrences > 0)
            {
                if (ShouldTerminateBasedOnEndConditions(currentTime, schedules.Count))
                    break;

                // The upcoming lookup returns null while currentTime is inside a window, so the
                // current lookup then supplies that active window instead.
                var schedule = GetUpcomingScheduleDates(currentTime, startTime, endTime);
                schedule = schedule ?? GetCurrentScheduleDates(currentTime, startTime, endTime);

                if (!schedule.HasValue)
                {
                    // Neither lookup found a window from this moment, so no later window exists
                    // and the search ends.
                    break;
                }

                schedules.Add(schedule.Value);
                // Moving one minute past the window's end puts the next pass outside it; without
                // this, both lookups would keep returning the same window.
                currentTime = schedule.Value.end.AddMinutes(1);
                occurrences--;
            }

            return schedules;
        }

        /// <summary>
        /// Walks at most EndAfterOccurrences periods, indexes 0 to N-1, and returns the freeze
        /// window that contains time. A period is expanded into crontab firings only when time
        /// falls inside it.
        /// </summary>
        private (DateTimeOffset start, DateTimeOffset end)? WithinNumberOfOccurrencesSchedule(
            DateTimeOffset time,
            DateTimeOffset start,
            DateTimeOffset end,
            DateTimeOffset adjustedStartTime,
            DateTimeOffset adjustedEndTime)
        {
            var occurs = 0;
            // Precondition: EndAfterOccurrences must be set, since reading Value on a null
            // nullable throws InvalidOperationException.
            while (occurs < EndAfterOccurrences!.Value)
            {
                if (time.DateTime.IsInRange(adjustedStartTime.DateTime, adjustedEndTime.DateTime))
                {
                    var parser = GetCronScheduleParser(adjustedStartTime.DateTime);

                    if (parser == null)
                        break;

                    // Group by day
                    foreach (var group in parser.GetNextOccurrences(adjustedStartTime.DateTime, adjustedEndTime.DateTime)
                        .GroupBy(o => o.Date))
                    {
                        // The first firing of each calendar day is taken as that day's freeze
                        // start, so several firings on one day give one window.
                        var firstInGroup = group.FirstOrDefault();
                        // Yearly windows keep the original end's month, day and time, moved by the
                        // year difference; other types reuse the original freeze's length.
                        // Example: a freeze from 09:00 to 17:00 the next day lasts 32 hours, so a
                        // firing at 09:00 ends at 17:00 the following day.
                        var freezeEnd = Type == RecurringScheduleType.Yearly
                            ? end.DateTime.AddYears(firstInGroup.Year - start.Year)
                            : firstInGroup.Add(end.Subtract(start));

                        if (time.DateTime.IsInRange(firstInGroup, freezeEnd))
                        {
                            // Both ends take the offset of the shifted freeze start and end, which
                            // is UtcOffset.
                            return new ValueTuple<DateTimeOffset, DateTimeOffset>(
                                new DateTimeOffset(firstInGroup, start.Offset),
                                new DateTimeOffset(freezeEnd, end.Offset));
                        }
                    }
                }

                // Advancing the index recomputes the period from the original start and end, not
                // from the previous period.
                occurs++;
                (adjustedStartTime, adjustedEndTime) = GetAdjustedDatesForCron(start, end, occurs);
            }

            return null;
        }

        /// <summary>
        /// Same search for schedules with no end. It is bounded by periods staying more than 365
        /// days below DateTimeOffset.MaxValue, and a Yearly period past the maximum year becomes
        /// MaxValue, which also ends the loop.
        /// </summary>
        private (DateTimeOffset start, DateTimeOffset end)? WithinNeverEndingSchedule(
            DateTimeOffset time,
            DateTimeOffset start,
            DateTimeOffset end,
            DateTimeOffset adjustedStartTime,
            DateTimeOffset adjustedEndTime)
        {
            var occurs = 0;
            const int stopIfLessThanOneYear = 365;
            var upperMostDateInSchedule = DateTimeOffset.MaxValue.Subtract(TimeSpan.FromDays(stopIfLessThanOneYear));

            while (adjustedStartTime < upperMostDateInSchedule && adjustedEndTime < upperMostDateInSchedule)
            {
                if (time.DateTime.IsInRange(adjustedStartTime.DateTime, adjustedEndTime.DateTime))
                {
                    var parser = GetCronScheduleParser(adjustedStartTime.DateTime);

                    if (parser == null)
                        break;

                    // Group by day
                    foreach (var group in parser.GetNextOccurrences(adjustedStartTime.DateTime, adjustedEndTime.DateTime)
                        .GroupBy(o => o.Date))
                    {
                        var firstInGroup = group.FirstOrDefault();
                        var freezeEnd = Type == RecurringScheduleType.Yearly
                            ? end.DateTime.AddYears(firstInGroup.Year - start.Year)
                            : firstInGroup.Add(end.Subtract(start));
                        if (time.DateTime.IsInRange(firstInGroup, freezeEnd))
                            return new ValueTuple<DateTimeOffset, DateTimeOffset>(
                                new DateTimeOffset(firstInGroup, start.Offset),
                                new DateTimeOffset(freezeEnd, end.Offset));
                    }
                }

                // Periods only move later, so once time lies before the current period's start, no
                // later period can contain it.
                if (time.DateTime < adjustedStartTime)
                    return null;

                occurs++;
                (adjustedStartTime, adjustedEndTime) = GetAdjustedDatesForCron(start, end, occurs);
            }

            return null;
        }

        /// <summary>
        /// Same search for OnDate schedules; iteration stops once a period starts after EndOnDate.
        /// </summary>
        private (DateTimeOffset start, DateTimeOffset end)? WithinEndOnDateSchedule(
            DateTimeOffset time,
            DateTimeOffset start,
            DateTimeOffset end,
            DateTimeOffset adjustedStartTime,
            DateTimeOffset adjustedEndTime)
        {
            var occurs = 0;
            while (adjustedStartTime <= EndOnDate.Value.DateTime)
            {
                if (time.DateTime.IsInRange(adjustedStartTime.DateTime, adjustedEndTime.DateTime))
                {
                    var parser = GetCronScheduleParser(adjustedStartTime.DateTime);

                    if (parser == null)
                        break;

                    // Group by day
                    foreach (var group in parser.GetNextOccurrences(adjustedStartTime.DateTime, adjustedEndTime.DateTime)
                        .GroupBy(o => o.Date))
                    {
                        var firstInGroup = group.FirstOrDefault();
                        var freezeEnd = Type == RecurringScheduleType.Yearly
                            ? end.DateTime.AddYears(firstInGroup.Year - start.Year)
                            : firstInGroup.Add(end.Subtract(start));

                        if (time.DateTime.IsInRange(firstInGroup, freezeEnd))
                        {
                            return new ValueTuple<DateTimeOffset, DateTimeOffset>(
                                new DateTimeOffset(firstInGroup, start.Offset),
                                new DateTimeOffset(freezeEnd, end.Offset));
                        }
                    }
                }

                occurs++;
                (adjustedStartTime, adjustedEndTime) = GetAdjustedDatesForCron(start, end, occurs);
            }

            return null;
        }

        /// <summary>
        /// Finds the first freeze that starts after time, for a schedule with no end. Each pass
        /// checks the current period's firings, then moves to the next period and loads its
        /// firings. A null crontab ends the search with null.
        /// </summary>
        private (DateTimeOffset start, DateTimeOffset end)? UpcomingNeverEndingSchedule(DateTimeOffset time,
            DateTimeOffset start,
            DateTimeOffset end,
            IEnumerable<DateTime> nextOccurrences)
        {
            var occurs = 0;

            const int stopIfLessThanOneYear = 365;
            var upperMostDateInSchedule = DateTimeOffset.MaxValue.Subtract(TimeSpan.FromDays(stopIfLessThanOneYear));
            var (scheduleStart, scheduleEnd) = GetAdjustedDatesForCron(start, end, occurs);
            while (scheduleStart < upperMostDateInSchedule && scheduleEnd < upperMostDateInSchedule)
            {
                // FirstOrDefault yields DateTime.MinValue when no firing is at or after time, and
                // the next check treats that as no candidate.
                var nextOccurrence = nextOccurrences.FirstOrDefault(o => time.DateTime <= o);

                if (nextOccurrence != DateTime.MinValue)
                {
                    var freezeStart = new DateTimeOffset(nextOccurrence, start.Offset);
                    // The end is worked out as in the Within helpers: Yearly shifts the original
                    // end by whole years, and other types add the original freeze length to the
                    // firing.
                    var freezeEnd = Type == RecurringScheduleType.Yearly
                        ? new DateTimeOffset(end.DateTime.AddYears(freezeStart.Year - start.Year), end.Offset)
                        : freezeStart.Add(end.Subtract(start));

                    // A firing equal to time is skipped, because that moment belongs to a current
                    // window. The returned ends keep the original freeze's time of day and offset
                    // on the candidate's calendar days, through AdjustDateTime.
                    if (time < freezeStart)
                        return new ValueTuple<DateTimeOffset, DateTimeOffset>(AdjustDateTime(start, freezeStart),
                            AdjustDateTime(end, freezeEnd));
                }

                occurs++;
                (scheduleStart, scheduleEnd) = GetAdjustedDatesForCron(start, end, occurs);

                var parser = GetCronScheduleParser(scheduleStart.DateTime);

                if (parser == null)
                    return null;

                nextOccurrences = parser.GetNextOccurrences(scheduleStart.DateTime, scheduleEnd.DateTime);
            }

            return null;
        }

        /// <summary>
        /// Same forward search as the never-ending variant, limited to EndAfterOccurrences periods;
        /// a null EndAfterOccurrences throws at the loop test.
        /// </summary>
        private (DateTimeOffset start, DateTimeOffset end)? UpcomingNumberOfOccurrencesSchedule(DateTimeOffset time,
            DateTimeOffset start,
            DateTimeOffset end,
            IEnumerable<DateTime> nextOccurrences)
        {
            var occurs = 0;
            DateTimeOffset scheduleStart, scheduleEnd;

            while (occurs < EndAfterOccurrences!.Value)
            {
                var nextOccurrence = nextOccurrences.FirstOrDefault(o => time.DateTime <= o);

                if (nextOccurrence != DateTime.MinValue)
                {
                    var freezeStart = new DateTimeOffset(nextOccurrence, start.Offset);
                    var freezeEnd = Type == RecurringScheduleType.Yearly
                        ? new DateTimeOffset(end.DateTime.AddYears(freezeStart.Year - start.Year), end.Offset)
                        : freezeStart.Add(end.Subtract(start));

                    if (time < freezeStart)
                        return new ValueTuple<DateTimeOffset, DateTimeOffset>(AdjustDateTime(start, freezeStart),
                            AdjustDateTime(end, freezeEnd));
                }

                occurs++;
                (scheduleStart, scheduleEnd) = GetAdjustedDatesForCron(start, end, occurs);

                var parser = GetCronScheduleParser(scheduleStart.DateTime);

                if (parser == null)
                    return null;

                nextOccurrences = parser.GetNextOccurrences(scheduleStart.DateTime, scheduleEnd.DateTime);
            }

            return null;
        }

        /// <summary>
        /// Same forward search for OnDate schedules, continuing while a period starts on or before
        /// EndOnDate.
        /// </summary>
        private (DateTimeOffset start, DateTimeOffset end)? UpcomingEndOnDateSchedule(DateTimeOffset time,
            DateTimeOffset start,
            DateTimeOffset end,
            IEnumerable<DateTime> nextOccurrences)
        {
            var occurs = 0;
            var (scheduleStart, scheduleEnd) = GetAdjustedDatesForCron(start, end);
            while (scheduleStart <= EndOnDate!.Value)
            {
                var nextOccurrence = nextOccurrences.FirstOrDefault(o => time.DateTime <= o);

                if (nextOccurrence != DateTime.MinValue)
                {
                    var freezeStart = new DateTimeOffset(nextOccurrence, start.Offset);
                    var freezeEnd = Type == RecurringScheduleType.Yearly
                        ? new DateTimeOffset(end.DateTime.AddYears(freezeStart.Year - start.Year), end.Offset)
                        : freezeStart.Add(end.Subtract(start));

                    if (time < freezeStart)
                        return new ValueTuple<DateTimeOffset, DateTimeOffset>(AdjustDateTime(start, freezeStart),
                            AdjustDateTime(end, freezeEnd));
                }

                occurs++;
                (scheduleStart, scheduleEnd) = GetAdjustedDatesForCron(start, end, occurs);
                var parser = GetCronScheduleParser(scheduleStart.DateTime);

                if (parser == null)
                    return null;

                nextOccurrences = parser.GetNextOccurrences(scheduleStart.DateTime, scheduleEnd.DateTime);
            }

            return null;
        }

        /// <summary>
        /// Builds a fresh crontab for the period starting at freezeStartTime from this schedule's
        /// settings. A null expression from the converter gives a null parser, which every caller
        /// treats as no further windows.
        /// </summary>
        private CrontabSchedule? GetCronScheduleParser(DateTime freezeStartTime)
        {
            var toCronExpression = new RecurringScheduleToCronExpressionConverter();

            var cronExpression = toCronExpression.GetCronExpression(freezeStartTime, this);

            return cronExpression == null ? null : CronExpressionParser.Parse(cronExpression);
        }

        /// <summary>
        /// Adds UtcOffset to the clock value and relabels the result with UtcOffset, so an input
        /// given in UTC comes out as the same instant in the schedule's offset.
        /// </summary>
        private (DateTimeOffset time, DateTimeOffset freezeStart, DateTimeOffset freezeEnd) GetTimesInSpecifiedUtcOffset(
            DateTimeOffset time,
            DateTimeOffset freezeStart,
            DateTimeOffset freezeEnd)
        {
            return new ValueTuple<DateTimeOffset, DateTimeOffset, DateTimeOffset>(
                new DateTimeOffset(time.Add(UtcOffset).DateTime, UtcOffset),
                new DateTimeOffset(freezeStart.Add(UtcOffset).DateTime, UtcOffset),
                new DateTimeOffset(freezeEnd.Add(UtcOffset).DateTime, UtcOffset));
        }

        /// <summary>
        /// Combines the calendar day of scheduleDate with the time of day and offset of freezeDate.
        /// Example: freezeDate at 09:30:00+02:00 and scheduleDate on day 15 at 09:30:45 give day 15
        /// at 09:30:00+02:00.
        /// </summary>
        private static DateTimeOffset AdjustDateTime(DateTimeOffset freezeDate, DateTimeOffset scheduleDate)
        {
            return new DateTimeOffset(scheduleDate.Year, scheduleDate.Month, scheduleDate.Day,
                freezeDate.Hour, freezeDate.Minute, freezeDate.Second, freezeDate.Millisecond, freezeDate.Microsecond,
                freezeDate.Offset);
        }

        /// <summary>
        /// Returns the period that occurrence index n covers. Daily shifts both ends by n × Unit
        /// days. Weekly shifts them by 7 × n × Unit days and passes them through GetStartOfWeek and
        /// GetEndOfWeek. Monthly shifts by n × Unit months through GetFirstDayOfMonth and
        /// GetLastDayOfMonth. Yearly shifts by n × Unit years unless the start would pass the
        /// maximum year, where both ends become MaxValue so callers' loops stop. Example: Daily,
        /// Unit 2, n 3 moves 09:00–17:00 six days later.
        /// </summary>
        private (DateTimeOffset start, DateTimeOffset end) GetAdjustedDatesForCron(DateTimeOffset start,
            DateTimeOffset end, int occurrence = 0)
        {
            // Any other type keeps start and end unchanged. After the switch, start is cut to
            // second 0 and end set to second 59 of its minute, dropping milliseconds, so the
            // period covers all of its last minute.
            var (adjustedStart, adjustedEnd) = Type switch
            {
                RecurringScheduleType.Daily => new ValueTuple<DateTimeOffset, DateTimeOffset>(start.AddDays(Unit * occurrence),
                    end.AddDays(Unit * occurrence)),
                RecurringScheduleType.Weekly => new ValueTuple<DateTimeOffset, DateTimeOffset>(start.AddDays(7 * Unit * occurrence)
                        .DateTime
                        .GetStartOfWeek(),
                    end.AddDays(7 * Unit * occurrence)
                        .DateTime
                        .GetEndOfWeek()),
                RecurringScheduleType.Monthly => new ValueTuple<DateTimeOffset, DateTimeOffset>(start.AddMonths(Unit * occurrence)
                        .DateTime
                        .GetFirstDayOfMonth(),
                    end.AddMonths(Unit * occurrence)
                        .DateTime
                        .GetLastDayOfMonth()),
                RecurringScheduleType.Yearly => start.Year + Unit * occurrence <= DateTimeOffset.MaxValue.Year
                    ? new ValueTuple<DateTimeOffset, DateTimeOffset>(start.AddYears(Unit * occurrence),
                        end.AddYears(Unit * occurrence))
                    : new ValueTuple<DateTimeOffset, DateTimeOffset>(DateTimeOffset.MaxValue,
                        DateTimeOffset.MaxValue),
                _ => new ValueTuple<DateTimeOffset, DateTimeOffset>(start, end)
            };

            // Set the seconds & milliseconds to 00.
            // The seconds component is needed in crontab but is not needed in freeze schedules
            return new ValueTuple<DateTimeOffset, DateTimeOffset>(
                new DateTimeOffset(adjustedStart.Year, adjustedStart.Month, adjustedStart.Day, adjustedStart.Hour, adjustedStart.Minute, 0, adjustedStart.Offset),
                new DateTimeOffset(adjustedEnd.Year, adjustedEnd.Month, adjustedEnd.Day, adjustedEnd.Hour, adjustedEnd.Minute, 59, adjustedEnd.Offset));
        }

        // Copy constructor for deep cloning
        protected RecurringSchedule(RecurringSchedule source)
        {
            // Copies every property, including Unit and UtcOffset, which the other constructor
            // leaves at their defaults.
            Type = source.Type;
            Unit = source.Unit;
            UtcOffset = source.UtcOffset;
            EndType = source.EndType;
            EndOnDate = source.EndOnDate;
            EndAfterOccurrences = source.EndAfterOccurrences;
        }

        // Value equality implementation
        public virtual bool Equals(RecurringSchedule? other)
        {
            // Value equality over all six properties; the nullable ones match only when both are
            // null or both hold the same value.
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            if (Type != other.Type) return false;
            if (Unit != other.Unit) return false;
            if (UtcOffset != other.UtcOffset) return false;
            if (EndType != other.EndType) return false;
            if (EndOnDate != other.EndOnDate) return false;
            if (EndAfterOccurrences != other.EndAfterOccurrences) return false;

            return true;
        }

        /// <summary>
        /// Any object that is not a RecurringSchedule becomes null through the as-cast and so
        /// compares unequal.
        /// </summary>
        public override bool Equals(object? obj) => Equals(obj as RecurringSchedule);

        /// <summary>
        /// Hashes the same properties Equals compares. The nullable ones are added only when set,
        /// which keeps equal schedules on equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = new HashCode();
            hashCode.Add(Type);
            hashCode.Add(Unit);
            hashCode.Add(UtcOffset);
            hashCode.Add(EndType);
            if (EndOnDate is not null)
                hashCode.Add(EndOnDate.GetValueOrDefault());
            if (EndAfterOccurrences is not null)
                hashCode.Add(EndAfterOccurrences.GetValueOrDefault());

            return hashCode.ToHashCode();
        }
    }
}

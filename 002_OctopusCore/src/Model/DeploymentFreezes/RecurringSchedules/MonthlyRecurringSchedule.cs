/*
 * Monthly recurring schedule for deployment freezes. On top of the base type, unit and end
 * settings, it keeps which kind of monthly schedule applies, plus an optional date of month, day
 * number and day of week. The constructor stores these optional values as given, and the copy
 * constructor behind DeepClone copies them. Equals and GetHashCode take all four into account
 * after the base comparison.
 */
using System;
using Octopus.Core.Resources.Triggers.ScheduledTriggers;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.DeploymentFreeze.RecurringSchedule;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using DayOfWeek = CalvaDor.MessageContracts.Features.ProjectTriggers.DayOfWeek;

namespace Octopus.Core.Model.DeploymentFreezes.RecurringSchedules {
    [GenerateIDeepCloneable, GenerateIEquatable]
    public partial class MonthlyRecurringSchedule : RecurringSchedule, IDeepCloneable<MonthlyRecurringSchedule>, IEquatable<MonthlyRecurringSchedule> {
        /// <summary>
        /// DayOfWeek here is the project-trigger enum aliased in the usings, not System.DayOfWeek.
        /// The three optional values are stored whatever MonthlyScheduleType is, so the caller
        /// decides which of them apply.
        /// </summary>
        public MonthlyRecurringSchedule(int unit, MonthlyScheduleType monthlyScheduleType, string? dateOfMonth = null, string? dayNumberOfMonth = null, DayOfWeek? dayOfWeek = null, RecurringScheduleEndType endType = RecurringScheduleEndType.Never, DateTimeOffset? endOnDate = null, int? endAfterOccurrences = null) : base(RecurringScheduleType.Monthly, endType, endOnDate, endAfterOccurrences) {
            ChangeUnit(unit);
            MonthlyScheduleType = monthlyScheduleType;
            DateOfMonth = dateOfMonth;
            DayNumberOfMonth = dayNumberOfMonth;
            DayOfWeek = dayOfWeek;
        }

        public MonthlyScheduleType MonthlyScheduleType { get; }
        /// <summary>
        /// Kept as strings, so equality compares text: "1" and "01" count as different dates.
        /// </summary>
        public string? DateOfMonth { get; }
        public string? DayNumberOfMonth { get; }
        public DayOfWeek? DayOfWeek { get; }

        /// <summary>
        /// Must copy every field that Equals compares, or a clone would not equal its source.
        /// </summary>
        protected MonthlyRecurringSchedule(MonthlyRecurringSchedule source) : base(source) {
            MonthlyScheduleType = source.MonthlyScheduleType;
            DateOfMonth = source.DateOfMonth;
            DayNumberOfMonth = source.DayNumberOfMonth;
            DayOfWeek = source.DayOfWeek;
        }

        public override MonthlyRecurringSchedule DeepClone() {
            return new MonthlyRecurringSchedule(this);
        }
        
        public virtual bool Equals(MonthlyRecurringSchedule? other) {
            if (!base.Equals(other)) return false;
            if (MonthlyScheduleType != other.MonthlyScheduleType) return false;
            if (DateOfMonth != other.DateOfMonth) return false;
            if (DayNumberOfMonth != other.DayNumberOfMonth) return false;
            if (DayOfWeek != other.DayOfWeek) return false;
            return true;
        }

        public override bool Equals(object? obj) {
            return Equals(obj as MonthlyRecurringSchedule);
        }

        /// <summary>
        /// Null fields are left out of the hash rather than added; schedules that are equal have
        /// the same fields null, so they still produce the same hash.
        /// </summary>
        public override int GetHashCode() {
            var hash = new HashCode();

            hash.Add(base.GetHashCode());
            hash.Add(MonthlyScheduleType);
            if (DateOfMonth != null) hash.Add(DateOfMonth);
            if (DayNumberOfMonth != null) hash.Add(DayNumberOfMonth);
            if (DayOfWeek.HasValue) hash.Add(DayOfWeek);

            return hash.ToHashCode();
        }
    }
}

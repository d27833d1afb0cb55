/*
 * Daily recurring schedule for deployment freezes, adding no state of its own to
 * RecurringSchedule. The public constructor passes the Daily type and the end settings to the
 * base, then sets the unit through ChangeUnit. DeepClone uses the protected copy constructor, and
 * Equals and GetHashCode rely entirely on the base.
 */
using System;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.DeploymentFreeze.RecurringSchedule;

namespace Octopus.Core.Model.DeploymentFreezes.RecurringSchedules {
    [GenerateIDeepCloneable, GenerateIEquatable]
    public partial class DailyRecurringSchedule : RecurringSchedule, IDeepCloneable<DailyRecurringSchedule>, IEquatable<DailyRecurringSchedule> {
        public DailyRecurringSchedule(int unit, RecurringScheduleEndType endType = RecurringScheduleEndType.Never, DateTimeOffset? endOnDate = null, int? endAfterOccurrences = null) : base(RecurringScheduleType.Daily, endType, endOnDate, endAfterOccurrences) {
            ChangeUnit(unit);
        }

        /// <summary>
        /// Copies only base state, since this class has no fields of its own.
        /// </summary>
        protected DailyRecurringSchedule(DailyRecurringSchedule source) : base(source) {
        }

        public override DailyRecurringSchedule DeepClone() {
            return new DailyRecurringSchedule(this);
        }
        
        public virtual bool Equals(DailyRecurringSchedule? other) {
            if (!base.Equals(other)) return false;
            return true;
        }

        /// <summary>
        /// An object of any other type, an annual schedule included, becomes null through the as
        /// cast before the typed comparison.
        /// </summary>
        public override bool Equals(object? obj) {
            return Equals(obj as DailyRecurringSchedule);
        }

        public override int GetHashCode() {
            var hash = new HashCode();

            hash.Add(base.GetHashCode());

            return hash.ToHashCode();
        }
    }
}

/*
 * Annual recurring schedule for deployment freezes, adding no state of its own to
 * RecurringSchedule. The public constructor passes the Annually type and the end settings to the
 * base and then sets the unit through ChangeUnit. DeepClone goes through the protected copy
 * constructor, and equality and hashing defer wholly to the base.
 */
using System;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.DeploymentFreeze.RecurringSchedule;

namespace Octopus.Core.Model.DeploymentFreezes.RecurringSchedules {
    [GenerateIDeepCloneable, GenerateIEquatable]
    public partial class AnnuallyRecurringSchedule : RecurringSchedule, IDeepCloneable<AnnuallyRecurringSchedule>, IEquatable<AnnuallyRecurringSchedule> {
        public AnnuallyRecurringSchedule(int unit, RecurringScheduleEndType endType = RecurringScheduleEndType.Never, DateTimeOffset? endOnDate = null, int? endAfterOccurrences = null) : base(RecurringScheduleType.Annually, endType, endOnDate, endAfterOccurrences) {
            ChangeUnit(unit);
        }

        /// <summary>
        /// Copies only base state, since this class has no fields of its own.
        /// </summary>
        protected AnnuallyRecurringSchedule(AnnuallyRecurringSchedule source) : base(source) {
        }

        public override AnnuallyRecurringSchedule DeepClone() {
            return new AnnuallyRecurringSchedule(this);
        }
        
        public virtual bool Equals(AnnuallyRecurringSchedule? other) {
            if (!base.Equals(other)) return false;
            return true;
        }

        /// <summary>
        /// Any object of another type, a daily schedule included, becomes null through the as cast
        /// before the typed comparison runs.
        /// </summary>
        public override bool Equals(object? obj) {
            return Equals(obj as AnnuallyRecurringSchedule);
        }

        public override int GetHashCode() {
            var hash = new HashCode();

            hash.Add(base.GetHashCode());

            return hash.ToHashCode();
        }
    }
}

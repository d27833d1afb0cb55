/*
 * Defines a recurring schedule that repeats weekly on a chosen set of days. The constructor passes
 * the Weekly type and the end settings to the base, then sets the unit and the days. A protected
 * copy constructor supports DeepClone. Equality and hashing each combine the base result with
 * DaysOfWeek.
 */
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.MessageContracts.Features.DeploymentFreeze.RecurringSchedule;
using Octopus.Core.Resources;

namespace Octopus.Core.Model.DeploymentFreezes.RecurringSchedules;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class WeeklyRecurringSchedule : RecurringSchedule, IDeepCloneable<WeeklyRecurringSchedule>, IEquatable<WeeklyRecurringSchedule>
{
    public WeeklyRecurringSchedule(int unit, DaysOfWeek daysOfWeek, RecurringScheduleEndType endType = RecurringScheduleEndType.Never, DateTimeOffset? endOnDate = null, int? endAfterOccurrences = null)
        : base(RecurringScheduleType.Weekly, endType, endOnDate, endAfterOccurrences)
    {
        ChangeUnit(unit);
        ChangeDaysOfWeek(daysOfWeek);
    }
    
    public DaysOfWeek DaysOfWeek { get; private set; }

    void ChangeDaysOfWeek(DaysOfWeek daysOfWeek) => this.DaysOfWeek = daysOfWeek;

    protected WeeklyRecurringSchedule(WeeklyRecurringSchedule source) : base(source)
    {
        // Copies the days after the base copy constructor has copied the inherited fields, so a
        // clone matches the source in both parts.
        this.DaysOfWeek = source.DaysOfWeek;
    }

    public override WeeklyRecurringSchedule DeepClone() => new WeeklyRecurringSchedule(this);

    public virtual bool Equals(WeeklyRecurringSchedule? other)
    {
        if (!base.Equals(other))
        {
            return false;
        }
        
        if (DaysOfWeek != other.DaysOfWeek)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Any object that is not a WeeklyRecurringSchedule becomes null through `as` and goes to the
    /// typed overload.
    /// </summary>
    public override bool Equals(object? obj)
        => Equals(obj as WeeklyRecurringSchedule);

    public override int GetHashCode()
    {
        var hashCode = new System.HashCode();
        // This starts from the base hash and then adds DaysOfWeek, which mirrors Equals, where
        // both the base comparison and DaysOfWeek must match.
        hashCode.Add(base.GetHashCode());
        
        hashCode.Add(DaysOfWeek);

        return hashCode.ToHashCode();
    }
}

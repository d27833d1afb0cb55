/*
 * Validates continuous daily trigger filters: an interval is always required, the matching hour or
 * minute interval is required for that interval, and at least one weekday must be chosen.
 */
using FluentValidation;
using Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Triggers.ScheduledTriggers;

namespace Octopus.Core.Validation;

public class ContinuousDailyScheduledTriggerFilterValidator : ScheduledTriggerFilterValidator<ContinuousDailyScheduledTriggerFilter>
{
    internal const string NoDaysSelected = "There must be at least one day selected";

    public ContinuousDailyScheduledTriggerFilterValidator()
    {
        RuleFor(p => p.Interval).NotNull();

        // HourInterval is checked only for OnceHourly, so other intervals may leave it null.
        When(p => p.Interval == DailyScheduledTriggerInterval.OnceHourly, () => RuleFor(p => p.HourInterval).NotNull());
        When(p => p.Interval == DailyScheduledTriggerInterval.OnceEveryMinute, () => RuleFor(p => p.MinuteInterval).NotNull());

        // This rule targets the whole filter, so the failure is not attached to a single property.
        RuleFor(p => p)
            .Must(p => p.DaysOfWeek != DaysOfWeek.None)
            .WithMessage(NoDaysSelected);
    }
}

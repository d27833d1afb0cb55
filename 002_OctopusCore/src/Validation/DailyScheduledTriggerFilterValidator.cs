/*
 * Validates daily trigger filters. An interval is always required, and each interval type needs
 * its own field. The run type and start time also depend on each other: a OnceDaily filter must
 * use a scheduled time, and a scheduled time needs a StartTime.
 */
using FluentValidation;
using Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;
using Octopus.Core.Resources.Triggers.ScheduledTriggers;

namespace Octopus.Core.Validation;

public class DailyScheduledTriggerFilterValidator : ScheduledTriggerFilterValidator<DailyScheduledTriggerFilter>
{
    internal const string RunOnceMustHaveScheduledTime = "Run once triggers must have a `Scheduled Time` run type";

    public DailyScheduledTriggerFilterValidator()
    {
        // StartTime is required only when the run type is ScheduledTime.
        When(p => p.RunType == ScheduledTriggerFilterRunType.ScheduledTime, () => RuleFor(p => p.StartTime).NotNull());

        RuleFor(p => p.Interval).NotNull();

        When(p => p.Interval == DailyScheduledTriggerInterval.OnceHourly, () => RuleFor(p => p.HourInterval).NotNull());
        When(p => p.Interval == DailyScheduledTriggerInterval.OnceEveryMinute, () => RuleFor(p => p.MinuteInterval).NotNull());
        // Together with the StartTime rule, this means a OnceDaily filter needs both a
        // ScheduledTime run type and a StartTime. A OnceDaily filter with any other run type fails
        // with this message.
        When(p => p.Interval == DailyScheduledTriggerInterval.OnceDaily, () => RuleFor(p => p.RunType)
                .Must(p => p == ScheduledTriggerFilterRunType.ScheduledTime)
                .WithMessage(RunOnceMustHaveScheduledTime));
    }
}

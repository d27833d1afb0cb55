/*
 * Validates a per-week scheduled trigger filter: at least one weekday must be set, and the
 * interval and run type decide which timing fields are required. A once-daily interval must use
 * the scheduled time run type. The whole-filter and run-type failures use the message constants
 * below.
 */
using System.Linq.Expressions;
using FluentValidation;
using Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;
using Octopus.Core.Resources.Triggers.ScheduledTriggers;

namespace Octopus.Core.Validation
{
    public class DaysPerWeekScheduledTriggerFilterValidator : ScheduledTriggerFilterValidator<DaysPerWeekScheduledTriggerFilter>, IValidateProjectTriggerFilters
    {
        internal const string NoDaysSelected = "There must be at least one day selected";
        internal const string RunOnceMustHaveScheduledTime = "Run once triggers must have a `Scheduled Time` run type";

        public DaysPerWeekScheduledTriggerFilterValidator()
        {
            RuleFor(p => p.Interval).NotNull();

            // This rule checks the whole filter rather than one property because it spans seven
            // flags. A filter with all seven days false fails with NoDaysSelected.
            RuleFor(p => p)
                .Must(p => p.Monday || p.Tuesday || p.Wednesday || p.Thursday || p.Friday || p.Saturday || p.Sunday)
                .WithMessage(NoDaysSelected);

            // Hour intervals can have either a Scheduled time start time or a rolling time interval
            When(p => p.RunType == ScheduledTriggerFilterRunType.ScheduledTime, () =>
            {
                RuleFor(p => p.StartTime).NotNull();
            });

            // Hourly intervals
            When(p => p.Interval == DailyScheduledTriggerInterval.OnceHourly, () =>
            {
                RuleFor(p => p.HourInterval).NotNull();
            });

                // Minute intervals
            When(p => p.Interval == DailyScheduledTriggerInterval.OnceEveryMinute, () =>
            {
                RuleFor(p => p.MinuteInterval).NotNull();
            });

            // The When clause guards the Must before it, so other intervals accept any run type.
            // For example, OnceDaily with a run type other than ScheduledTime fails with
            // RunOnceMustHaveScheduledTime.
            RuleFor(p => p.RunType)
                .Must(p => p == ScheduledTriggerFilterRunType.ScheduledTime).When(p => p.Interval == DailyScheduledTriggerInterval.OnceDaily)
                .WithMessage(RunOnceMustHaveScheduledTime);
        }
    }
}

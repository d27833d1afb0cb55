/*
 * Validates a monthly scheduled trigger filter: schedule type and start time are required. The
 * schedule type then decides the extra fields, a date for DateOfMonth or a weekday plus its number
 * in the month for DayOfMonth.
 */
using System.Linq.Expressions;
using FluentValidation;
using Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using Octopus.Core.Resources.Triggers.ScheduledTriggers;

namespace Octopus.Core.Validation
{
    public class DaysPerMonthScheduledTriggerFilterValidator : ScheduledTriggerFilterValidator<DaysPerMonthScheduledTriggerFilter>, IValidateProjectTriggerFilters
    {
        public DaysPerMonthScheduledTriggerFilterValidator()
        {
            RuleFor(p => p.MonthlyScheduleType).NotNull();
            RuleFor(p => p.StartTime).NotNull();

            // Rules inside When run only if its predicate holds. With a null schedule type neither
            // block applies, so only the NotNull check above reports.
            When(p => p.MonthlyScheduleType == MonthlyScheduleType.DateOfMonth, () =>
            {
                RuleFor(p => p.DateOfMonth).NotNull();
            });

            When(p => p.MonthlyScheduleType == MonthlyScheduleType.DayOfMonth, () =>
            {
                RuleFor(p => p.DayOfWeek).NotNull();
            });

            When(p => p.MonthlyScheduleType == MonthlyScheduleType.DayOfMonth, () =>
            {
                RuleFor(p => p.DayNumberOfMonth).NotNull();
            });
        }
    }
}

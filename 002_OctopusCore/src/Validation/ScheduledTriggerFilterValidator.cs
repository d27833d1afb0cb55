/*
 * Generic validator for any scheduled trigger filter type; it only requires a non-empty timezone.
 */
using FluentValidation;
using Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;

namespace Octopus.Core.Validation;

public class ScheduledTriggerFilterValidator<T>: AbstractValidator<T> where T : ScheduleTriggerFilter
{
    public ScheduledTriggerFilterValidator()
    {
        RuleFor(p => p.Timezone).NotEmpty();
    }
}

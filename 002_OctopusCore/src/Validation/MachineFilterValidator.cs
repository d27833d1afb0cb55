/*
 * Rejects a machine trigger filter that names no event category, unless it lists at least one
 * event group instead.
 */
using System.Linq;
using FluentValidation;
using Octopus.Core.Model.Projects.ProjectTrigger;

namespace Octopus.Core.Validation
{
    public class MachineFilterValidator : AbstractValidator<MachineFilter>, IValidateProjectTriggerFilters
    {
        internal const string NoEventsErrorMessage = "Please select an event that this trigger will apply to.";

        public MachineFilterValidator()
        {
            // Either categories or groups satisfy the rule; when both are empty,
            // NoEventsErrorMessage is reported.
            RuleFor(p => p.EventCategories).MustBeANonEmptyCollection(NoEventsErrorMessage)
                .Unless(p => p.EventGroups.Any());
        }
    }
}

/*
 * Validates project triggers in two layers. Declarative rules check the name, the project id and
 * the trigger type, and require that a filter and an action are present. The Validate override
 * then runs every injected filter and action validator that accepts the runtime type of the
 * trigger's filter or action. Failures from both layers are merged into one result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentValidation;
using FluentValidation.Results;
using Octopus.Core.Model.Projects.ProjectTrigger;
namespace Octopus.Core.Validation
{
    public class ProjectTriggerValidator : AbstractValidator<ProjectTrigger>, IDocumentValidator<ProjectTrigger>
    {
        private readonly IValidateProjectTriggerFilters[] filterValidators;
        private readonly IValidateProjectTriggerActions[] actionValidators;

        public ProjectTriggerValidator(IValidateProjectTriggerFilters[] filterValidators, IValidateProjectTriggerActions[] actionValidators)
        {
            RuleFor(p => p.Name).MustBeAValidName();
            RuleFor(p => p.ProjectId).MustBeAValidId();

            // string.Equals on two strings is an ordinal, case-sensitive comparison, so only exact
            // matches of the two trigger type constants pass.
            RuleFor(p => p.TriggerType)
                .Must(s => string.Equals(s, TriggerTypes.Scheduled) || string.Equals(s, TriggerTypes.AutoDeploy))
                .WithMessage($"'Trigger Type' must be {TriggerTypes.Scheduled} or {TriggerTypes.AutoDeploy}");

            RuleFor(p => p.Filter).NotNull();
            RuleFor(p => p.Action).NotNull();

            this.filterValidators = filterValidators;
            this.actionValidators = actionValidators;
        }

        public override ValidationResult Validate(ValidationContext<ProjectTrigger> context)
        {
            // Base rules run first. A null Filter or Action is reported by the NotNull rules
            // there, so the helpers below return nothing for null.
            var validationResult = base.Validate(context);
            var projectTrigger = context.InstanceToValidate;

            var subValidationResults = ValidateTriggerFilter(projectTrigger.Filter);

            var actionFailures = ValidateTriggerAction(projectTrigger.Action);

            return new ValidationResult(validationResult.Errors.Concat(subValidationResults).Concat(actionFailures));
        }

        IEnumerable<ValidationFailure> ValidateTriggerFilter(TriggerFilter filter)
        {
            if (filter == null)
            {
                return Enumerable.Empty<ValidationFailure>();
            }

            // Validators are matched by the filter's runtime type. Several matching validators can
            // each add failures, and a filter type that no validator accepts adds none.
            return filterValidators
                .Where(v => v.CanValidateInstancesOfType(filter.GetType()))
                .SelectMany(x => x.Validate(new ValidationContext<object>(filter)).Errors);
        }

        IEnumerable<ValidationFailure> ValidateTriggerAction(TriggerAction action)
        {
            if (action == null)
            {
                return Enumerable.Empty<ValidationFailure>();
            }

            // Action validators are matched by the action's runtime type in the same way as the
            // filter validators.
            return actionValidators
                .Where(v => v.CanValidateInstancesOfType(action.GetType()))
                .SelectMany(x => x.Validate(new ValidationContext<object>(action)).Errors);
        }
    }
}

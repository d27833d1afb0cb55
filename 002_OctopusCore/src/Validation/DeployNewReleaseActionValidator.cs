/*
 * Rejects a trigger action that deploys a new release when its EnvironmentId is empty, and reports
 * the EnvironmentMissing message asking for an environment.
 */
using FluentValidation;
using Octopus.Core.Model.Projects.ProjectTrigger;

namespace Octopus.Core.Validation
{
    public class DeployNewReleaseActionValidator : AbstractValidator<DeployNewReleaseAction>, IValidateProjectTriggerActions
    {
        internal const string EnvironmentMissing = "Please select an environment to deploy a new release to";

        public DeployNewReleaseActionValidator()
        {
            RuleFor(p => p.EnvironmentId).NotEmpty().WithMessage(EnvironmentMissing);
        }
    }
}

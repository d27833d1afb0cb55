/*
 * Validates a deploy-latest-release trigger action, which needs exactly one source environment and
 * a destination environment. Each failure is reported with one of the messages below.
 */
using System.Linq.Expressions;
using FluentValidation;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects.ProjectTrigger;

namespace Octopus.Core.Validation
{
    public class DeployLatestReleaseActionValidator : AbstractValidator<DeployLatestReleaseAction>, IValidateProjectTriggerActions
    {
        internal const string SourceEnvironmentsMissing = "Please select an environment the latest release will be deployed from";
        internal const string TooManySourceEnvironments = "Only one source environment is allowed for deploy latest release triggers";
        internal const string DestinationEnvironmentMissing = "Please select an environment to deploy the latest release to";

        public DeployLatestReleaseActionValidator()
        {
            RuleFor(p => p.SourceEnvironmentIds)
                .MustBeANonEmptyCollection(SourceEnvironmentsMissing);

            // The guard skips null and empty lists, so a missing source reports only
            // SourceEnvironmentsMissing and not a count error. With two IDs the count check fails
            // with TooManySourceEnvironments.
            RuleFor(p => p.SourceEnvironmentIds)
                .Must(p => p.Count == 1)
                .When(p => p.SourceEnvironmentIds != null && p.SourceEnvironmentIds.Any())
                .WithMessage(TooManySourceEnvironments);

            // NotEmpty rejects null, empty or default values, so an unset destination fails with
            // DestinationEnvironmentMissing.
            RuleFor(p => p.DestinationEnvironmentId).NotEmpty()
                .WithMessage(DestinationEnvironmentMissing);
        }
    }
}

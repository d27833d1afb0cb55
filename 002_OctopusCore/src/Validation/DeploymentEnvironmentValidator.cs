/*
 * Validates a static deployment environment before it is saved. The name must be set, be 1 to 50
 * characters long and pass the path segment check. The slug must be a valid slug.
 */
using FluentValidation;
using Octopus.Core.Model.Environments;

namespace Octopus.Core.Validation
{
    public class DeploymentEnvironmentValidator : AbstractValidator<StaticDeploymentEnvironment>, IDocumentValidator<StaticDeploymentEnvironment>
    {
        public DeploymentEnvironmentValidator()
        {
            // Because of Cascade.Stop, the name's checks stop at the first failure, so an empty
            // name reports only "Name must be set."
            RuleFor(p => p.Name)
                .Cascade(CascadeMode.Stop)
                .NotEmpty().WithMessage("Name must be set.")
                .Length(1, 50).WithMessage("Name must be between 1 and 50 characters.")
                .Must((v, n) => PathSegmentValidator.IsValid(n)).WithMessage("Name can only contain letters, numbers, periods, commas, dashes, underscores or hashes.");
            RuleFor(p => p.Slug)
                .MustBeAValidSlug();
        }
    }
}

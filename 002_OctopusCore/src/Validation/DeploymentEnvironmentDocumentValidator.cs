using FluentValidation;
using Octopus.Core.Model.Environments;

namespace Octopus.Core.Validation
{
    /// <summary>
    /// The name rules of DeploymentEnvironmentValidator for the environment document the migrator
    /// imports (DeploymentEnvironment, which has no slug).
    /// </summary>
    public class DeploymentEnvironmentDocumentValidator : AbstractValidator<DeploymentEnvironment>, IDocumentValidator<DeploymentEnvironment>
    {
        public DeploymentEnvironmentDocumentValidator()
        {
            RuleFor(p => p.Name)
                .Cascade(CascadeMode.Stop)
                .NotEmpty().WithMessage("Name must be set.")
                .Length(1, 50).WithMessage("Name must be between 1 and 50 characters.")
                .Must((v, n) => PathSegmentValidator.IsValid(n)).WithMessage("Name can only contain letters, numbers, periods, commas, dashes, underscores or hashes.");
        }
    }
}

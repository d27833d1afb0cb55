/*
 * Checks only that a deployment's Name passes the shared name rule.
 */
using FluentValidation;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Validation
{
    public class DeploymentValidator : AbstractValidator<Deployment>, IDocumentValidator<Deployment>
    {
        public DeploymentValidator()
        {
            RuleFor(p => p.Name).MustBeAValidName<Deployment>();
        }
    }
}

/*
 * Declares no rules, so validating a DeploymentRelatedMachine returns no failures.
 */
using FluentValidation;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Validation
{
    public class DeploymentRelatedMachineValidator : AbstractValidator<DeploymentRelatedMachine>, IDocumentValidator<DeploymentRelatedMachine>
    {
        public DeploymentRelatedMachineValidator()
        {
        }
    }
}

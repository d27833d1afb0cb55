/*
 * Declares a synchronous mapper that turns one model DeploymentStep into a DeploymentStepResource.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Mapping.Mappings.DeploymentProcessMappings
{
    public interface ICreateDeploymentStepResourceFromDeploymentStep
    {
        DeploymentStepResource Create(DeploymentStep source);
    }
}

/*
 * Declares a synchronous mapper that turns one model DeploymentAction into the message-contract
 * DeploymentActionResource.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Mapping.Mappings.DeploymentProcessMappings
{
    public interface ICreateDeploymentActionResourceFromDeploymentAction
    {
        DeploymentActionResource Create(DeploymentAction source);
    }
}

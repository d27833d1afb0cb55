/*
 * Declares a synchronous mapper from the project model's DeploymentProcess, reached through the
 * ProjectDeploymentProcess alias, to a DeploymentProcessResource.
 */
using CalvaDor.MessageContracts.Features.Projects;
using ProjectDeploymentProcess = Octopus.Core.Model.Projects.DeploymentProcess;

namespace Octopus.Core.Mapping.Mappings.DeploymentProcessMappings
{
    public interface ICreateDeploymentProcessResourceFromDeploymentProcess
    {
        DeploymentProcessResource Create(ProjectDeploymentProcess source);
    }
}

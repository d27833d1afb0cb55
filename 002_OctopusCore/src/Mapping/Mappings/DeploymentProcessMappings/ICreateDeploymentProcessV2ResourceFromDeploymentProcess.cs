/*
 * Declares a synchronous mapper from the project model's DeploymentProcess, reached through the
 * ProjectDeploymentProcess alias, to the V2 resource shape.
 */
using CalvaDor.MessageContracts.Features.Projects;
using ProjectDeploymentProcess = Octopus.Core.Model.Projects.DeploymentProcess;

namespace Octopus.Core.Mapping.Mappings.DeploymentProcessMappings
{
    public interface ICreateDeploymentProcessV2ResourceFromDeploymentProcess
    {
        DeploymentProcessV2Resource Create(ProjectDeploymentProcess source);
    }
}

/*
 * Response contract wrapping the deployment process resource that was read for a database-stored
 * project.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.DeploymentProcesses.Bff.MessageContracts;

public class GetDeploymentProcessV2BffInDatabaseResponse : IResponse
{
    protected GetDeploymentProcessV2BffInDatabaseResponse()
    {
    }

    public GetDeploymentProcessV2BffInDatabaseResponse(DeploymentProcessResource deploymentProcessResource)
    {
        // Only this constructor sets the resource, because the protected one leaves it null.
        DeploymentProcessResource = deploymentProcessResource;
    }

    [Required] public DeploymentProcessResource DeploymentProcessResource { get; set; }
}

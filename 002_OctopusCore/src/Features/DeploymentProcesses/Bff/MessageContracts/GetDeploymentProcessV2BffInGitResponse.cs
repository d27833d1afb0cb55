/*
 * Response contract wrapping the deployment process resource read from a Git-stored project at the
 * resolved ref.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.DeploymentProcesses.Bff.MessageContracts;

public class GetDeploymentProcessV2BffInGitResponse : IResponse
{
    protected GetDeploymentProcessV2BffInGitResponse()
    {
    }

    public GetDeploymentProcessV2BffInGitResponse(DeploymentProcessResource deploymentProcessResource)
    {
        DeploymentProcessResource = deploymentProcessResource;
    }

    /// <summary>
    /// Only the public constructor assigns this, and the protected one leaves it null.
    /// </summary>
    [Required] public DeploymentProcessResource DeploymentProcessResource { get; set; }
}

/*
 * Response wrapping the deployment process resource produced by the Git route, using the same
 * resource type as the database route's response.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.DeploymentProcesses.Bff.MessageContracts;

public class GetResolvedDeploymentProcessBffInGitResponse(DeploymentProcessResource deploymentProcessResource) : IResponse
{
    protected GetResolvedDeploymentProcessBffInGitResponse() : this(null!)
    {
    }

    [Required]
    public DeploymentProcessResource DeploymentProcessResource { get; set; } = deploymentProcessResource;
}

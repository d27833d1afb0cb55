/*
 * Response wrapping the deployment process resource produced by the database route; its empty
 * protected constructor exists for deserialization.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.DeploymentProcesses.Bff.MessageContracts;

public class GetResolvedDeploymentProcessBffInDatabaseResponse(DeploymentProcessResource deploymentProcessResource) : IResponse
{
    protected GetResolvedDeploymentProcessBffInDatabaseResponse() : this(null!)
    {
    }

    [Required]
    public DeploymentProcessResource DeploymentProcessResource { get; set; } = deploymentProcessResource;
}

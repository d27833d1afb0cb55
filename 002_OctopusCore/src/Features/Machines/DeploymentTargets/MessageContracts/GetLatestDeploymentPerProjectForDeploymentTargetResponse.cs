/*
 * Holds the PaginatedCollection of LatestProjectDeployment items answering the
 * latest-deployment-per-project request.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;

[MessageContract]
public class GetLatestDeploymentPerProjectForDeploymentTargetResponse
{
    public GetLatestDeploymentPerProjectForDeploymentTargetResponse(PaginatedCollection<LatestProjectDeployment> resourceCollection)
    {
        ResourceCollection = resourceCollection;
    }

    /// <summary>
    /// The empty constructor leaves ResourceCollection null until it is set.
    /// </summary>
    protected GetLatestDeploymentPerProjectForDeploymentTargetResponse()
    {
    }

    [Required]
    public PaginatedCollection<LatestProjectDeployment> ResourceCollection { get; set; } = null!;
}

/*
 * Request for the expanded deployment process of a database-route project, identified by space and
 * project; the protected constructor gives serializers an empty instance whose required properties
 * are set afterwards.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.DeploymentProcesses.Bff.MessageContracts;

public class GetResolvedDeploymentProcessBffInDatabaseRequest(
    SpaceId spaceId,
    ProjectId projectId
) : IRequest<GetResolvedDeploymentProcessBffInDatabaseRequest, GetResolvedDeploymentProcessBffInDatabaseResponse>
{
    protected GetResolvedDeploymentProcessBffInDatabaseRequest() : this(null!, null!)
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; } = spaceId;

    [Required]
    public ProjectId ProjectId { get; set; } = projectId;
}

/*
 * Asks for a project's deployment process as stored in the database, addressed by space and
 * project; the generic arguments pair it with GetDeploymentProcessInDatabaseResponse, and unlike
 * the Git variant it takes no reference.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;

/// <summary>
/// Reads the deployment process of a project kept in the database.
/// </summary>
[MessageContract]
public class GetDeploymentProcessInDatabaseRequest : IRequest<GetDeploymentProcessInDatabaseRequest, GetDeploymentProcessInDatabaseResponse>, ISpaceScoped
{
    protected GetDeploymentProcessInDatabaseRequest()
    {
    }

    public GetDeploymentProcessInDatabaseRequest(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    /// <summary>
    /// Null until set, so [Required] flags the id as missing when validated.
    /// </summary>
    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;
}

using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Reads a project's deployment process: for a Git project at GitObject (or its default branch when none is given), for a database project the one stored process.
/// </summary>
[MessageContract]
public class GetProjectDeploymentProcessRequestV1 : IRequest<GetProjectDeploymentProcessRequestV1, GetProjectDeploymentProcessResponseV1>, ISpaceScoped
{
    protected GetProjectDeploymentProcessRequestV1()
    {
    }

    public GetProjectDeploymentProcessRequestV1(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    /// <summary>
    /// A branch, tag or commit; ignored for a project stored in the database.
    /// </summary>
    [Optional]
    public string? GitObject { get; set; }
}

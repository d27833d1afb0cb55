/*
 * Asks for one project by id within a space; the generic arguments pair it with
 * GetProjectResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Reads one project by its id.
/// </summary>
[MessageContract]
public class GetProjectRequest : IRequest<GetProjectRequest, GetProjectResponse>, ISpaceScoped
{
    protected GetProjectRequest()
    {
    }

    public GetProjectRequest(SpaceId spaceId, ProjectId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    /// <summary>
    /// Named Id rather than ProjectId; starts null until set.
    /// </summary>
    [Required]
    public ProjectId Id { get; set; } = null!;
}

using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Reads a project's logo: its uploaded image, its icon, or the default logo.
/// </summary>
[MessageContract]
public class GetProjectLogoRequest : IRequest<GetProjectLogoRequest, GetProjectLogoResponse>, ISpaceScoped
{
    protected GetProjectLogoRequest()
    {
    }

    public GetProjectLogoRequest(SpaceId spaceId, ProjectId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId Id { get; set; } = null!;
}

using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Looks up one named Git reference (branch or tag) in the project by its exact name.
/// </summary>
[MessageContract]
public class GetNamedRefByNameRequest : IRequest<GetNamedRefByNameRequest, GetNamedRefByNameResponse>, ISpaceScoped
{
    protected GetNamedRefByNameRequest()
    {
    }

    public GetNamedRefByNameRequest(SpaceId spaceId, ProjectId projectId, GitNamedRef refName)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        RefName = refName;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    [Required]
    public GitNamedRef RefName { get; set; } = null!;
}

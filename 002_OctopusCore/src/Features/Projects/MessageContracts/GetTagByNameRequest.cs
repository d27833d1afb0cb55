/*
 * Request for one Git tag by name within a project in a space, answered by GetTagByNameResponse.
 * The tag name is a typed GitTag, and all three values are required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects.MessageContracts;

[MessageContract]
public class GetTagByNameRequest : IRequest<GetTagByNameRequest, GetTagByNameResponse>, ISpaceScoped
{
    protected GetTagByNameRequest()
    {
    }

    public GetTagByNameRequest(SpaceId spaceId, ProjectId projectId, GitTag tagName)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        TagName = tagName;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    [Required]
    public GitTag TagName { get; set; } = null!;
}

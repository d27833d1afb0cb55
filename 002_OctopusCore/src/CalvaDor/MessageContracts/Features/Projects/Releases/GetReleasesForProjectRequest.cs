using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Versioning;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// Lists a page of the releases of one project, newest first, narrowed to versions that hold the given text; a page holds 30 unless asked otherwise.
/// </summary>
[MessageContract]
public class GetReleasesForProjectRequest : IRequest<GetReleasesForProjectRequest, GetReleasesForProjectResponse>, IOptionalPaginationRequest, ISpaceScoped
{
    protected GetReleasesForProjectRequest()
    {
    }

    public GetReleasesForProjectRequest(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Optional]
    public string? SearchByVersion { get; set; }

    [PaginationSkipDescription]
    [PaginationSkipValidator]
    [Optional]
    public int? Skip { get; set; }

    [PaginationTakeDescription]
    [PaginationTakeValidator]
    [Optional]
    public int? Take { get; set; }
}

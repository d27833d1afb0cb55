using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.FeatureToggles;

/// <summary>
/// Lists a page of the feature toggles of a project, ordered by name, optionally only those whose
/// name contains the text given.
/// </summary>
[MessageContract]
public class ListFeatureTogglesRequest : IRequest<ListFeatureTogglesRequest, PaginatedCollection<FeatureToggleResource>>, ISpaceScoped, IPaginationRequest
{
    protected ListFeatureTogglesRequest()
    {
    }

    public ListFeatureTogglesRequest(SpaceId spaceId, ProjectId projectId, int skip, int take)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Skip = skip;
        Take = take;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Optional]
    public string? PartialName { get; set; }

    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional]
    public int Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional]
    public int Take { get; set; }
}

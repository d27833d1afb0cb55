/*
 * Request for Git branches of a project, carrying Git persistence settings alongside the space and
 * project, and answered by GetBranchesBySettingsResponse with a branch collection.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.MessageContracts;

[MessageContract]
public class GetBranchesBySettingsRequest : IRequest<GetBranchesBySettingsRequest, GetBranchesBySettingsResponse>, IOptionalPaginationRequest
{
    protected GetBranchesBySettingsRequest()
    {
    }
    
    public GetBranchesBySettingsRequest(SpaceId spaceId, ProjectId projectId, GitPersistenceSettingsResource settings)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Settings = settings;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    [Required]
    public GitPersistenceSettingsResource Settings { get; set; } = null!;

    /// <summary>
    /// Skip and Take are nullable, so paging may be left out entirely. Both carry the same
    /// pagination attributes as the other paged requests here.
    /// </summary>
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional]
    public int? Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional]
    public int? Take { get; set; }
}

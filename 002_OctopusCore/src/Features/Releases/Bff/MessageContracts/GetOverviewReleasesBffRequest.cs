/*
 * Carries the space and project whose recent releases the overview handler returns, and marks both
 * ids as required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using ProjectId = CalvaDor.MessageContracts.Features.Projects.ProjectId;
using SpaceId = CalvaDor.MessageContracts.Features.Spaces.SpaceId;

namespace Octopus.Core.Features.Releases.Bff.MessageContracts;

[MessageContract]
public class GetOverviewReleasesBffRequest : IRequest<GetOverviewReleasesBffRequest, GetOverviewReleasesBffResponse>
{
    protected GetOverviewReleasesBffRequest()
    {
    }
    
    /// <summary>
    /// Sets both required ids, while the protected parameterless constructor leaves them at their
    /// defaults.
    /// </summary>
    public GetOverviewReleasesBffRequest(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    [Required] public SpaceId SpaceId { get; set; }
    
    [Required] public ProjectId ProjectId { get; set; }
}

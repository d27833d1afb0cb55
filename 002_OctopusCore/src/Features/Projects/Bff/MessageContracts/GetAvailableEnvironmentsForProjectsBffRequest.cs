/*
 * Space-scoped form of the multi-project environments request: it takes one SpaceId and an array
 * of project IDs, and its reply is GetAvailableEnvironmentsForProjectsBffResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetAvailableEnvironmentsForProjectsBffRequest : IRequest<GetAvailableEnvironmentsForProjectsBffRequest, GetAvailableEnvironmentsForProjectsBffResponse>
{
    /// <summary>
    /// There is no parameterless constructor, so both values must be supplied at creation.
    /// </summary>
    public GetAvailableEnvironmentsForProjectsBffRequest(SpaceId spaceId, ProjectId[] projectIds)
    {
        SpaceId = spaceId;
        ProjectIds = projectIds;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProjectId[] ProjectIds { get; set; }
}

/*
 * Asks for the available environments of one project in a given space, with the reply typed as
 * GetAvailableEnvironmentsForProjectBffResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetAvailableEnvironmentsForProjectBffRequest : IRequest<GetAvailableEnvironmentsForProjectBffRequest, GetAvailableEnvironmentsForProjectBffResponse>
{
    /// <summary>
    /// There is no parameterless constructor, so both identifiers must be supplied whenever the
    /// request is created.
    /// </summary>
    public GetAvailableEnvironmentsForProjectBffRequest(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProjectId ProjectId { get; set; }
}

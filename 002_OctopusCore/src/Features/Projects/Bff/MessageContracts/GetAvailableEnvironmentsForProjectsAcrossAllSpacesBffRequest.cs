/*
 * Asks for the available environments of several projects without naming a space, taking only an
 * array of project IDs. The reply is
 * GetAvailableEnvironmentsForProjectsAcrossAllSpacesBffResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetAvailableEnvironmentsForProjectsAcrossAllSpacesBffRequest : IRequest<GetAvailableEnvironmentsForProjectsAcrossAllSpacesBffRequest, GetAvailableEnvironmentsForProjectsAcrossAllSpacesBffResponse>
{
    public GetAvailableEnvironmentsForProjectsAcrossAllSpacesBffRequest(ProjectId[] projectIds)
    {
        ProjectIds = projectIds;
    }

    [Required]
    public ProjectId[] ProjectIds { get; set; }
}

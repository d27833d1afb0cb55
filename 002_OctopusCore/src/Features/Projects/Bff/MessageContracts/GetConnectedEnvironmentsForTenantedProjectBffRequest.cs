/*
 * Requests the environments connected to a tenanted project and is marked Experimental. Both
 * constructors are protected, so only the class and its subclasses can create instances with new.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
[Experimental]
public class GetConnectedEnvironmentsForTenantedProjectBffRequest : IRequest<GetConnectedEnvironmentsForTenantedProjectBffRequest, GetConnectedEnvironmentsForTenantedProjectBffResponse>
{
    /// <summary>
    /// Leaves SpaceId and ProjectId at their default values until they are set.
    /// </summary>
    protected GetConnectedEnvironmentsForTenantedProjectBffRequest()
    {
    }

    protected GetConnectedEnvironmentsForTenantedProjectBffRequest(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProjectId ProjectId { get; set; }
}

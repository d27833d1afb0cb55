/*
 * Requests a project's tenant variables in a space; both ids pass from the primary constructor
 * into settable Required properties.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetProjectTenantVariablesBffRequest(SpaceId spaceId, ProjectId projectId)
    : IRequest<GetProjectTenantVariablesBffRequest, GetProjectTenantVariablesBffResponse>
{
    [Required]
    public SpaceId SpaceId { get; set; } = spaceId;

    [Required]
    public ProjectId ProjectId { get; set; } = projectId;
}

/*
 * Requests the connect-project-to-tenant tasks for a project in a space; the IRequest type
 * arguments pair it with GetConnectProjectToTenantTasksBffResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetConnectProjectToTenantTasksBffRequest(
    SpaceId spaceId,
    ProjectId projectId,
    int? hoursSinceCompleted) : IRequest<GetConnectProjectToTenantTasksBffRequest, GetConnectProjectToTenantTasksBffResponse>
{
    [Required]
    public SpaceId SpaceId { get; set; } = spaceId;

    [Required]
    public ProjectId ProjectId { get; set; } = projectId;

    /// <summary>
    /// Nullable and marked Optional, so null stays distinct from every hour count, including zero.
    /// </summary>
    [Optional]
    public int? HoursSinceCompleted { get; set; } = hoursSinceCompleted;
}

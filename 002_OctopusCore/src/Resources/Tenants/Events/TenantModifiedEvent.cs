using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Resources.Tenants.Events;

/// <summary>
/// Carries the projects the tenant was connected to before the change, so handlers can find the
/// projects it was removed from.
/// </summary>
[MessageContract]
public class TenantModifiedEvent : IEvent
{
    public TenantModifiedEvent(SpaceId spaceId, TenantId tenantId, ProjectId[] beforeModifyConnectedProjectIds)
    {
        SpaceId = spaceId;
        TenantId = tenantId;
        BeforeModifyConnectedProjectIds = beforeModifyConnectedProjectIds;
    }

    [Required]
    public SpaceId SpaceId { get; }

    [Required]
    public TenantId TenantId { get; }

    [Required]
    public ProjectId[] BeforeModifyConnectedProjectIds { get; }
}

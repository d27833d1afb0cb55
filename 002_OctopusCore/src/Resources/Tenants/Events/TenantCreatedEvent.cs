using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Resources.Tenants.Events;

/// <summary>
/// A tenant was created; carries only its space and id.
/// </summary>
[MessageContract]
public class TenantCreatedEvent : IEvent
{
    public TenantCreatedEvent(SpaceId spaceId, TenantId tenantId)
    {
        SpaceId = spaceId;
        TenantId = tenantId;
    }

    [Required]
    public SpaceId SpaceId { get; }

    [Required]
    public TenantId TenantId { get; }
}

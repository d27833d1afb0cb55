/*
 * Announces that a tenant's slug changed, identified only by the tenant id set at construction.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.MessageContracts;

[MessageContract]
public class TenantSlugChangedEvent : IEvent
{
    /// <summary>
    /// Constructor for deserialization. TenantId stays null.
    /// </summary>
    protected TenantSlugChangedEvent()
    {
    }

    public TenantSlugChangedEvent(TenantId tenantId)
    {
        TenantId = tenantId;
    }

    public TenantId TenantId { get; }
}

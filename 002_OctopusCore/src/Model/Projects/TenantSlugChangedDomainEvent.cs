/*
 * Domain event raised with the id of a tenant whose slug changed; ToApiEvent maps it to a
 * TenantSlugChangedEvent carrying the same tenant id.
 */
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Projects
{
    public class TenantSlugChangedDomainEvent : IDomainEvent, IMapToApiEvent
    {
        public TenantSlugChangedDomainEvent(TenantId tenantId)
        {
            TenantId = tenantId;
        }

        public TenantId TenantId { get; }

        public IEvent ToApiEvent()
        {
            return new TenantSlugChangedEvent(TenantId);
        }
    }
}

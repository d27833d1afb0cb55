/*
 * Domain event raised with a newly created tenant. ToApiEvent builds the public TenantCreatedEvent
 * from only two values: the tenant's space id and its Id converted to a TenantId.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Tenants.Events
{
    public class TenantCreatedDomainEvent : IDomainEvent, IMapToApiEvent
    {
        public TenantCreatedDomainEvent(Tenant tenant)
        {
            Tenant = tenant;
        }

        public Tenant Tenant { get; }

        public IEvent ToApiEvent()
        {
            return new Octopus.Core.Resources.Tenants.Events.TenantCreatedEvent(
                Tenant.SpaceId,
                Tenant.Id.ToTenantId());
        }
    }
}

/*
 * Domain event that carries a deleted tenant. SpaceId and TenantId are worked out from that tenant
 * on each read. It does not implement IMapToApiEvent.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Tenants.Events
{
    public class TenantDeletedDomainEvent : IDomainEvent
    {
        public TenantDeletedDomainEvent(Tenant tenant)
        {
            Tenant = tenant;
        }

        public Tenant Tenant { get; }
        public CalvaDor.MessageContracts.Features.Spaces.SpaceId SpaceId => Tenant.SpaceId;
        public TenantId TenantId => Tenant.Id.ToTenantId();
    }
}

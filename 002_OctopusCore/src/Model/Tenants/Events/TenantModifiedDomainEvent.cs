/*
 * Domain event that holds a modified tenant and the project ids it was connected to before the
 * change. ToApiEvent passes both on, with the tenant's Id converted to a TenantId, so the API
 * event carries the earlier connections next to the tenant's identity.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Resources.Tenants.Events;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Tenants.Events
{
    public class TenantModifiedDomainEvent : IDomainEvent, IMapToApiEvent
    {
        public TenantModifiedDomainEvent(Tenant tenant, ProjectId[] beforeModifyConnectedProjectIds)
        {
            Tenant = tenant;
            // The array reference is stored as given and not copied, so later changes the caller
            // makes to it show up in the API event.
            BeforeModifyConnectedProjectIds = beforeModifyConnectedProjectIds;
        }

        public Tenant Tenant { get; }

        public ProjectId[] BeforeModifyConnectedProjectIds { get; }

        public IEvent ToApiEvent()
        {
            return new TenantModifiedEvent(
                Tenant.SpaceId,
                Tenant.Id.ToTenantId(),
                BeforeModifyConnectedProjectIds);
        }
    }
}

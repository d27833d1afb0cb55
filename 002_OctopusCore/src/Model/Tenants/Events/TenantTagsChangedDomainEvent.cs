/*
 * Domain event for a change to a tenant's tags. It holds the tenant and two arrays of plain tag
 * ids, one for tags added and one for tags removed. ToApiEvent converts each id to its canonical
 * tag form before it builds TenantTagsChangedEvent.
 */
using System.Linq;
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Model.Tenants.Events
{
    public class TenantTagsChangedDomainEvent : IDomainEvent, IMapToApiEvent
    {
        public TenantTagsChangedDomainEvent(Tenant tenant,string[] addedTagIds, string[] removedTagIds)
        {
            Tenant = tenant;
            AddedTagIds = addedTagIds;
            RemovedTagIds = removedTagIds;
        }
        
        public Tenant Tenant { get; }
        
        public string[] AddedTagIds { get; }
        public string[] RemovedTagIds { get; }
        
        public IEvent ToApiEvent()
        {
            // Each array is projected element by element in the same order, so an empty array
            // gives an empty array. A null array throws in Select.
            return new TenantTagsChangedEvent(
                this.Tenant.SpaceId,
                this.Tenant.Id.ToTenantId(),
                AddedTagIds.Select(id => id.ToTagCanonicalId()).ToArray(),
                RemovedTagIds.Select(id => id.ToTagCanonicalId()).ToArray());
        }
    }
}

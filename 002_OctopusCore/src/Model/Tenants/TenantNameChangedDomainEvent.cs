/*
 * Domain event that carries only the id of a tenant whose name changed. ToApiEvent wraps that id
 * in TenantNameChangedEvent, and the Required attribute marks it as mandatory for validation.
 */
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Tenants
{
    public class TenantNameChangedDomainEvent : IDomainEvent, IMapToApiEvent
    {
        public TenantNameChangedDomainEvent(TenantId tenantId)
        {
            TenantId = tenantId;
        }
        
        [Required]
        public TenantId TenantId { get; }
        
        public IEvent ToApiEvent()
        {
            return new TenantNameChangedEvent(TenantId);
        }
    }
}

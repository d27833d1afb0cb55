/*
 * Event carrying only a tenant ID for a name change; the get-only TenantId is fixed at
 * construction and is null through the protected constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    [MessageContract]
    public class TenantNameChangedEvent : IEvent
    {
        protected TenantNameChangedEvent()
        {
        }

        public TenantNameChangedEvent(TenantId tenantId)
        {
            TenantId = tenantId;
        }

        [Required]
        public TenantId TenantId { get; }
    }
}

/*
 * Event recording a tenant's disabled flag, the user who performed the change and the space it
 * belongs to.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    [MessageContract]
    public class TenantIsDisabledChangedEvent : IEvent
    {
        protected TenantIsDisabledChangedEvent()
        {
        }

        public TenantIsDisabledChangedEvent(TenantId tenantId, bool isDisabled, UserId performedBy, SpaceId spaceId)
        {
            TenantId = tenantId;
            IsDisabled = isDisabled;
            PerformedBy = performedBy;
            SpaceId = spaceId;
        }

        /// <summary>
        /// These are get-only auto-properties, so only a constructor can set them; the protected
        /// constructor leaves the IDs null and IsDisabled false.
        /// </summary>
        [Required]
        public TenantId TenantId { get; }
        [Required]
        public bool IsDisabled { get; }
        [Required]
        public SpaceId SpaceId { get; }
        [Required]
        public UserId PerformedBy { get; }
    }
}

/*
 * Returns the TenantResource for the tenant changed by ModifyTenantCommand. Its only constructor
 * takes that resource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    [MessageContract]
    public class ModifyTenantResponse
    {
        public ModifyTenantResponse(TenantResource resource)
        {
            Resource = resource;
        }

        [Required]
        public TenantResource Resource { get; set; } = null!;
    }
}

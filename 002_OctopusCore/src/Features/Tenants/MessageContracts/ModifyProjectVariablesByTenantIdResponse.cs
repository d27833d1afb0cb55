/*
 * Returns the tenant's project variables as TenantProjectVariableV2 items, identified by TenantId,
 * as the answer to ModifyProjectVariablesByTenantIdCommand.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    [MessageContract]
    public class ModifyProjectVariablesByTenantIdResponse
    {
        /// <summary>
        /// Leaves TenantId and Variables null until they are assigned.
        /// </summary>
        protected ModifyProjectVariablesByTenantIdResponse()
        {
        }

        public ModifyProjectVariablesByTenantIdResponse(TenantId tenantId, TenantProjectVariableV2[] variables)
        {
            TenantId = tenantId;
            Variables = variables;
        }

        [Required]
        public TenantId TenantId { get; set; } = null!;

        [Required]
        public TenantProjectVariableV2[] Variables { get; set; } = null!;
    }
}

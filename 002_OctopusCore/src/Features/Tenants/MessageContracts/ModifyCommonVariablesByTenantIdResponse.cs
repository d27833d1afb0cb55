/*
 * Returns the tenant's common variables as TenantCommonVariableV2 items, identified by TenantId,
 * as the answer to ModifyCommonVariablesByTenantIdCommand.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    [MessageContract]
    public class ModifyCommonVariablesByTenantIdResponse
    {
        /// <summary>
        /// Leaves TenantId and Variables null until they are assigned.
        /// </summary>
        protected ModifyCommonVariablesByTenantIdResponse()
        {
        }

        public ModifyCommonVariablesByTenantIdResponse(TenantId tenantId, TenantCommonVariableV2[] variables)
        {
            TenantId = tenantId;
            Variables = variables;
        }

        [Required]
        public TenantId TenantId { get; set; } = null!;

        [Required]
        public TenantCommonVariableV2[] Variables { get; set; } = null!;
    }
}

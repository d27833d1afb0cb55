/*
 * Returns a tenant's TenantVariableResource as the answer to ModifyVariablesByTenantIdCommand,
 * whose ICommand declaration names this type.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    [MessageContract]
    public class ModifyVariablesByTenantIdResponse
    {
        /// <summary>
        /// Leaves TenantVariables null until it is assigned.
        /// </summary>
        protected ModifyVariablesByTenantIdResponse()
        {
        }

        public ModifyVariablesByTenantIdResponse(TenantVariableResource tenantVariables)
        {
            TenantVariables = tenantVariables;
        }

        [Required]
        public TenantVariableResource TenantVariables { get; set; } = null!;
    }
}

/*
 * Returns a tenant's TenantVariableResource as the answer to GetVariablesByTenantIdRequest, whose
 * IRequest declaration names this type as its response.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    [MessageContract]
    public class GetVariablesByTenantIdResponse
    {
        /// <summary>
        /// Leaves TenantVariables null until it is assigned.
        /// </summary>
        protected GetVariablesByTenantIdResponse()
        {
        }

        public GetVariablesByTenantIdResponse(TenantVariableResource tenantVariables)
        {
            TenantVariables = tenantVariables;
        }

        [Required]
        public TenantVariableResource TenantVariables { get; set; } = null!;
    }
}

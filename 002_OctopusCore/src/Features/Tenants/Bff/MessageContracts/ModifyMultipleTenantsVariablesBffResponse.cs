/*
 * Reply to ModifyMultipleTenantsVariablesBffCommand, holding the TenantVariableResource array
 * given to the constructor.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Tenants.Bff.MessageContracts;

[MessageContract]
public class ModifyMultipleTenantsVariablesBffResponse
{
    public ModifyMultipleTenantsVariablesBffResponse(TenantVariableResource[] tenantVariables)
    {
        TenantVariables = tenantVariables;
    }

    [Required] public TenantVariableResource[] TenantVariables { get; set; }
}

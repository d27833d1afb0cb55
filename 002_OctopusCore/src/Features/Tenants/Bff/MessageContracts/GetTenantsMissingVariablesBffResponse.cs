/*
 * Declared reply to GetTenantsMissingVariablesBffRequest, holding one
 * TenantsMissingVariablesResource per entry. It keeps the array passed to the constructor as is.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Tenants.Bff.MessageContracts;

[MessageContract]
[Experimental]
public class GetTenantsMissingVariablesBffResponse
{
    public GetTenantsMissingVariablesBffResponse(TenantsMissingVariablesResource[] tenantsMissingVariablesResources)
    {
        TenantsMissingVariables = tenantsMissingVariablesResources;
    }

    [Required] public TenantsMissingVariablesResource[] TenantsMissingVariables { get; set; }
}

/*
 * Declares turning evaluated tenant variables, grouped by tenant ID in a lookup, into an array of
 * missing-variable resources for one space, with a details flag passed through.
 */
using Octopus.Core.Features.Tenants.Variables;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants
{
    public interface ITenantMissingVariableCompiler
    {
        TenantsMissingVariablesResource[] CompileToResources(SpaceId spaceId, System.Linq.ILookup<TenantId, EvaluatedTenantVariable> evaluatedTenantVariables, bool includeDetails);
    }
}

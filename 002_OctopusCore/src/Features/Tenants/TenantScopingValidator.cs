/*
 * Finds the deployment's tenant from its variables and loads it from the tenant store. It then
 * leaves the scoping decision to TenantTagsScopingValidator, built from that tenant's id and tags.
 */
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Features.Tags;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.Tenants;

public class TenantScopingValidator : ITenantScopingValidator
{
    private readonly IReadOnlyDocumentStore<Tenant, string> rcv;

    public TenantScopingValidator(IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore)
    {
        rcv = tenantDocumentStore;
    }

    async Task<Tenant?> GetTenantById(TenantId? tenantId, CancellationToken cancellationToken)
    {
        // No tenant variable means an untenanted deployment, so the store is not queried.
        if (tenantId == null)
            return null;
        return await rcv.GetOrNullAsync(tenantId.Value, cancellationToken);
    }

    public async Task<(bool IsValid, IReadOnlyList<string> ReasonsForIneligibility)> IsAvailableToTenant(IReadOnlySet<string> tenantTagsFromResource, IReadOnlySet<TenantId> tenantIdsFromResource, TenantedDeploymentMode tenantedDeploymentMode, IImmutableVariableDictionary variableDictionary, string resourceName, string resourceID, CancellationToken cancellationToken)
    {
        // The tenant id comes only from the deployment's special tenant-id variable, not from the
        // resource being checked.
        var tenantId = variableDictionary.Get(SpecialVariables.Deployment.Tenant.Id).ToTenantId();
        
        var tenantTag = TenantMapper.Map(await GetTenantById(tenantId, cancellationToken));
        // A tenant id whose tenant is not stored still gets a tag-less TenantTags. The check then
        // treats the deployment as tenanted, able to match only through an explicit tenant-id
        // link, instead of as untenanted.
        if (tenantId != null && tenantTag == null) // We have a tenantId from the variable context but the tenant not found. 
        {
            tenantTag = new Octopus.Variables.TenantTags(tenantId, []);
        }

        var validator = new TenantTagsScopingValidator(tenantTag);
        return validator.IsAvailableToTenant(tenantTagsFromResource, tenantIdsFromResource, tenantedDeploymentMode, resourceName, resourceID);
    }
}

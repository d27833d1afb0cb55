/*
 * Decides whether a resource scoped by tenant IDs and tenant tags may be used in the current
 * deployment, given the resource's tenanted deployment mode. IsAvailableToTenant reads the
 * deployment's tenant ID from the variable dictionary and loads that tenant through GetTenantById.
 * It treats the resource as available when that ID is in the resource's ID set or any of the
 * tenant's tags is in the resource's tag set. The mode then picks the rule, and each failing case
 * returns one message naming the resource and its ID alongside the result.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.Tenants
{
    public class FROZEN_TenantScopingValidator : ITenantScopingValidator
    {
        private readonly IDocumentStore<Tenant, string> tenantDocumentStore;

        public FROZEN_TenantScopingValidator(IDocumentStore<Tenant, string> tenantDocumentStore)
        {
            this.tenantDocumentStore = tenantDocumentStore;
        }

        /// <summary>
        /// A null ID returns null without querying the store; otherwise the result is whatever
        /// GetOrNullAsync yields, which can also be null when no tenant has that ID.
        /// </summary>
        async Task<Tenant?> GetTenantById(TenantId? tenantId, CancellationToken cancellationToken)
        {
            if (tenantId == null)
            {
                return null;
            }

            return await tenantDocumentStore.GetOrNullAsync(tenantId.Value, cancellationToken);
        }

        public async Task<(bool IsValid, IReadOnlyList<string> ReasonsForIneligibility)> IsAvailableToTenant(
            IReadOnlySet<string> tenantTagsFromResource, 
            IReadOnlySet<TenantId> tenantIdsFromResource, 
            TenantedDeploymentMode tenantedDeploymentMode,
            IImmutableVariableDictionary variableDictionary, string resourceName, string resourceID, CancellationToken cancellationToken)
        {
            // A null result here means no tenant is scoped, which decides the Untenanted outcome
            // and which message Tenanted produces.
            var tenantIdFromVariables = variableDictionary.Get(SpecialVariables.Deployment.Tenant.Id).ToTenantId();
            var tenantInScope = await GetTenantById(tenantIdFromVariables, cancellationToken);
            
            var isMatchedToTenant = false;
            if (tenantInScope != null)
            {
                // One matching tag is enough: the loop keeps running after a match, but the flag
                // is never reset to false.
                foreach (var tag in tenantInScope.GetTenantTags())
                {
                    if (tenantTagsFromResource != null
                        && tenantTagsFromResource.Contains(tag))
                    {
                        isMatchedToTenant = true;
                    }
                }
            }
            
            // Since && binds tighter than ||, this reads as (ID present and listed) or (a tag
            // matched), so a tenant whose ID is not listed but who carries one of the resource's
            // tags still counts as available.
            var resourceAvailableToTenant = tenantIdFromVariables is not null && tenantIdsFromResource.Contains(tenantIdFromVariables) || isMatchedToTenant; 
                
            var messages = new List<string>();
            switch (tenantedDeploymentMode)
            {
                case TenantedDeploymentMode.Untenanted:
                    // Untenanted passes only when no tenant is scoped, whatever the resource's
                    // tenant IDs or tags say.
                    bool isMatch = tenantIdFromVariables == null;
                    if (tenantIdFromVariables != null)
                    {
                        messages.Add(resourceName + " (" + resourceID + ") is not available when a tenant is scoped");
                    }
                    
                    return (isMatch, messages);
                    
                case TenantedDeploymentMode.Tenanted:
                    if (!resourceAvailableToTenant)
                    {
                        // The message separates a deployment with no tenant at all from one whose
                        // tenant is not allowed for this resource.
                        if (tenantIdFromVariables is null)
                        {
                            messages.Add(resourceName + " (" + resourceID + ") requires an authorised tenant to be scoped");
                        }
                        else
                        {
                            messages.Add(resourceName + " (" + resourceID + ") is not available for this tenant");
                        }
                    }
                    
                    return (resourceAvailableToTenant, messages);
                case TenantedDeploymentMode.TenantedOrUntenanted:
                    // With no tenant this always passes; with a tenant it applies the same
                    // availability check as Tenanted, e.g. a tenant neither listed nor tagged
                    // fails with a message.
                    bool isSuccess = tenantIdFromVariables is null || resourceAvailableToTenant;
                    if (!isSuccess)
                    {
                        messages.Add(resourceName + " (" + resourceID + ") is not available for this tenant");
                    }

                    return (isSuccess, messages);

                // Any mode value outside the three handled cases fails with a message.
                default:
                    messages.Add(resourceName + " (" + resourceID + ") is not available for this tenant");
                    return (false, messages);
            }
        }
    }
}

/*
 * Decides whether a resource's tenant scoping fits one tenant, given that tenant's id and tags or
 * null for no tenant. The tag match and explicit id link are computed first. The deployment mode
 * then picks the rule, and a reason is added for each rejection.
 */
using System.Diagnostics;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Model.Tenants;
using Octopus.Variables;

namespace Octopus.Core.Features.Tenants;

public class TenantTagsScopingValidator : ITenantTagsScopingValidator
{
    readonly TenantTags? tenantTags;

    public TenantTagsScopingValidator(TenantTags? tenantTags)
    {
        this.tenantTags = tenantTags;
    }

    TenantId? TenantId => tenantTags?.Id;
    /// <summary>
    /// No tenant, or a tenant without tags, gives an empty list, so tag matching can never succeed.
    /// </summary>
    IReadOnlyCollection<string> TagsFromTenant => tenantTags?.Tags ?? [];

    public (bool IsValid, IReadOnlyList<string> ReasonsForIneligibility) IsAvailableToTenant(
        IReadOnlySet<string> tenantTagsFromResource,
        IReadOnlySet<TenantId> tenantIdsFromResource,
        TenantedDeploymentMode tenantedDeploymentMode,
        string resourceName,
        string resourceId)
    {
        var tenantMatchesTagFromResource = false;
        // The loop does not stop at the first hit; the flag is true if any tenant tag appears in
        // the resource's tag set.
        foreach (string tagFromTenant in TagsFromTenant)
        {
            if (tenantTagsFromResource.Contains(tagFromTenant))
            {
                tenantMatchesTagFromResource = true;
            }
        }

        var hasExplicitTenantLink = TenantId != null && tenantIdsFromResource.Contains(TenantId);
        // Used only by the Tenanted case: the tenant must be present and linked by id or by tag.
        var resourceApplicableOrSpecificTenant = TenantId != null && (hasExplicitTenantLink || tenantMatchesTagFromResource);

        var reasons = new List<string>();

        switch (tenantedDeploymentMode)
        {
            case TenantedDeploymentMode.Untenanted:
            {
                // Tagged or untagged tenant, must be scoped to no tenant
                var scopedToNoTenant = TenantId == null;
                if (!scopedToNoTenant)
                {
                    reasons.Add($"{resourceName} ({resourceId}) is not available when a tenant is scoped");
                }

                // The reasons list is empty whenever the result is valid.
                return (scopedToNoTenant, reasons);
            }

            case TenantedDeploymentMode.TenantedOrUntenanted:
            {
                // Untagged tenant, the resource must be directly linked to the tenant, or the tenant must match one of the tags 
                if (TenantId != null && !hasExplicitTenantLink && !tenantMatchesTagFromResource)
                {
                    reasons.Add($"{resourceName} ({resourceId}) is not available for this tenant");
                }
                // Example: no tenant gives valid. Tenant T1 tagged "Region/EU" against resource
                // tags {"Region/EU"} gives valid. T1 with neither link nor tag gives invalid with
                // one reason.
                return ((TenantId == null || hasExplicitTenantLink || tenantMatchesTagFromResource), reasons);
            }

            case TenantedDeploymentMode.Tenanted:
            {
                if (!resourceApplicableOrSpecificTenant)
                {
                    // Separate messages tell a missing tenant apart from a tenant that doesn't
                    // match.
                    if (TenantId == null)
                        reasons.Add($"{resourceName} ({resourceId}) requires an authorised tenant to be scoped");
                    else
                        reasons.Add($"{resourceName} ({resourceId}) is not available for this tenant");
                }

                return (resourceApplicableOrSpecificTenant, reasons);
            }

            default:
                // Shouldn't get to here, if we do, fail gracefully by marking it un-available to the tenant
                Debug.Assert(false, "case shouldn't occur");
                reasons.Add($"{resourceName} ({resourceId}) is not available for this tenant");
                return (false, reasons);
        }
    }
}

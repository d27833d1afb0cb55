/*
 * Declares a check of whether a resource scoped by tenant tags and tenant IDs, under a tenanted
 * deployment mode, is available to a tenant, returning validity plus reason strings.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.Features.Tenants;

public interface ITenantTagsScopingValidator
{
    (bool IsValid, IReadOnlyList<string> ReasonsForIneligibility) IsAvailableToTenant(
        IReadOnlySet<string> tenantTagsFromResource,
        IReadOnlySet<TenantId> tenantIdsFromResource,
        TenantedDeploymentMode tenantedDeploymentMode,
        string resourceName,
        string resourceId);
}

/*
 * Converts a tenant into a TenantTags holding its id and tags; a null tenant maps to null, as the
 * NotNullIfNotNull attribute tells the compiler.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Variables;

namespace Octopus.Core.Features.Tags;

public static class TenantMapper
{
    [return: NotNullIfNotNull(nameof(tenant))]
    public static TenantTags? Map(this Tenant? tenant)
    {
        if (tenant != null)
            return new TenantTags(tenant.Id.ToTenantId(), tenant.GetTenantTags());

        return null;
    }
}

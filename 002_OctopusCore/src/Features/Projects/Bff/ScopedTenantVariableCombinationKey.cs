/*
 * Identifies one tenant's value for one template under a particular set of environments, with
 * value equality that lets it serve as a dictionary key, such as in the tenantVariables lookup
 * used by the filters.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Projects.Bff;

public record ScopedTenantVariableCombinationKey(
    string TemplateId,
    TenantId TenantId,
    ISet<DeploymentEnvironmentId> EnvironmentIds)
{
    public virtual bool Equals(ScopedTenantVariableCombinationKey? other)
    {
        if (other is null)
            return false;
        if (TemplateId != other.TemplateId)
            return false;
        if (TenantId != other.TenantId)
            return false;
        // Compares the sets by content, not order; the record's generated equality would compare
        // the ISet references instead.
        if (!EnvironmentIds.SetEquals(other.EnvironmentIds))
            return false;
        return true;
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(TemplateId);
        hash.Add(TenantId);
        // XOR of the element hashes is order-independent, so keys whose environment sets are equal
        // hash alike, as Equals requires.
        var environmentIdsHash = 0;
        foreach (var environmentId in EnvironmentIds)
            environmentIdsHash ^= environmentId?.GetHashCode() ?? 0;
        hash.Add(environmentIdsHash);
        return hash.ToHashCode();
    }
}

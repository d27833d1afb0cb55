/*
 * Serves as a value-equality key that identifies auto-deploy work by project, environment, tenant
 * and space, so it can be used in dictionaries and hash sets. A null tenant stands for an
 * untenanted deployment, and ToString prints it as "Untenanted".
 */
using System;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.AutoDeploy;

public class AutoDeployKey : IEquatable<AutoDeployKey>
{
    public AutoDeployKey(ProjectId projectId, DeploymentEnvironmentId environmentId, TenantId tenantId, SpaceId spaceId)
    {
        ProjectId = projectId;
        EnvironmentId = environmentId;
        TenantId = tenantId;
        SpaceId = spaceId;
    }

    public ProjectId ProjectId { get; }
    public DeploymentEnvironmentId EnvironmentId { get; }
    public TenantId TenantId { get; }
    public SpaceId SpaceId { get; }

    public bool Equals(AutoDeployKey? other)
    {
        if (ReferenceEquals(null, other)) return false;
        if (ReferenceEquals(this, other)) return true;
        // Object.Equals is used for each id, so two null tenant ids count as equal.
        return Equals(ProjectId, other.ProjectId) && Equals(EnvironmentId, other.EnvironmentId) && Equals(TenantId, other.TenantId) && Equals(SpaceId, other.SpaceId);
    }

    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        // An exact type match is required, so an instance of a subclass never equals a base
        // instance.
        if (obj.GetType() != GetType()) return false;
        return Equals((AutoDeployKey)obj);
    }

    public override int GetHashCode()
    {
        // Overflow wraps around instead of throwing. Example with ids hashing to 1, 2, null and 3:
        // 1, then 1*397 XOR 2 = 399, then 399*397 XOR 0, and so on.
        unchecked
        {
            var hashCode = (ProjectId != null ? ProjectId.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (EnvironmentId != null ? EnvironmentId.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (TenantId != null ? TenantId.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (SpaceId != null ? SpaceId.GetHashCode() : 0);
            return hashCode;
        }
    }

    public static bool operator ==(AutoDeployKey left, AutoDeployKey right)
    {
        // Static object.Equals handles nulls on either side before calling the override.
        return Equals(left, right);
    }

    public static bool operator !=(AutoDeployKey left, AutoDeployKey right)
    {
        return !Equals(left, right);
    }

    public override string ToString()
    {
        return $"{ProjectId}, {EnvironmentId}, {TenantId?.Value ?? "Untenanted"}, {SpaceId}";
    }
}

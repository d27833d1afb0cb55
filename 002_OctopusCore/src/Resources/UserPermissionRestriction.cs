using System.Collections.Generic;
using System.Linq;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Resources
{
    /// <summary>
    /// One grant of a space permission, as shown to a user: the space it holds in and the environments, projects,
    /// tenants and project groups it is restricted to.
    /// </summary>
    public class UserPermissionRestriction
    {
        /// <summary>
        /// Two restrictions are the same when they hold in the same space and name the same ids in every scope,
        /// whatever the order of the ids.
        /// </summary>
        public static IEqualityComparer<UserPermissionRestriction> UserPermissionRestrictionComparer { get; } = new RestrictionComparer();

        public SpaceId? SpaceId { get; set; }
        public ReferenceCollection<DeploymentEnvironmentId> RestrictedToEnvironmentIds { get; set; } = new();
        public ReferenceCollection<ProjectId> RestrictedToProjectIds { get; set; } = new();
        public ReferenceCollection<TenantId> RestrictedToTenantIds { get; set; } = new();
        public ReferenceCollection RestrictedToProjectGroupIds { get; set; } = new();

        class RestrictionComparer : IEqualityComparer<UserPermissionRestriction>
        {
            public bool Equals(UserPermissionRestriction? x, UserPermissionRestriction? y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (x is null || y is null) return false;
                return Equals(x.SpaceId, y.SpaceId)
                       && x.RestrictedToEnvironmentIds.SetEquals(y.RestrictedToEnvironmentIds)
                       && x.RestrictedToProjectIds.SetEquals(y.RestrictedToProjectIds)
                       && x.RestrictedToTenantIds.SetEquals(y.RestrictedToTenantIds)
                       && x.RestrictedToProjectGroupIds.SetEquals(y.RestrictedToProjectGroupIds);
            }

            public int GetHashCode(UserPermissionRestriction obj)
            {
                // Order-independent: the sets may hold the same ids in any order.
                var hash = obj.SpaceId?.GetHashCode() ?? 0;
                hash ^= obj.RestrictedToEnvironmentIds.Aggregate(0, (h, id) => h ^ id.GetHashCode()) * 3;
                hash ^= obj.RestrictedToProjectIds.Aggregate(0, (h, id) => h ^ id.GetHashCode()) * 5;
                hash ^= obj.RestrictedToTenantIds.Aggregate(0, (h, id) => h ^ id.GetHashCode()) * 7;
                hash ^= obj.RestrictedToProjectGroupIds.Aggregate(0, (h, id) => h ^ id.ToLowerInvariant().GetHashCode()) * 11;
                return hash;
            }
        }
    }
}

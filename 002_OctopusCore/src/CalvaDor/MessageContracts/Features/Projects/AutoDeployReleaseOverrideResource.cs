/*
 * Carries an immutable environment, optional tenant and release id as a JSON message contract,
 * where the two-argument constructor leaves the tenant null and Newtonsoft.Json uses the
 * three-argument one. The shared comparer matches overrides on environment and tenant only,
 * ignoring the release, so a set or dictionary built with it keeps one entry per environment and
 * tenant pair.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CalvaDor.MessageContracts.Features.Projects
{
    public class AutoDeployReleaseOverrideResource
    {
        public string EnvironmentId { get; }
        public string? TenantId { get; }
        public string ReleaseId { get; }

        public AutoDeployReleaseOverrideResource(string environmentId, string releaseId) : this(environmentId, null, releaseId)
        {
        }

        [JsonConstructor]
        public AutoDeployReleaseOverrideResource(string environmentId, string? tenantId, string releaseId)
        {
            EnvironmentId = environmentId;
            TenantId = tenantId;
            ReleaseId = releaseId;
        }

        /// <summary>
        /// Example: ("Environments-1", null, "Releases-1") and ("Environments-1", null,
        /// "Releases-2") compare equal under this comparer.
        /// </summary>
        public static IEqualityComparer<AutoDeployReleaseOverrideResource> EnvironmentIdTenantIdComparer { get; } = new EnvironmentIdTenantIdEqualityComparer();

        private sealed class EnvironmentIdTenantIdEqualityComparer : IEqualityComparer<AutoDeployReleaseOverrideResource>
        {
            public bool Equals(AutoDeployReleaseOverrideResource? x, AutoDeployReleaseOverrideResource? y)
            {
                if (x == y) return true;
                if (x == null) return false;
                if (y == null) return false;
                // The exact runtime types must match, so a subclass instance never equals a base
                // instance even with the same ids.
                if (x.GetType() != y.GetType()) return false;

                // string.Equals is ordinal and case-sensitive, and two null tenants count as
                // equal.
                return string.Equals(x.EnvironmentId, y.EnvironmentId) && string.Equals(x.TenantId, y.TenantId);
            }

            public int GetHashCode(AutoDeployReleaseOverrideResource obj)
            {
                unchecked
                {
                    // unchecked lets the multiply wrap instead of throwing in a checked build, and
                    // a null id adds 0, so an untenanted override hashes by environment alone.
                    return ((obj.EnvironmentId?.GetHashCode() ?? 0) * 397) ^ (obj.TenantId?.GetHashCode() ?? 0);
                }
            }
        }
    }
}

/*
 * Persisted model of how long undeployed releases, deployed releases and tentacle deployments are
 * kept. A new instance keeps everything forever, and the policy whose Id matches KeepAllId reports
 * itself as read-only.
 */
using System;
using Raven.Imports.Newtonsoft.Json;

namespace Octopus.Core.Model
{
    public class RetentionPolicy
    {
        public static readonly string KeepAllId = "RetentionPolicies-KeepAll";

        public RetentionPolicy()
        {
            UndeployedReleases = RetentionPeriod.KeepForever();
            DeployedReleases = RetentionPeriod.KeepForever();
            TentacleDeployments = RetentionPeriod.KeepForever();
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public RetentionPeriod UndeployedReleases { get; set; }
        public RetentionPeriod DeployedReleases { get; set; }
        public RetentionPeriod TentacleDeployments { get; set; }

        [JsonIgnore]
        public bool IsReadOnly
        {
            get
            {
                // The comparison ignores case, so an Id of "retentionpolicies-keepall" also counts
                // as read-only. The value is computed, so it is left out of JSON.
                return String.Equals(Id, KeepAllId, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}

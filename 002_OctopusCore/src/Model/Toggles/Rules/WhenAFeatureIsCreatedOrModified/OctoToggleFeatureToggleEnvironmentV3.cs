using System;
using System.Collections.Generic;

namespace Octopus.Core.Model.Toggles.Rules.WhenAFeatureIsCreatedOrModified
{
    /// <summary>
    /// This is used for both the request to the API and to handle the response. This has additional RolloutPercentage
    /// that should be removed when the request is serialized to be sent to the API
    /// </summary>
    public class OctoToggleFeatureToggleEnvironmentV3
    {
        public OctoToggleFeatureToggleEnvironmentV3(string featureToggleId,
            string deploymentEnvironmentId,
            bool isEnabled,
            string toggleStrategy,
            string tenantTargetingStrategy,
            string minimumVersion)
        {
            FeatureToggleId = featureToggleId;
            DeploymentEnvironmentId = deploymentEnvironmentId;
            IsEnabled = isEnabled;
            ToggleStrategy = toggleStrategy;
            TenantTargetingStrategy = tenantTargetingStrategy;
            // Tenant, exclusion and segment lists start empty rather than null, so serialization
            // and callers never see null unless an init sets it.
            Tenants = Array.Empty<string>();
            ExcludedTenants = Array.Empty<string>();
            Segments = Array.Empty<KeyValuePair<string, string>>();
            MinimumVersion = minimumVersion;
        }

        public string FeatureToggleId { get; }
        public string DeploymentEnvironmentId { get; }
        public bool IsEnabled { get; }
        public string ToggleStrategy { get; }
        public string TenantTargetingStrategy { get; }
        /// <summary>
        /// Null unless set through init; the summary above expects it stripped from outgoing
        /// requests.
        /// </summary>
        public int? RolloutPercentage { get; init; }
        public string[] Tenants { get; init; }
        public string[] ExcludedTenants { get; init; }
        
        /// <summary>
        /// Key/value pairs, so duplicate keys are allowed and keep their order.
        /// </summary>
        public KeyValuePair<string, string>[] Segments { get; init; }
        /// <summary>
        /// This is the Server version that has the version of the plugin embedded in the it so that we can support the version lock for the toggle if this is a new toggle
        /// </summary>
        public string MinimumVersion { get; }
    }
}

/*
 * Builds an ExecutionsFeatureConfiguration from the features configuration, carrying only the
 * Kubernetes cloud target discovery flag.
 */
using Octopus.Core.Model.Features;
using CalvaDor.ExecutionsV2.Model.Configuration;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromFeaturesConfigurationToExecutionsFeatureConfiguration
    {
        public static ExecutionsFeatureConfiguration? Map(FeaturesConfiguration featureConfiguration)
        {
            // A null configuration yields null instead of throwing, so callers must handle a null
            // result.
            if (featureConfiguration == null)
                return null;

            return new ExecutionsFeatureConfiguration(
                featureConfiguration.IsKubernetesCloudTargetDiscoveryEnabled);
        }
    }
}

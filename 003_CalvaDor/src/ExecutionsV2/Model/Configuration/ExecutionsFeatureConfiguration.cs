/*
 * Carries one flag that turns Kubernetes cloud target discovery on or off.
 */
namespace CalvaDor.ExecutionsV2.Model.Configuration;

public record ExecutionsFeatureConfiguration(bool IsKubernetesCloudTargetDiscoveryEnabled);

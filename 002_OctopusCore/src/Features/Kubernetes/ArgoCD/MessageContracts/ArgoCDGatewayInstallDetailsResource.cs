/*
 * Immutable record of how an ArgoCD gateway was installed: the gateway, Helm chart and ArgoCD
 * versions, the Helm release name and the Kubernetes namespace. All are kept as plain strings with
 * no parsing or validation, and the constructor fixes them.
 */
namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts
{
    public class ArgoCDGatewayInstallDetailsResource
    {
        public ArgoCDGatewayInstallDetailsResource(string gatewayVersion, string helmChartVersion, string helmReleaseName, string kubernetesNamespace, string argoCDVersion)
        {
            GatewayVersion = gatewayVersion;
            HelmChartVersion = helmChartVersion;
            HelmReleaseName = helmReleaseName;
            KubernetesNamespace = kubernetesNamespace;
            ArgoCDVersion = argoCDVersion;
        }

        public string GatewayVersion { get; }
        public string HelmChartVersion { get; }
        public string HelmReleaseName { get; }
        public string KubernetesNamespace { get; }
        public string ArgoCDVersion { get; }
    }
}

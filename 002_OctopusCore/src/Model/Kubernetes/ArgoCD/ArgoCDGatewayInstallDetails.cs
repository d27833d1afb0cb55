/*
 * An immutable record of the gateway, Helm chart and Argo CD versions, along with the Helm release
 * name and the Kubernetes namespace.
 */
using Octopus.Versioning;

namespace Octopus.Core.Model.Kubernetes.ArgoCD;

public record ArgoCDGatewayInstallDetails(
    IVersion GatewayVersion,
    IVersion HelmChartVersion,
    string HelmReleaseName,
    string KubernetesNamespace,
    IVersion ArgoCDVersion);

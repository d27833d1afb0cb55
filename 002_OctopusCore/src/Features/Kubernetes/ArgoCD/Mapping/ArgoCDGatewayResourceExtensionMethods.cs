using System.Linq;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.Core.Model.Kubernetes.ArgoCD;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Mapping;

/// <summary>
/// Maps a stored gateway onto the read-only resource returned to API callers: its health, the
/// details of its install (versions as text) when it has reported them, its web UI address and
/// copies of its environment and tenant ids.
/// </summary>
public static class ArgoCDGatewayResourceExtensionMethods
{
    public static ArgoCDGatewayResource ToArgoCDGatewayResource(this ArgoCDGateway gateway)
    {
        var installDetails = gateway.InstallDetails is { } details
            ? new ArgoCDGatewayInstallDetailsResource(
                details.GatewayVersion.ToString(),
                details.HelmChartVersion.ToString(),
                details.HelmReleaseName,
                details.KubernetesNamespace,
                details.ArgoCDVersion.ToString())
            : null;

        return new ArgoCDGatewayResource(
            gateway.Id,
            gateway.SpaceId,
            gateway.Name,
            gateway.GrpcClientId,
            gateway.HealthStatus,
            gateway.HealthLastChecked,
            gateway.HealthCheckServerTaskId!,
            gateway.WebUIUri!,
            installDetails!,
            gateway.EnvironmentIds.ToArray(),
            gateway.TenantIds.ToArray());
    }
}

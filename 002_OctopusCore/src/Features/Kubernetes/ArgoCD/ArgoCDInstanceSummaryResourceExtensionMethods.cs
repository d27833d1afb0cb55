using System.Linq;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.Core.Model.Kubernetes.ArgoCD;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

/// <summary>
/// Maps a stored gateway onto its summary row, with the number of applications counted for it.
/// </summary>
public static class ArgoCDInstanceSummaryResourceExtensionMethods
{
    public static ArgoCDInstanceSummaryResource ToArgoCDInstanceSummaryResource(this ArgoCDGateway gateway, int applicationCount)
        => new(gateway.Id,
            gateway.SpaceId,
            gateway.Name,
            gateway.EnvironmentIds.ToArray(),
            gateway.TenantIds.ToArray(),
            applicationCount,
            gateway.HealthStatus,
            gateway.WebUIUri!);
}

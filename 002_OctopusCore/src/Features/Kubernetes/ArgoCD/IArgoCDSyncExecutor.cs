using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

/// <summary>
/// Starts Argo CD syncs and reports progress through the task log.
/// </summary>
public interface IArgoCDSyncExecutor
{
    /// <summary>
    /// Sync all ArgoCD applications associated with the triggering deployment
    /// </summary>
    Task TriggerSync(Octostache.VariableDictionary variables, string triggeringActionName, ITaskLog taskLog, CancellationToken cancellationToken);

    /// <summary>
    /// Sync specific applications on specific gateways
    /// </summary>
    Task TriggerSync(IReadOnlyCollection<ArgoCDGatewayId> gatewayIds, IReadOnlyCollection<string> applicationNames, ITaskLog taskLog, CancellationToken cancellationToken);
}

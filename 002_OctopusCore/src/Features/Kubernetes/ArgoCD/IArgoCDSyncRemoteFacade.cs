/*
 * Asks a gateway to sync one ArgoCD application, given its name, project and namespace, and
 * returns the gateway's response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.ArgoCD.Gateway.MessageContracts;
using Octopus.Core.Model.Kubernetes.ArgoCD;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

public interface IArgoCDSyncRemoteFacade
{
    Task<SyncApplicationResponse> SyncApplication(ArgoCDGateway gateway, string applicationName, string applicationProject, string applicationNamespace, CancellationToken cancellationToken);
}

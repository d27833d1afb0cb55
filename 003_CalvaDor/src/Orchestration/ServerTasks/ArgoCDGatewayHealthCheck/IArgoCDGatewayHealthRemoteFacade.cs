/*
 * Checks the health of an Argo CD gateway asynchronously and returns a health result.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Kubernetes.ArgoCD;

namespace CalvaDor.Orchestration.ServerTasks.ArgoCDGatewayHealthCheck;

public interface IArgoCDGatewayHealthRemoteFacade
{
    Task<ArgoCDGatewayHealthResult> CheckHealth(
        ArgoCDGateway argoCDGateway,
        CancellationToken cancellationToken);
}

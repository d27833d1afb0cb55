/*
 * Asynchronously yields the supported major version of the Kubernetes agent, as an int.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public interface IKubernetesAgentSupportedVersion
    {
        Task<int> Major(CancellationToken cancellationToken);
    }
}

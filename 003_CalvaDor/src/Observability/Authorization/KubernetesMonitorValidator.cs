/*
 * Decides whether a Kubernetes monitor may make a given request. Requests that carry a cluster id
 * are checked against a cache of monitor-to-machine associations, and all other requests pass.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Observability.Features.Caching;
using Octopus.Observability.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Observability;
using CalvaDor.Observability.Authentication;

namespace CalvaDor.Observability.Authorization
{
    public class KubernetesMonitorValidator
    {
        readonly KubernetesMonitorCache kubernetesMonitorCache;

        public KubernetesMonitorValidator(KubernetesMonitorCache kubernetesMonitorCache)
        {
            this.kubernetesMonitorCache = kubernetesMonitorCache;
        }

        public async Task<bool> IsRequestValid<TRequest>(TRequest request, KubernetesMonitorGrpcClientPrincipal principal, CancellationToken cancellationToken)
        {
            // A request with no cluster id has nothing to scope, so it is allowed without touching
            // the cache.
            if (request is not IHasClusterId hasClusterId)
            {
                return true;
            }

            // The principal's client id becomes an installation id and the cluster id becomes a
            // machine id, and the cache reports whether that pair is associated.
            var monitorCanActOnMachine = await kubernetesMonitorCache.MonitorCanActOnMachine(
                principal.ClientId.Value.ToKubernetesMonitorInstallationId(),
                hasClusterId.ClusterId.Value.ToMachineId(),
                cancellationToken);

            return monitorCanActOnMachine;
        }
    }
}

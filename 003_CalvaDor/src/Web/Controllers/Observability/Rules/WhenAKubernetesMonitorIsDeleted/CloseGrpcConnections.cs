/*
 * When a Kubernetes monitor is deleted, this handler clears what the current node holds for that
 * monitor's installation. It removes the cached gRPC client and the cached monitor entry, then
 * closes the stream connection in every tracked stream connection manager that holds it. All three
 * steps are keyed by the same installation id, so they act on the same agent.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Grpc.Authentication;
using Octopus.Core.Grpc.Stream;
using Octopus.Core.Resources.KubernetesMonitors.Events;
using Octopus.Observability.Features.Caching;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Observability;
using CalvaDor.MessageContracts.Grpc;

namespace CalvaDor.Web.Controllers.Observability.Rules.WhenAKubernetesMonitorIsDeleted
{
    public class CloseGrpcConnections : IEventuallyHandleEventOnEveryNode<KubernetesMonitorDeletedEvent>
    {
        readonly IGrpcClientCache grpcClientCache;
        readonly KubernetesMonitorCache kubernetesMonitorCache;
        readonly GrpcConnectionManagerTracker connectionManagerTracker;

        public CloseGrpcConnections(IGrpcClientCache grpcClientCache, KubernetesMonitorCache kubernetesMonitorCache, GrpcConnectionManagerTracker connectionManagerTracker)
        {
            this.grpcClientCache = grpcClientCache;
            this.kubernetesMonitorCache = kubernetesMonitorCache;
            this.connectionManagerTracker = connectionManagerTracker;
        }

        public async Task Handle(KubernetesMonitorDeletedEvent e,  CancellationToken cancellationToken)
        {
            // The installation id is turned into a gRPC client id here and into a stream
            // connection id below, so one value drives every removal.
            var grpcClientId = e.KubernetesMonitor.InstallationId.ToGrpcClientId();
            grpcClientCache.Remove(grpcClientId);
            kubernetesMonitorCache.Remove(e.KubernetesMonitor.InstallationId, e.KubernetesMonitor.MachineId, cancellationToken);

            var streamConnectionId = StreamConnectionId.FromKubernetesMonitorInstallationId(e.KubernetesMonitor.InstallationId);
            // Each tracked manager is checked in turn because any of them may hold the connection.
            // The ConnectionExists guard means RemoveConnection is only awaited on managers that
            // actually have it.
            foreach (var connectionManager in connectionManagerTracker.StreamConnectionManagers)
            {
                if (connectionManager.ConnectionExists(streamConnectionId))
                {
                    await connectionManager.RemoveConnection(streamConnectionId, cancellationToken);
                }
            }
        }
    }
}

/*
 * When a machine with a Kubernetes tentacle endpoint is deleted, removes its Kubernetes monitor.
 * It also removes the monitor's gRPC client unless another monitor in any space still uses that
 * client. It then publishes a monitor-deleted event built from the removed monitor. The lookups
 * run in a fixed order: find the monitor, check for other users of the client across spaces,
 * remove the records, then publish.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Mapping.Mappings.DeploymentTargetMappings;
using Octopus.Core.Model.Grpc;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Observability;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Machines.Events;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Observability;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace CalvaDor.Web.Controllers.Observability.Rules.WhenAMachineIsDeleted
{
    public class CleanupKubernetesMonitors : IHandleDomainEvent<MachineDeletedDomainEvent>
    {
        readonly IDocumentStore<KubernetesMonitor, KubernetesMonitorId> kubernetesMonitorDocumentStore;
        readonly IDocumentStore<GrpcClient, GrpcClientId> grpcClientDocumentStore;
        readonly IMediator mediator;
        readonly ILogger logger;

        public CleanupKubernetesMonitors(
            IDocumentStore<KubernetesMonitor, KubernetesMonitorId> kubernetesMonitorDocumentStore,
            IDocumentStore<GrpcClient, GrpcClientId> grpcClientDocumentStore,
            IMediator mediator,
            ILogger logger
        )
        {
            this.kubernetesMonitorDocumentStore = kubernetesMonitorDocumentStore;
            // Every client lookup and removal goes through this system-runner view, because the
            // client record is system-level while monitors belong to spaces.
            this.grpcClientDocumentStore = grpcClientDocumentStore.AsSystemRunner(
                "The GrpcClient is a system-level resource that's FK'd to space-level resources."
            );
            this.mediator = mediator;
            this.logger = logger;
        }

        public async Task Handle(MachineDeletedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(domainEvent);

            // Only Kubernetes tentacle machines get a monitor, so every other machine returns at
            // once without touching any store.
            if (domainEvent.Machine.Endpoint is not KubernetesTentacleEndpoint)
                return;

            // FirstOrDefaultAsync means at most one monitor is handled per machine. If none
            // exists, the handler logs the skip and returns without publishing anything.
            var kubernetesMonitor = await kubernetesMonitorDocumentStore.Query()
                .Where(a => a.MachineId == domainEvent.Machine.Id.ToMachineId())
                .AsNoTracking()
                .FirstOrDefaultAsync(cancellationToken);

            if (kubernetesMonitor is null)
            {
                logger.Verbose(
                    "No Kubernetes Monitor found for Machine {MachineId}, skipping cascade deletion.", domainEvent.Machine.Id);
                return;
            }

            logger.Verbose(
                "Kubernetes Monitor {KubernetesMonitorId} found for Machine {MachineId}, deleting...",
                kubernetesMonitor.Id,
                domainEvent.Machine.Id);

            var clientId = kubernetesMonitor.InstallationId.ToGrpcClientId();

            // Check if any other monitors use this GrpcClient across all spaces
            var otherMonitorsUsingClient = await kubernetesMonitorDocumentStore
                .AsSystemRunner("Need to check for monitors across all spaces using this GrpcClient")
                .ForAllSpacePartitions("Need to check for monitors across all spaces using this GrpcClient")
                .Query()
                .Where(km => km.GrpcClientId == clientId && km.Id != kubernetesMonitor.Id)
                .AsNoTracking()
                .AnyAsync(cancellationToken);

            // Delete the associated GrpcClient if no other monitors are using it
            if (!otherMonitorsUsingClient)
            {
                logger.Verbose("No other monitors using GrpcClient {ClientId}, safe to delete", clientId);

                // Find the GrpcClient for this monitor
                var grpcClient = await grpcClientDocumentStore.Query()
                    .Where(c => c.ClientId == clientId)
                    .SingleOrDefaultAsync(cancellationToken);

                // The monitor is removed in both branches. In this branch it is removed before the
                // client, and a missing client only gets a log line.
                await kubernetesMonitorDocumentStore.Remove(kubernetesMonitor, cancellationToken);

                if (grpcClient is not null)
                {
                    await grpcClientDocumentStore.Remove(grpcClient, cancellationToken);
                    logger.Verbose("GrpcClient {ClientId} deleted successfully", clientId);
                }
                else
                {
                    logger.Verbose("GrpcClient {ClientId} was not found in database, may have been already deleted", clientId);
                }
            }
            else
            {
                logger.Verbose("Other monitors still using GrpcClient {ClientId}, keeping it", clientId);
                // Still need to delete the monitor itself
                await kubernetesMonitorDocumentStore.Remove(kubernetesMonitor, cancellationToken);
            }

            // The event is built from the no-tracking copy loaded earlier. Its data is still
            // available after the monitor has been removed from the store.
            var kubernetesMonitorResource =
                new Core.Resources.KubernetesMonitors.Events.KubernetesMonitorDeletedEvent(
                    kubernetesMonitor.ToKubernetesMonitorResource());
            await mediator.Publish(kubernetesMonitorResource, cancellationToken);
        }
    }
}

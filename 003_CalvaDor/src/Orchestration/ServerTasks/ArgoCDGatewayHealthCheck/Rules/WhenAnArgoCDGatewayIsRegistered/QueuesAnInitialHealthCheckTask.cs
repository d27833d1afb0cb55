/*
 * Handles a gateway-registered event by queuing a single-gateway health check task right away. It
 * looks up the gateway by the event's id and creates the task through the server task factory. It
 * then stores the task and signals the server task queue. If the gateway is already gone, it logs
 * this and queues nothing.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.ArgoCDGatewayHealthCheck.Rules.WhenAnArgoCDGatewayIsRegistered
{
    /// <summary>
    /// When a new Argo CD Gateway is registered, we want to perform a health check as soon as possible so that
    /// the Octopus users can see the agent's Connection Status right away.
    /// </summary>
    [Endpoint("MessageBusEndpoint")]
    public class QueuesAnInitialHealthCheckTask : IEventuallyHandleEvent<ArgoCDGatewayRegisteredEventV1>
    {
        private readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        private readonly IServerTaskFactory serverTaskFactory;
        private readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;
        private readonly IReadOnlyDocumentStore<Core.Model.Kubernetes.ArgoCD.ArgoCDGateway, ArgoCDGatewayId> gatewayDocumentStore;
        private readonly ILogger logger;

        public QueuesAnInitialHealthCheckTask(IBlockingThreadCoordinator blockingThreadCoordinator,
            IServerTaskFactory serverTaskFactory,
            IDocumentStore<ServerTask, string> serverTaskDocumentStore,
            IReadOnlyDocumentStore<Core.Model.Kubernetes.ArgoCD.ArgoCDGateway, ArgoCDGatewayId> gatewayDocumentStore,
            ILogger logger)
        {
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            this.serverTaskFactory = serverTaskFactory;
            this.serverTaskDocumentStore = serverTaskDocumentStore;
            this.gatewayDocumentStore = gatewayDocumentStore;
            this.logger = logger;
        }
        
        /// <summary>
        /// The three steps run in order: build the task, persist it, then pulse the coordinator.
        /// </summary>
        public async Task Handle(ArgoCDGatewayRegisteredEventV1 e, CancellationToken cancellationToken)
        {
            // The gateway may have been removed between registration and handling, so its absence
            // is treated as a normal case rather than an error.
            var argoCDGateway = await gatewayDocumentStore.GetOrNullAsync(e.GatewayId, cancellationToken);
            if (argoCDGateway is null)
            {
                logger.Information(
                    "Argo CD Gateway {ArgoCDGatewayId} in space {SpaceId} appears to no longer exist. Not queuing a health check for it.",
                    e.GatewayId, e.SpaceId);
                return;
            }

            // The boolean argument is passed through to the factory unchanged.
            var checkHealthTask =
                await serverTaskFactory.CheckSingleArgoCDGatewaysHealth(argoCDGateway, true, cancellationToken);
            // The store is used with all permissions, so the insert does not depend on the
            // permissions of any user tied to the event.
            await serverTaskDocumentStore.AsUserWithAllPermissions().Add(checkHealthTask, cancellationToken);
            // The pulse comes after the task is stored, so anything woken on the ServerTaskQueue
            // key can already find the new task.
            blockingThreadCoordinator.Pulse("ServerTaskQueue");
        }
    }
}

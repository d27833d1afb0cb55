/*
 * Reacts to a machine-created event, received either as an eventually-handled domain event or as
 * an NServiceBus message, by queuing an initial health-check server task for that machine. It
 * allocates a task id, then looks the machine up as a worker first and as a deployment target
 * second. If neither store has it, it logs and stops. Otherwise the new task is stored with all
 * permissions and the "ServerTaskQueue" blocking-thread coordinator is pulsed.
 */
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.ServerTasks.HealthChecks;
using Octopus.Core.Orchestration;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Time;
using Serilog;

// ReSharper disable once CheckNamespace
namespace Octopus.Core.Model.ServerTasks.HealthChecks
{
    [Endpoint("MessageBusEndpoint")]
    public class QueueHealthCheckForCreatedMachine :
        IEventuallyHandleEvent<MachineCreatedEventV2>,
        IHandleMessages<MachineCreatedEventV2>
    {
        readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        readonly IClock clock;
        readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;
        readonly IDocumentStore<Machines.DeploymentTargets.DeploymentTarget, string> deploymentTargetDocumentStore;
        readonly IDocumentStore<Machines.Workers.Worker, string> workerDocumentStore;
        readonly ILogger logger;

        public QueueHealthCheckForCreatedMachine(
            IBlockingThreadCoordinator blockingThreadCoordinator,
            IClock clock,
            IDocumentStore<ServerTask, string> serverTaskDocumentStore,
            IDocumentStore<Machines.DeploymentTargets.DeploymentTarget, string> deploymentTargetDocumentStore,
            IDocumentStore<Machines.Workers.Worker, string> workerDocumentStore,
            ILogger logger
            )
        {
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            this.clock = clock;
            this.serverTaskDocumentStore = serverTaskDocumentStore;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.workerDocumentStore = workerDocumentStore;
            this.logger = logger;
        }

        /// <summary>
        /// Bus entry point: it forwards to the public Handle with the message context's
        /// cancellation token, so both delivery routes share one path.
        /// </summary>
        Task IHandleMessages<MachineCreatedEventV2>.Handle(MachineCreatedEventV2 message, IMessageHandlerContext context) => Handle(message, context.CancellationToken);

        public async Task Handle(MachineCreatedEventV2 e, CancellationToken cancellationToken)
        {
            // The event opted out of the initial check, so nothing is allocated or stored.
            if (e.SkipInitialHealthCheck)
            {
                return;
            }

            var spaceId = e.SpaceId;
            // The queue time and task id are taken before the machine lookup, so an id is
            // allocated even when the machine turns out to be gone.
            var queueTime = clock.GetUtcTime();
            var serverTaskId = (await serverTaskDocumentStore.AllocateId(cancellationToken)).ToServerTaskId();

            var machineId = e.MachineId;

            // because we know the machineID but we don't know if it's a worker or a deployment target we need to check both
            var machine = await workerDocumentStore.GetOrNullAsync(machineId.Value, cancellationToken)
                ?? await deploymentTargetDocumentStore.GetOrNullAsync(machineId.Value, cancellationToken) as Machines.Machine;

            // The as-cast widens a deployment target to the Machine base type. A null here means
            // the id matched neither store.
            if (machine is null)
            {
                logger.Information("Machine {MachineId} in space {SpaceId} appears to no longer exist. Not queuing a health check for it.", machineId, spaceId);
                return;
            }

            var serverTask = ServerTask.QueueInitialHealthCheck(
                serverTaskId,
                spaceId,
                machine,
                queueTime
            );

            // The task is stored with all permissions rather than the caller's. The pulse follows
            // the save, so anything it wakes finds the task already stored.
            await serverTaskDocumentStore.AsUserWithAllPermissions().Add(serverTask, cancellationToken);

            blockingThreadCoordinator.Pulse("ServerTaskQueue");
        }
    }
}

/*
 * Implements IEventuallyHandleEvent for eight server-task lifecycle events and five
 * dynamic-environment events in a single class, and each Handle overload awaits an
 * already-completed task and returns. It holds no state, touches no store and reads no event data,
 * so the order in which events arrive makes no difference. The class is marked Obsolete, so any
 * code that references it is flagged as using an obsolete type.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.DynamicEnvironments.MessageContracts;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.DynamicEnvironments.Rules.WhenADeploymentOrRunbookRunForADynamicEnvironmentIsQueuedOrUpdated
{
    //----- This file has been left with event handlers with no implementation in-order to deal with any systems that may not have process these before their removal --------------
    [Obsolete("The dynamic environments feature was never released to customers. This handler is left in to ensure that there aren't any issues with existing events that haven't been handled before the removal of the feature.")]
    public class AddOrUpdateEnvironmentOverviewReadModel : IEventuallyHandleEvent<ServerTaskQueuedEvent>,
        IEventuallyHandleEvent<ServerTaskStartedEvent>,
        IEventuallyHandleEvent<ServerTaskSucceededEvent>,
        IEventuallyHandleEvent<ServerTaskFailedEvent>,
        IEventuallyHandleEvent<ServerTaskCancellingEvent>,
        IEventuallyHandleEvent<ServerTaskCancelledEvent>,
        IEventuallyHandleEvent<ServerTaskTimedOutEvent>,
        IEventuallyHandleEvent<ServerTaskRequeuedEvent>,
        IEventuallyHandleEvent<DynamicEnvironmentCreatedEvent>,
        IEventuallyHandleEvent<DynamicEnvironmentDeprovisioningEvent>,
        IEventuallyHandleEvent<DynamicEnvironmentDeprovisioningFailedEvent>,
        IEventuallyHandleEvent<DynamicEnvironmentDeprovisionedEvent>,
        IEventuallyHandleEvent<ProjectDeprovisionedInDynamicEnvironmentEvent>
    {
        /// <summary>
        /// Each overload matches one interface in the list above; removing an overload while its
        /// interface stays listed would stop the class from compiling.
        /// </summary>
        public async Task Handle(DynamicEnvironmentCreatedEvent e, CancellationToken cancellationToken)
        {
            // Awaiting Task.CompletedTask finishes synchronously, so the method returns a
            // completed task without yielding.
            await Task.CompletedTask;
        }

        /// <summary>
        /// The event parameter is never inspected, so server-task events are treated the same
        /// whether or not they relate to a dynamic environment.
        /// </summary>
        public async Task Handle(ServerTaskQueuedEvent e, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }

        public async Task Handle(ServerTaskStartedEvent e, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }

        public async Task Handle(ServerTaskSucceededEvent e, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }

        public async Task Handle(ServerTaskFailedEvent e, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }

        public async Task Handle(ServerTaskCancellingEvent e, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }

        public async Task Handle(ServerTaskCancelledEvent e, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Timeouts, like failures and cancellations, end in the same empty body as success.
        /// </summary>
        public async Task Handle(ServerTaskTimedOutEvent e, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }

        public async Task Handle(ServerTaskRequeuedEvent e, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// The deprovisioning events, including the failed case, get the same empty body as
        /// creation.
        /// </summary>
        public async Task Handle(DynamicEnvironmentDeprovisioningEvent e, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }

        public async Task Handle(DynamicEnvironmentDeprovisioningFailedEvent e, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }

        public async Task Handle(DynamicEnvironmentDeprovisionedEvent e, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// The cancellation token is ignored here as in every overload, so cancellation cannot
        /// interrupt any of these handlers.
        /// </summary>
        public async Task Handle(ProjectDeprovisionedInDynamicEnvironmentEvent e, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }
    }
}

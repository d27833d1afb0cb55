/*
 * Supplies handlers for the same eight server task events through an abstract base class. Two
 * concrete subclasses each add one dynamic environment event: provisioning started or
 * deprovisioning started. Each subclass inherits the eight base handlers, so each answers nine
 * event types. None of the handlers reads its event, observes cancellation or touches shared
 * state, and every method finishes synchronously by awaiting an already completed task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.DynamicEnvironments.MessageContracts;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.DynamicEnvironments.Rules.WhenADeploymentToADynamicEnvironmentIsQueuedOrUpdated;

/// <summary>
/// Inherits the eight server task handlers unchanged and adds only the provisioning started
/// handler.
/// </summary>
[Obsolete(
    "The dynamic environments feature was never released to customers. This handler is left in to ensure that there aren't any issues with existing events that haven't been handled before the removal of the feature.")]
public class UpsertProjectProvisioningReadModel : UpsertProjectProvisioningReadModelBase,
                                                  IEventuallyHandleEvent<DynamicEnvironmentProvisioningStartedEvent>

{
    /// <summary>
    /// Returns a completed task without reading the event, so the event is accepted and nothing is
    /// recorded.
    /// </summary>
    public async Task Handle(DynamicEnvironmentProvisioningStartedEvent eventMessage, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }
}

/// <summary>
/// Mirrors the provisioning subclass and differs only in the extra event type it accepts.
/// </summary>
[Obsolete(
    "The dynamic environments feature was never released to customers. This handler is left in to ensure that there aren't any issues with existing events that haven't been handled before the removal of the feature.")]
public class UpsertProjectDeprovisioningReadModel : UpsertProjectProvisioningReadModelBase,
                                                    IEventuallyHandleEvent<DynamicEnvironmentDeprovisioningStartedEvent>

{
    /// <summary>
    /// Like the provisioning handler, completes immediately and ignores both the event and the
    /// token.
    /// </summary>
    public async Task Handle(DynamicEnvironmentDeprovisioningStartedEvent eventMessage, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }
}

/// <summary>
/// Unlike its two subclasses, the base carries no Obsolete attribute. Being abstract, it takes part
/// only through a subclass, and its methods are not virtual, so subclasses cannot override them.
/// </summary>
public abstract class UpsertProjectProvisioningReadModelBase : IEventuallyHandleEvent<ServerTaskQueuedEvent>,
                                                               IEventuallyHandleEvent<ServerTaskStartedEvent>,
                                                               IEventuallyHandleEvent<ServerTaskSucceededEvent>,
                                                               IEventuallyHandleEvent<ServerTaskFailedEvent>,
                                                               IEventuallyHandleEvent<ServerTaskCancellingEvent>,
                                                               IEventuallyHandleEvent<ServerTaskCancelledEvent>,
                                                               IEventuallyHandleEvent<ServerTaskTimedOutEvent>,
                                                               IEventuallyHandleEvent<ServerTaskRequeuedEvent>
{
    /// <summary>
    /// Each of the eight base handlers, including this one, only awaits a completed task and
    /// returns.
    /// </summary>
    public async Task Handle(ServerTaskQueuedEvent eventMessage, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }

    public async Task Handle(ServerTaskStartedEvent eventMessage, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }

    public async Task Handle(ServerTaskSucceededEvent eventMessage, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }

    public async Task Handle(ServerTaskFailedEvent eventMessage, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }

    public async Task Handle(ServerTaskCancellingEvent eventMessage, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }

    public async Task Handle(ServerTaskCancelledEvent eventMessage, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }

    public async Task Handle(ServerTaskTimedOutEvent eventMessage, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }

    public async Task Handle(ServerTaskRequeuedEvent eventMessage, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }
}

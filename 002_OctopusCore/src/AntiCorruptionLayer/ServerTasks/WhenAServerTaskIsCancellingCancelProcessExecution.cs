/*
 * Reacts to a server task entering the cancelling state by asking the execution side to stop the
 * matching process execution. For V2Resilient tasks only, it reads the stored process-execution
 * record keyed by the server task id. It then sends a cancel command built from that record's
 * process execution id, server task id and space id. Tasks on other pipelines return before any
 * lookup.
 */
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.Features.ServerTaskProcessExecutions.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.ServerTaskProcessExecutions;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.AntiCorruptionLayer.ServerTasks;

public class WhenAServerTaskIsCancellingCancelProcessExecution :
    IHandleDomainEvent<ServerTaskCancellingDomainEvent>
{
    private readonly ICoreServiceBus coreServiceBus;
    private readonly IReadOnlyDocumentStore<ServerTaskProcessExecution, ServerTaskProcessExecutionId>
        serverTaskProcessExecutionDocumentStore;

    public WhenAServerTaskIsCancellingCancelProcessExecution(ICoreServiceBus coreServiceBus,
        IReadOnlyDocumentStore<ServerTaskProcessExecution, ServerTaskProcessExecutionId>
            serverTaskProcessExecutionDocumentStore)
    {
        this.coreServiceBus = coreServiceBus;
        this.serverTaskProcessExecutionDocumentStore = serverTaskProcessExecutionDocumentStore;
    }

    public async Task Handle(ServerTaskCancellingDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        if (!ServerTaskWasRunInV2Pipeline(domainEvent)) return;

        var serverTaskId = domainEvent.ServerTask.Id.ToServerTaskId();

        // The lookup is keyed by the server task id, and the fields below are read directly from
        // its result.
        var serverTaskProcessExecution =
            await serverTaskProcessExecutionDocumentStore.Find(serverTaskId, cancellationToken);

        // The ids come from the stored record rather than the domain event, so the command targets
        // whichever process execution the record names.
        var message = new CancelProcessExecutionCommand(
            serverTaskProcessExecution.ProcessExecutionId,
            serverTaskProcessExecution.ServerTaskId,
            serverTaskProcessExecution.SpaceId);

        await coreServiceBus.Send(message, cancellationToken);
    }

    private static bool ServerTaskWasRunInV2Pipeline(ServerTaskCancellingDomainEvent domainEvent)
    {
        return domainEvent.ServerTask.ExecutionPipeline is ExecutionPipeline.V2Resilient;
    }
}

/*
 * Triggers Argo CD syncs by sending a command message and then waiting for a reply event.
 * StartInternal builds the command through CreateCommand and fails at once if that reports an
 * error. Otherwise it stays Executing and emits the command. HandleInternal finishes only on a
 * succeeded or failed sync event whose external sync id maps back to this execution's
 * TriggerArgoCDSyncExecutionId. Any other message leaves the execution waiting.
 */
using Octopus.Core.Features.Kubernetes.ArgoCD.Executions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.MessageContracts.ServiceBus.ArgoCD;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using NServiceBus;
using Serilog;

namespace CalvaDor.ExecutionsV2.Model.Executions.ArgoCD;

public class EventBasedTriggerArgoCDSyncActionHandlerExecution : TriggerArgoCDSyncActionHandlerExecution
{
    protected EventBasedTriggerArgoCDSyncActionHandlerExecution(Guid id, TriggerArgoCDSyncExecutionId triggerArgoCDSyncExecutionId) : base(id, triggerArgoCDSyncExecutionId)
    {
    }

    public static EventBasedTriggerArgoCDSyncActionHandlerExecution Create() =>
        new(Guid.NewGuid(), new TriggerArgoCDSyncExecutionId());

    protected override async Task<ExecutionOutcome> StartInternal(DispatcherExecutionProps props, IExecutionCancellation executionCancellation)
    {
        // Nothing here is awaited; this keeps the override async without doing real asynchronous
        // work.
        await Task.CompletedTask;
        
        var commandMessageOrFailure = CreateCommand(props);

        return commandMessageOrFailure.HasError
            ? ExecutionOutcome.Failed(commandMessageOrFailure.Error)
            : ExecutionOutcome.Executing().WithMessages(commandMessageOrFailure.Value);
    }

    protected override async Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;

        // The id comparison keeps events that belong to other executions' syncs from completing
        // this one.
        if (message is TriggerArgoCDSyncSucceededServiceBusEvent succeeded
            && MapFromExternalArgoCDSyncIdToTriggerArgoCDSyncExecutionId.Map(succeeded.ExternalArgoCDSyncId) == TriggerArgoCDSyncExecutionId)
        {
            return ExecutionOutcome.Complete();
        }

        if (message is TriggerArgoCDSyncFailedServiceBusEvent failed
            && MapFromExternalArgoCDSyncIdToTriggerArgoCDSyncExecutionId.Map(failed.ExternalArgoCDSyncId) == TriggerArgoCDSyncExecutionId)
        {
            // The error text carried by the failed event becomes a general execution error.
            return ExecutionOutcome.Failed(KnownExecutionError.CreateGeneralError(failed.ErrorMessage));
        }

        // Unrelated or non-matching messages leave the execution Executing, so it keeps waiting
        // for its own event.
        return ExecutionOutcome.Executing();
    }
}

/*
 * Does the processing through messaging instead of in process. On start, it sends a
 * ProcessScriptOutputActionsSideEffect and stays Executing with no result. Later, HandleInternal
 * receives events. A processed event whose set id matches completes the execution and carries the
 * result that the base class applies. A matching failed event turns into a Failed outcome with the
 * mapped error. Events for another set id, and messages of any other type, leave the execution
 * Executing. The set id comes from the execution's own Id, which ties the outgoing side effect to
 * the events that answer it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using NServiceBus;

using Octopus.Core.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Users;

namespace CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution;

public class EventBasedScriptOutputActionExecution(ScriptOutputActionExecutionId id)
    : BaseScriptOutputActionExecution(id)
{
    /// <summary>
    /// Built again from Id.Value on each read. The same value goes out in the side effect and is
    /// compared with the id on incoming events.
    /// </summary>
    private ScriptOutputActionSetId ScriptOutputActionSetId => new(this.Id.Value);
    
    protected override async Task<ExecutionOutcome> HandleInternal(
        ScriptOutputActionExecutionProps props,
        IMessage message,
        IExecutionCancellation executionCancellation)
    {
        // Nothing here is awaited for real. This line only satisfies the async signature, so the
        // method runs synchronously.
        await Task.CompletedTask;

        ExecutionOutcome scriptOutputActionsExecutionOutcome;
        ScriptOutputActionProcessResult? scriptOutputActionProcessResult;

        (scriptOutputActionsExecutionOutcome, scriptOutputActionProcessResult) = message switch
        {
            ScriptOutputActionsProcessedEvent scriptOutputActionsProcessedEvent =>
                HandleMessageOfInterestOrIgnore(scriptOutputActionsProcessedEvent.ScriptOutputActionSetId, () => Handle(scriptOutputActionsProcessedEvent)),
            ScriptOutputActionsProcessingFailedEvent scriptOutputActionsProcessingFailedEvent =>
                HandleMessageOfInterestOrIgnore(scriptOutputActionsProcessingFailedEvent.ScriptOutputActionSetId, () => Handle(scriptOutputActionsProcessingFailedEvent)),
            _ => (ExecutionOutcome.Executing(), null)
        };

        // Passing every case through the shared base step means that only a matching processed
        // event applies a result. Executing outcomes come back unchanged.
        return ProcessResultOfProcessingScriptOutputActions(
            props.NewActionDispatcherExecutionProps,
            scriptOutputActionsExecutionOutcome,
            scriptOutputActionProcessResult);
    }

    protected override async Task<(ExecutionOutcome, ScriptOutputActionProcessResult?)> StartProcessingScriptOutputActions(
        ScriptOutputActionExecutionProps props,
        IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;

        var newActionDispatcherExecutionProps = props.NewActionDispatcherExecutionProps;
        var dispatcherExecutionProps = newActionDispatcherExecutionProps.DispatcherExecutionProps;

        // The command's connectivity policy is mapped to the core DTO form carried by the
        // side-effect message.
        var connObjectMap = Core.ExecutionsV2.AntiCorruptionLayer.Mappers.MapFromDeploymentConnectivityPolicyToCoreDeploymentConnectivityPolicyDto.Map(newActionDispatcherExecutionProps.DispatcherExecutionProps.ActionCommand.ConnectivityPolicy);

        // The message carries everything the remote processor needs: the correlation id, a list
        // copy of the output actions, the manifest variables, the deploying user, the mapped
        // policy, the manifest variable set, the process execution and space ids, the server task,
        // and this execution's set id for matching the reply.
        var processScriptOutputActionsSideEffect = new ProcessScriptOutputActionsSideEffect
            (
        dispatcherExecutionProps.TaskLogForActionAndTarget.CorrelationId.ToCorrelationId(),
        props.OutputActions.ToList(),
        newActionDispatcherExecutionProps.TargetManifest.VariableCollection,
        newActionDispatcherExecutionProps.DispatcherExecutionProps.ActionCommand.Deployment.DeployedById.ToUserId(),
        connObjectMap,
        newActionDispatcherExecutionProps.DispatcherExecutionProps.ActionCommand.Deployment.ManifestVariableSetId,
        dispatcherExecutionProps.StepExecutionProps.ProcessExecutionId.Value,
        dispatcherExecutionProps.StepExecutionProps.GetResilientStepExecutionPropsOrThrow().SpaceId,
        newActionDispatcherExecutionProps.ServerTaskId,
        ScriptOutputActionSetId
        );

        // The result is null because processing happens elsewhere. The base step therefore returns
        // this Executing outcome untouched until a reply event arrives.
        var executionOutcome = ExecutionOutcome.Executing().WithMessages(processScriptOutputActionsSideEffect);
        return (executionOutcome, null);
    }

    private static (ExecutionOutcome, ScriptOutputActionProcessResult?) Handle(
        ScriptOutputActionsProcessedEvent scriptOutputActionsProcessedEvent)
    {
        // The event's result is returned with Complete, so the base step will throw if the event
        // carries no result.
        return (ExecutionOutcome.Complete(), scriptOutputActionsProcessedEvent.ScriptOutputActionProcessResult);
    }

    private static (ExecutionOutcome, ScriptOutputActionProcessResult?) Handle(
        ScriptOutputActionsProcessingFailedEvent scriptOutputActionsProcessingFailedEvent)
    {
        // A null result goes with the failure, and the base step returns the error outcome without
        // applying anything.
        return (ExecutionOutcome.Failed(MapFromKnownExecutionErrorDtoToKnownExecutionError.Map(scriptOutputActionsProcessingFailedEvent.KnownExecutionErrorDto)), null);
    }

    private (ExecutionOutcome, ScriptOutputActionProcessResult?) HandleMessageOfInterestOrIgnore(
        ScriptOutputActionSetId scriptOutputActionSetIdFromMessage,
        Func<(ExecutionOutcome, ScriptOutputActionProcessResult?)> messageHandling)
    {
        // Events from other script output action sets may reach this execution, so a mismatch is
        // ignored and the execution keeps waiting.
        if (scriptOutputActionSetIdFromMessage != this.ScriptOutputActionSetId)
        {
            return (ExecutionOutcome.Executing(), null);
        }

        return messageHandling();
    }
}

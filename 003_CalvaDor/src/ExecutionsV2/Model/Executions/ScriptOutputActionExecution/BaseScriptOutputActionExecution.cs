/*
 * Processes the output actions a script produced and writes the result back into the action's
 * command and target manifest. StartInternal first checks whether any output action's name is
 * known to the step's orchestrator provider; if none is, the execution completes at once and
 * nothing is applied. Otherwise it hands off to the subclass's StartProcessingScriptOutputActions,
 * and the outcome and result go through ProcessResultOfProcessingScriptOutputActions. Subclasses
 * also call that method when later messages arrive. There, an error outcome passes through
 * untouched, a complete outcome must carry a result that gets applied, and any other outcome is
 * returned as it is.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers;

namespace CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution;

public abstract class BaseScriptOutputActionExecution(ScriptOutputActionExecutionId id)
    : CompletableGenericExecution<ScriptOutputActionExecutionProps>
{
    public ScriptOutputActionExecutionId Id { get; private set; } = id;

    public byte[]? DataVersion { get; private set; }

    protected override async Task<ExecutionOutcome> StartInternal(ScriptOutputActionExecutionProps props, IExecutionCancellation executionCancellation)
    {
        // Script output contract handling is only used where the actions are recognised
        var actionCommandServiceMessageOrchestratorProvider = props.NewActionDispatcherExecutionProps.DispatcherExecutionProps.StepExecutionProps.ActionCommandServiceMessageOrchestratorProvider;
        // Any returns false for an empty OutputActions list, so a script with no output actions
        // also completes without processing.
        var atLeastOneKnownActionCommandServiceMessageOrchestrator = props.OutputActions.Any(outputAction => actionCommandServiceMessageOrchestratorProvider.MessageNameIsKnown(outputAction.Name));

        if (!atLeastOneKnownActionCommandServiceMessageOrchestrator)
        {
            return ExecutionOutcome.Complete();
        }
        
        var (scriptOutputActionsExecutionOutcome, scriptOutputActionProcessResult) = await StartProcessingScriptOutputActions(props, executionCancellation);

        return ProcessResultOfProcessingScriptOutputActions(
            props.NewActionDispatcherExecutionProps,
            scriptOutputActionsExecutionOutcome,
            scriptOutputActionProcessResult);
    }

    protected ExecutionOutcome ProcessResultOfProcessingScriptOutputActions(
        NewActionDispatcherExecutionProps props,
        ExecutionOutcome executionOutcome,
        ScriptOutputActionProcessResult? scriptOutputActionProcessResult)
    {
        // Errors short-circuit, so a failed run never writes a partial or null result into the
        // command or manifest.
        if (executionOutcome.HasError)
        {
            return executionOutcome;
        }

        if (executionOutcome.IsComplete)
        {
            // A complete outcome with no result breaks the contract subclasses must keep, so this
            // throws instead of completing with nothing applied.
            if (scriptOutputActionProcessResult is null)
            {
                throw new InvalidOperationException("The scriptOutputActionProcessResult was null, when it should have had a value!");
            }

            // The result is applied to the action command first and then to the target manifest,
            // both taken from the same dispatcher props the processing was started with.
            scriptOutputActionProcessResult.ApplyToActionCommand(props.DispatcherExecutionProps.ActionCommand);
            scriptOutputActionProcessResult.ApplyToTargetManifest(props.TargetManifest);
        }

        return executionOutcome;
    }

    /// <summary>
    /// Implementers return either a finished outcome with its result, or a non-complete outcome
    /// with a null result when the result will arrive later.
    /// </summary>
    protected abstract Task<(ExecutionOutcome, ScriptOutputActionProcessResult?)> StartProcessingScriptOutputActions(
        ScriptOutputActionExecutionProps props,
        IExecutionCancellation executionCancellation);
}

/*
 * Runs one Calamari command against an offline drop target as an execution driven by messages.
 * Create checks that the target is a machine with an offline drop endpoint, builds the command and
 * sets up an OfflineDropBatch. StartInternal passes the command to an OfflineDropExecutor and
 * records the ids of any operations still executing. HandleInternal takes success and failure
 * events for those ids; failures are logged and only the first is kept. Once every outstanding
 * write has settled with no error and no cancellation, the executor continues with the run-tool
 * step. Journal-entry events end the execution instead. The pending ids and FirstError are the
 * state carried from one message to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps;
using CalvaDor.Orchestration.Targets.OfflineDrop;
using CalvaDor.Orchestration.Targets.Scripting;

namespace CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop;

public class OfflineDropCommandExecution : BaseCommandExecution
{
    /// <summary>
    /// Ids of operations whose completion event has not arrived yet. Removing an id that is not in
    /// the list does nothing, so an unknown or repeated event only affects the outcome through the
    /// emptiness check.
    /// </summary>
    readonly List<OfflineDropOperationId> executingOperations = [];
    /// <summary>
    /// Null when built by the two-argument constructor; StartInternal throws for such an instance.
    /// </summary>
    readonly CalamariCommand? command;

    public OfflineDropBatch OfflineDropBatch { get; private set; }

    /// <summary>
    /// Holds only the first error reported. Later errors are logged but do not replace it.
    /// </summary>
    public KnownExecutionError? FirstError { get; private set; }
    public List<OfflineDropOperationId> ExecutingOperations => executingOperations;

    /// <summary>
    /// Builds an instance without a command, so StartInternal throws if it is called on it.
    /// </summary>
    OfflineDropCommandExecution(CommandExecutionId id, OfflineDropBatch offlineDropBatch)
        : base(id)
    {
        OfflineDropBatch = offlineDropBatch;
    }

    OfflineDropCommandExecution(CommandExecutionId id, OfflineDropBatch offlineDropBatch, CalamariCommand command)
        : base(id)
    {
        OfflineDropBatch = offlineDropBatch;
        this.command = command;
    }

    public static OfflineDropCommandExecution Create(
        NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
        ICalamariCommandBuilder calamariCommandBuilder)
    {
        var dispatcherProps = newActionDispatcherExecutionProps.DispatcherExecutionProps;
        var stepExecutionProps = dispatcherProps.StepExecutionProps;

        // A null target also fails this pattern, so a missing target and a non-machine target
        // raise the same error.
        if (dispatcherProps.DeploymentTarget is not ExecutionsMachine machine)
            throw new InvalidExecutionStateException("Deployment target is required for Offline Drop Command Execution.");

        if (machine.Endpoint is not ExecutionsOfflineDropEndpoint offlineDropEndpoint)
            throw new InvalidExecutionStateException("Offline drop endpoint expected");

        var command = calamariCommandBuilder.Build();
        // The batch is tied to the machine id, its endpoint, the server task id and the home
        // directory. It is the only object shared between the start and any later continuation.
        var journal = new OfflineDropBatch(machine.Id, offlineDropEndpoint, stepExecutionProps.TaskContext.TaskId, stepExecutionProps.ConfigurationReadModel.GetHomeConfiguration().HomeDirectory);

        return new OfflineDropCommandExecution(new CommandExecutionId(), journal, command);
    }

    protected override async Task<ExecutionOutcome> StartInternal(
        NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
        IExecutionCancellation executionCancellation)
    {
        if (command == null)
            throw new InvalidExecutionStateException("Calamari command is required for Offline Drop Command Execution.");

        var dispatcherProps = newActionDispatcherExecutionProps.DispatcherExecutionProps;
        var stepExecutionProps = dispatcherProps.StepExecutionProps;

        var octoDiffToolingFeatureToggle = stepExecutionProps.ExecutionFeatureToggles.OctoDiffToolingFeatureToggle;
        var taskLog = dispatcherProps.TaskLogForActionAndTarget;
        // Resolves the command's script files up front, so the executor gets the final file set.
        var resolvedFiles = new ScriptFileResolver().Resolve(command.Files.ToArray());

        var targetManifest = newActionDispatcherExecutionProps.TargetManifest;

        var result = await GetOfflineDropExecutor(newActionDispatcherExecutionProps)
            .ExecuteCalamari(
                Id.Value.ToString(),
                command.CalamariFlavour,
                command.Command,
                command.CalamariArguments,
                resolvedFiles,
                command.DeploymentTools,
                command.ExtraVariables,
                targetManifest,
                command.CalamariPlatformConstraint,
                taskLog,
                stepExecutionProps.DeploymentPackageResolverFactory,
                octoDiffToolingFeatureToggle,
                executionCancellation.OperationCancellationToken);

        return ConvertResultToExecutionOutcome(result);
    }

    OfflineDropExecutor GetOfflineDropExecutor(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps)
    {
        var dispatcherProps = newActionDispatcherExecutionProps.DispatcherExecutionProps;
        var stepExecutionProps = dispatcherProps.StepExecutionProps;

        // A new executor is built on each call from the current message props. Only
        // OfflineDropBatch carries state across calls.
        var offlineDropExecutor = newActionDispatcherExecutionProps.OfflineDropOperationExecutorFactory
            .Create(stepExecutionProps.ProcessExecutionId, dispatcherProps.StepExecutionId,
                dispatcherProps.MachineExecutionId, dispatcherProps.PlannedActionId, OfflineDropBatch.TargetId.ToMachineId());

        return new OfflineDropExecutor(OfflineDropBatch, offlineDropExecutor, dispatcherProps.Clock);
    }

    protected override async Task<ExecutionOutcome> HandleInternal(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
        IMessage message,
        IExecutionCancellation executionCancellation)
    {
        switch (message)
        {
            case OfflineDropOperationSucceededServiceBusEvent succeeded:
                // A success removes the pending id and may trigger the next stage.
                return await OnWriteOperationAttemptCompleted(newActionDispatcherExecutionProps, succeeded.OperationId, executionCancellation);

            case OfflineDropOperationFailedServiceBusEvent failed:
                // The error is recorded first, and the id then goes through the same completion
                // path. That clears the pending entry, and the execution fails only after all
                // outstanding operations have reported.
                HandleError(newActionDispatcherExecutionProps, failed.Error);
                return await OnWriteOperationAttemptCompleted(newActionDispatcherExecutionProps, failed.OperationId, executionCancellation);

            case OfflineDropWriteJournalEntrySucceededServiceBusEvent succeeded:
                // Journal-entry events use a separate completion path that finishes the execution
                // instead of continuing it.
                return OnJournalEntryWritingAttemptCompleted(succeeded.OperationId);

            case OfflineDropWriteJournalEntryFailedServiceBusEvent failed:
                HandleError(newActionDispatcherExecutionProps, failed.Error);
                return OnJournalEntryWritingAttemptCompleted(failed.OperationId);
        }

        // Other message types leave the state unchanged and keep the execution running.
        return ExecutionOutcome.Executing();
    }

    void HandleError(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, Octopus.Common.MessageContracts.ServiceBus.KnownExecutionErrorDto errorDto)
    {
        var error = MapFromKnownExecutionErrorDtoToKnownExecutionError.Map(errorDto);

        newActionDispatcherExecutionProps.DispatcherExecutionProps.StepExecutionProps.Logger.Error(error.GetKnownExecutionException(), "Error executing offline drop command.");

        // Example: if failures A and then B arrive, FirstError stays A and B is only logged.
        if (FirstError == null)
            FirstError = error;
    }

    async Task<ExecutionOutcome> OnWriteOperationAttemptCompleted(
        NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
        OfflineDropOperationId operationId,
        IExecutionCancellation executionCancellation)
    {
        // Example: pending [x, y]; an event for x leaves [y] and returns Executing. A later event
        // for y empties the list and moves on to the checks below.
        executingOperations.Remove(operationId);

        if (executingOperations.Any())
            return ExecutionOutcome.Executing();

        // A recorded error takes precedence over cancellation, and both stop the execution before
        // the continuation is started.
        if (FirstError != null)
            return ExecutionOutcome.Failed(FirstError);

        if (executionCancellation.IsExecutionCancelling())
            return ExecutionOutcome.ExecutionCancelled();

        var dispatcherProps = newActionDispatcherExecutionProps.DispatcherExecutionProps;
        var taskLog = dispatcherProps.TaskLogForActionAndTarget;

        // Continues the batch after the run-tool command has been appended. Any operations it
        // leaves outstanding are added to the pending list by the conversion below.
        var result = await GetOfflineDropExecutor(newActionDispatcherExecutionProps)
            .ContinueAfterAppendingRunToolCommand(
                newActionDispatcherExecutionProps.TargetManifest,
                taskLog,
                executionCancellation.OperationCancellationToken);

        return ConvertResultToExecutionOutcome(result);
    }

    /// <summary>
    /// Same bookkeeping as the write path. With nothing pending and no error, the execution
    /// completes instead of continuing.
    /// </summary>
    ExecutionOutcome OnJournalEntryWritingAttemptCompleted(OfflineDropOperationId operationId)
    {
        executingOperations.Remove(operationId);

        if (executingOperations.Any())
            return ExecutionOutcome.Executing();

        if (FirstError != null)
            return ExecutionOutcome.Failed(FirstError);

        return ExecutionOutcome.Complete();
    }

    ExecutionOutcome ConvertResultToExecutionOutcome(Result<List<OfflineDropOperation>> result)
    {
        // On error, the pending list is left untouched and the execution fails with that error.
        if (result.HasError)
            return ExecutionOutcome.Failed(result.Error);

        // Example: three operations, two still executing. Both ids are added to the pending list,
        // and the messages of both are attached to the Executing outcome. If none are executing,
        // the execution completes.
        var pendingOperations = result.Value.Where(static v => v.IsExecuting).ToList();
        if (pendingOperations.Any())
        {
            executingOperations.AddRange(pendingOperations.Select(static r => r.Id));
            return ExecutionOutcome.Executing()
                .WithMessages(pendingOperations.SelectMany(static r => r.Messages));
        }

        return ExecutionOutcome.Complete();
    }

    public override ExecutionsActionResult GetActionResultOrThrow()
    {
        // Builds the action result from a completed-process script result with exit code 0.
        // Nothing from the executed operations or FirstError is used here.
        return MapFromActionHandlerResultToExecutionsActionResult.Map(ScriptActionHandlerResult.FromScriptResult(ScriptResult.FromCompletedProcess(0)));
    }
}

/*
 * Turns each offline drop request into an event describing the work, and does none of the work
 * itself. Each public method builds a side-effect record with a fresh OfflineDropOperationId and
 * the process, step, machine-execution, planned-action and target ids given to the constructor. It
 * then returns that record as an executing OfflineDropOperation inside a successful Result. No
 * file is written and nothing waits on the target here; completion arrives later as events keyed
 * by the operation id. Because those ids are fixed at construction, one instance belongs to one
 * machine execution of one planned action.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Diagnostics;
using Octopus.ServiceBus.Abstractions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.Targets.OfflineDrop;
using CalvaDor.Orchestration.Targets.OfflineDrop.Journal;
using CalvaDor.Communications.Tentacle.DataStreamSerialization;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop;

public class EventBasedOfflineDropOperationExecutor : IOfflineDropOperationExecutor
{
    /// <summary>
    /// Set once in the constructor and copied into every side effect, so all events from one
    /// instance point at the same execution context and target.
    /// </summary>
    private readonly ProcessExecutionId processExecutionId;
    private readonly StepExecutionId stepExecutionId;
    private readonly MachineExecutionId machineExecutionId;
    private readonly string plannedActionId;
    private readonly MachineId deploymentTargetId;

    public EventBasedOfflineDropOperationExecutor(ProcessExecutionId processExecutionId, StepExecutionId stepExecutionId, MachineExecutionId machineExecutionId,
        string plannedActionId, MachineId deploymentTargetId)
    {
        this.processExecutionId = processExecutionId;
        this.stepExecutionId = stepExecutionId;
        this.machineExecutionId = machineExecutionId;
        this.plannedActionId = plannedActionId;
        this.deploymentTargetId = deploymentTargetId;
    }

    public async Task<Result<OfflineDropOperation>> EnsureToolPackageHasBeenDropped(IDeploymentPackageVersion packageVersion,
        string executionDirectory,
        ITaskLog taskLog,
        string mutexName,
        CancellationToken cancellationToken)
    {
        // There is nothing to await in this method, so the returned task has already finished when
        // the caller gets it.
        await Task.CompletedTask;

        // A new operation id is created per call and reused as the returned operation's id, so a
        // later success or failure event for this drop can be matched back to it.
        var endEvent = new OfflineDropEnsureToolPackageHasBeenDroppedSideEffect(
            new OfflineDropOperationId(),
            processExecutionId,
            stepExecutionId,
            machineExecutionId,
            plannedActionId,
            deploymentTargetId,
            packageVersion,
            executionDirectory,
            taskLog.CorrelationId.ToCorrelationId(),
            mutexName);

        return CreateSuccessfulOutstandingOperationResult(endEvent, endEvent.OperationId);
    }

    public async Task<Result<OfflineDropOperation>> WriteScriptFile(ScriptFile file,
        string filename,
        CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        // The script content is read fully into bytes here, so the event carries the file's
        // content itself. This is the only method that passes its cancellation token on.
        var fileContents = await file.Contents.ToBytes(cancellationToken);
        var scriptFile = ScriptFileWithContent.Create(file.Name, fileContents);

        var startEvent = new OfflineDropWriteScriptFileSideEffect(
            new OfflineDropOperationId(),
            processExecutionId,
            stepExecutionId,
            machineExecutionId,
            plannedActionId,
            deploymentTargetId,
            scriptFile,
            filename);

        return CreateSuccessfulOutstandingOperationResult(startEvent, startEvent.OperationId);
    }

    public async Task<Result<OfflineDropOperation>> WriteCommandFiles(
        string executeCalamariId,
        string actionName,
        ITaskLog taskLog,
        string executionPowershellFilePath,
        string? basePowershellFileContents,
        string executionDirectory,
        string machineProjectId,
        string resourceDirectory,
        List<OfflineDropCommandFile> commandFiles,
        string executionPowershellStatement,
        string mutexName,
        CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        // Each command file is mapped to its DTO in input order. An empty list gives an empty DTO
        // list, and the event is still built.
        var mappedCommandFiles = commandFiles.Select(AntiCorruptionLayer.Mappers.MapFromOfflineDropCommandFileToDto.Map).ToList();

        // The base PowerShell file is sent as one more path-and-contents DTO, kept apart from the
        // other command files. Its contents may be null and are passed on unchanged.
        var basePowershell = new OfflineDropCommandFileDto(executionPowershellFilePath, basePowershellFileContents);

        var startEvent = new OfflineDropWriteCommandFilesSideEffect(
            new OfflineDropOperationId(),
            executeCalamariId,
            actionName,
            processExecutionId,
            stepExecutionId,
            machineExecutionId,
            plannedActionId,
            deploymentTargetId,
            taskLog.CorrelationId.ToCorrelationId(),
            basePowershell,
            executionDirectory,
            machineProjectId,
            resourceDirectory,
            mappedCommandFiles,
            executionPowershellStatement,
            mutexName);

        return CreateSuccessfulOutstandingOperationResult(startEvent, startEvent.OperationId);
    }

    public async Task<Result<OfflineDropOperation>> WriteJournalEntry(JournalEntry journalEntry,
        ITaskLog taskLog,
        string projectExecutionsDirectory,
        CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        // The domain journal entry is converted to its message DTO so it can travel inside the
        // event.
        var journalEntryBag = AntiCorruptionLayer.Mappers.MapFromJournalEntryToOfflineDropJournalEntryDto.Map(journalEntry);

        var startEvent = new OfflineDropWriteJournalEntrySideEffect(
            new OfflineDropOperationId(),
            processExecutionId,
            stepExecutionId,
            machineExecutionId,
            plannedActionId,
            deploymentTargetId,
            journalEntryBag,
            taskLog.CorrelationId.ToCorrelationId(),
            projectExecutionsDirectory);

        return CreateSuccessfulOutstandingOperationResult(startEvent, startEvent.OperationId);
    }

    /// <summary>
    /// Shared by all four methods. Marking the operation as executing tells the caller it is still
    /// outstanding and must wait for a completion event with this id.
    /// </summary>
    static Result<OfflineDropOperation> CreateSuccessfulOutstandingOperationResult(ISideEffect sideEffect, OfflineDropOperationId offlineDropOperationId)
    {
        return Result<OfflineDropOperation>.CreateSuccess(OfflineDropOperation.Executing(offlineDropOperationId, sideEffect));
    }
}

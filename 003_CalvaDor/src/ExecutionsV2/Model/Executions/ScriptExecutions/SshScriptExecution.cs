/*
 * Runs a Bash script or a package installation on an SSH machine and follows it to completion
 * through incoming service bus messages. Each start method builds a side-effect message describing
 * the work and passes it to the LongRunningOperation, along with a factory for "still running?"
 * verification commands and a delay read from the script execution configuration. Later, Handle
 * routes each message by its type. Verification commands, failure events, progress events and
 * process time-out events each either keep the execution running or fail or complete it. Progress
 * events pass through the LongRunningOperation together with the OutOfOrderSshProgressUpdates
 * list, which persists on this entity between messages.
 */
namespace CalvaDor.ExecutionsV2.Model.Executions.ScriptExecutions;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Infrastructure;
using NServiceBus;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.LongRunning;
using CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Ssh;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartScript;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;

/// <summary>
/// SSH-specific script execution; everything except the SSH message handling and side-effect
/// construction is inherited from ScriptExecution through the primary constructor.
/// </summary>
[DebuggerDisplay("Phase: {CalamariExecutionPhase}, IsComplete: {IsComplete}, HasSucceeded: {HasSucceeded}")]
public class SshScriptExecution(
    ScriptExecutionId id,
    ProcessExecutionId processExecutionId,
    StepExecutionId stepExecutionId,
    MachineExecutionId machineExecutionId,
    ActionExecutionId actionExecutionId,
    CalamariExecutionId calamariExecutionId,
    ExecutionsWorker worker,
    TimeSpan? isolationMutexTimeout,
    string isolationMutexName,
    CorrelationId serverTaskCorrelationId,
    CalamariExecutionPhase? calamariExecutionPhase,
    ILazyLoader? lazyLoader = null) : ScriptExecution(
    id,
    processExecutionId,
    stepExecutionId,
    machineExecutionId,
    actionExecutionId,
    calamariExecutionId,
    worker,
    isolationMutexTimeout,
    isolationMutexName,
    serverTaskCorrelationId,
    calamariExecutionPhase,
    lazyLoader)
{
    /// <summary>
    /// Progress updates that LongRunningOperation.HandleProgressUpdate receives with each new
    /// update; kept as entity state so it survives between separate progress messages.
    /// </summary>
    public List<SshProgressUpdate> OutOfOrderSshProgressUpdates { get; private set; } = [];

    /// <summary>
    /// Shared by both start paths and by the verification and progress handlers, so calls on it
    /// must come after one of the start methods has begun the operation.
    /// </summary>
    public LongRunningOperation LongRunningOperation { get; private set; } = new();

    protected override ExecutionOutcome StartScriptOnMachine(
        ScriptExecutionProps scriptExecutionProps,
        ExecutionsMachine? machineToExecuteOn,
        ScriptCollection scriptCollection,
        IReadOnlyList<ScriptFileWithContent> files,
        IReadOnlyList<string> bootstrapperArguments,
        ScriptIsolationLevel scriptIsolationLevel,
        string? actionId,
        ExecutionsDeploymentTarget? deploymentTarget,
        CorrelationId? taskLogCorrelationId,
        bool isRaw,
        ActionContainerDetails actionContainerDetails,
        string? serviceAccountName,
        KubernetesAgentAuthContext authContext,
        ExecutionTargetDetails executionTargetDetails)
    {
        // An SSH execution cannot be built without a target machine, so a null machine is treated
        // as an invalid state rather than a failure outcome.
        if (machineToExecuteOn == null)
        {
            throw new InvalidExecutionStateException("SSH Machine expected.");
        }

        // Only the Bash entry of the script collection is forwarded; Single throws if no entry, or
        // more than one entry, has the Bash key, so a collection holding only other syntaxes fails
        // here.
        var startSshScriptSideEffect = new StartSshScriptSideEffect(
            Id,
            ProcessExecutionId,
            StepExecutionId,
            MachineExecutionId,
            ActionExecutionId,
            CalamariExecutionId,
            MapFromExecutionsMachineToExecutionsMachineDto.Map(machineToExecuteOn),
            CalamariExecutionPhase,
            new ScriptCollection(ScriptSyntax.Bash, scriptCollection.Single(s => s.Key == ScriptSyntax.Bash).Value),
            scriptIsolationLevel,
            IsolationMutexName,
            IsolationMutexTimeout,
            bootstrapperArguments.ToArray(),
            files.ToArray(),
            actionId,
            deploymentTarget?.Id.ToMachineId(),
            taskLogCorrelationId,
            GetSshProgressUpdateStepwiseConfiguration(scriptExecutionProps));

        // The factory and delay are passed in rather than built here so the LongRunningOperation
        // can create later verification commands with its own updates-received count.
        return LongRunningOperation.StartLongRunningOperation(
            startSshScriptSideEffect,
            CreateVerifyLongRunningProcessCommand,
            GetVerifySshStillExecutingDelay(scriptExecutionProps));
    }

    /// <summary>
    /// Package installation path; unlike script starts it takes a task log, and its correlation id
    /// is converted for the side effect.
    /// </summary>
    protected override ExecutionOutcome StartPackageInstallationOnMachine(
        ScriptExecutionProps scriptExecutionProps,
        ExecutionsMachine? machineToExecuteOn,
        IDeploymentPackageVersion deploymentPackageVersion,
        PreviouslyAcquiredPackageVersion previouslyAcquiredPackageVersion,
        CompressionType compressionType,
        ScriptCollection scriptCollection,
        string packageFilename,
        ITaskLog taskLog,
        string? actionId,
        ExecutionsDeploymentTarget? deploymentTarget)
    {
        if (machineToExecuteOn == null)
        {
            throw new InvalidExecutionStateException("SSH Machine expected.");
        }

        // Isolation is fixed to FullIsolation here, whatever level the caller uses for script
        // starts, and the whole script collection is forwarded, not just Bash.
        var startSshPackageInstallationScriptSideEffect = new StartSshPackageInstallationScriptSideEffect(
            Id,
            ProcessExecutionId,
            StepExecutionId,
            MachineExecutionId,
            ActionExecutionId,
            CalamariExecutionId,
            MapFromExecutionsMachineToExecutionsMachineDto.Map(machineToExecuteOn),
            CalamariExecutionPhase,
            scriptCollection,
            deploymentPackageVersion.PackageId,
            deploymentPackageVersion,
            compressionType,
            packageFilename,
            ScriptIsolationLevel.FullIsolation,
            taskLog.CorrelationId.ToCorrelationId(),
            actionId,
            deploymentTarget?.Id.ToMachineId(),
            previouslyAcquiredPackageVersion,
            GetSshProgressUpdateStepwiseConfiguration(scriptExecutionProps));

        return LongRunningOperation.StartLongRunningOperation(
            startSshPackageInstallationScriptSideEffect,
            CreateVerifyLongRunningProcessCommand,
            GetVerifySshStillExecutingDelay(scriptExecutionProps));
    }

    /// <summary>
    /// Any message type not listed returns Executing without touching state, so unrelated messages
    /// reaching this execution are harmless no-ops.
    /// </summary>
    public override async Task<ExecutionOutcome> Handle(
        ScriptExecutionProps scriptExecutionProps,
        IMessage message,
        IExecutionCancellation executionCancellation) =>
        message switch
        {
            VerifySshScriptStillRunningCommand verifySshScriptStillRunningCommand =>
                Handle(scriptExecutionProps, verifySshScriptStillRunningCommand),
            SshScriptExecutionFailedServiceBusEvent sshScriptExecutionFailedEvent =>
                Handle(sshScriptExecutionFailedEvent),
            SshScriptExecutionProgressedServiceBusEvent sshScriptExecutionProgressedEvent =>
                Handle(scriptExecutionProps, sshScriptExecutionProgressedEvent, executionCancellation),
            ProcessExecutionTimedOutServiceBusEvent processExecutionTimedOutEvent =>
                await HandleAsync(scriptExecutionProps, processExecutionTimedOutEvent, executionCancellation),
            _ => ExecutionOutcome.Executing()
        };

    /// <summary>
    /// Handles the periodic check that progress is still arriving for this script.
    /// </summary>
    private ExecutionOutcome Handle(
        ScriptExecutionProps scriptExecutionProps,
        VerifySshScriptStillRunningCommand verifySshScriptStillRunningCommand)
    {
        // Verification commands meant for another script execution are ignored and leave this one
        // running.
        if (verifySshScriptStillRunningCommand.ScriptExecutionId != Id)
        {
            return ExecutionOutcome.Executing();
        }

        // IsComplete is passed so the operation can account for an execution that already finished
        // before the verification arrived.
        var executionOutcome = LongRunningOperation.VerifyStillExecutingLongRunningOperation(
            verifySshScriptStillRunningCommand,
            IsComplete,
            CreateVerifyLongRunningProcessCommand,
            GetVerifySshStillExecutingDelay(scriptExecutionProps));

        // An error from verification becomes a failure of the whole script execution, not only of
        // the long-running operation.
        if (executionOutcome.HasError)
        {
            return FailScriptExecution(executionOutcome.ExecutionError!);
        }

        return executionOutcome;
    }

    /// <summary>
    /// The error DTO carried by the event is mapped to a domain error before the execution is
    /// failed.
    /// </summary>
    private ExecutionOutcome Handle(SshScriptExecutionFailedServiceBusEvent sshScriptExecutionFailedEvent)
    {
        return FailScriptExecution(MapFromKnownExecutionErrorDtoToKnownExecutionError.Map(sshScriptExecutionFailedEvent.Error));
    }

    /// <summary>
    /// Handles one progress message from the SSH machine.
    /// </summary>
    private ExecutionOutcome Handle(
        ScriptExecutionProps scriptExecutionProps,
        SshScriptExecutionProgressedServiceBusEvent sshScriptExecutionProgressedEvent,
        IExecutionCancellation executionCancellation)
    {
        // Cancellation is checked first, so once cancelling starts every later progress event
        // fails the execution instead of recording output.
        if (executionCancellation.IsExecutionCancelling())
        {
            return FailScriptExecution(KnownExecutionError.CreateCancelledError());
        }

        var sshProgressUpdate = CreateSshProgressUpdate(sshScriptExecutionProgressedEvent);

        // The callback turns one in-order update into an outcome; the LongRunningOperation decides
        // when to invoke it, using the out-of-order list.
        var executionOutcome = LongRunningOperation.HandleProgressUpdate(
            sshProgressUpdate,
            OutOfOrderSshProgressUpdates,
            sshProgressUpdate =>
            {
                // SSH output records are converted back to ProcessOutput so the shared
                // ProcessScriptStatus logic from the base class can produce the outcome's
                // messages.
                var messages = ProcessScriptStatus(
                    scriptExecutionProps,
                    sshProgressUpdate.ProcessState,
                    sshProgressUpdate.ProcessOutput.Select(o => new ProcessOutput(o.Source, o.Text, o.Occurred)).ToList(),
                    sshProgressUpdate.ExitCode);

                // Only a Complete process state marks the entity complete; any other state keeps
                // it executing, with the messages attached in both cases.
                if (sshProgressUpdate.ProcessState == ProcessState.Complete)
                {
                    Complete();
                    return ExecutionOutcome.Complete().WithMessages(messages);
                }

                return ExecutionOutcome.Executing().WithMessages(messages);
            });

        return executionOutcome;
    }

    /// <summary>
    /// Builds the verification command; the snapshot is the number of updates received at
    /// scheduling time, provided by the LongRunningOperation.
    /// </summary>
    private IVerifyLongRunningOperationCommand CreateVerifyLongRunningProcessCommand(int updatesReceivedCountSnapshot) =>
        new VerifySshScriptStillRunningCommand(
            CalamariExecutionId,
            Id,
            ProcessExecutionId,
            StepExecutionId,
            MachineExecutionId,
            ActionExecutionId,
            updatesReceivedCountSnapshot);

    /// <summary>
    /// Copies the event into an SshProgressUpdate, keeping its Iteration, exit code and state, and
    /// copies each output line into an SshProcessOutput.
    /// </summary>
    private static SshProgressUpdate CreateSshProgressUpdate(
        SshScriptExecutionProgressedServiceBusEvent sshScriptExecutionProgressedEvent) =>
        new(
            sshScriptExecutionProgressedEvent.Iteration,
            sshScriptExecutionProgressedEvent.ExitCode,
            sshScriptExecutionProgressedEvent.ProcessState,
            sshScriptExecutionProgressedEvent.Output.ScriptOutput
                .Select(o => new SshProcessOutput(o.Source, o.Text, o.Occurred))
                .ToList());

    /// <summary>
    /// Handles a process time-out event, acting on it only when the termination feature toggle is
    /// on.
    /// </summary>
    private async Task<ExecutionOutcome> HandleAsync(
        ScriptExecutionProps scriptExecutionProps,
        ProcessExecutionTimedOutServiceBusEvent processExecutionTimedOutEvent,
        IExecutionCancellation executionCancellation)
    {
        // The toggle lookup honours the operation cancellation token, so cancelling the operation
        // can interrupt the check.
        if (await scriptExecutionProps.ExecutionFeatureToggles.TerminateUnresponsiveProcessExecutionsFeatureToggle.IsEnabled(
                executionCancellation.OperationCancellationToken))
        {
            return FailScriptExecution(UnresponsiveProcessExecutionError.From(processExecutionTimedOutEvent));
        }

        // With the toggle off the time-out is ignored and the script keeps executing.
        return ExecutionOutcome.Executing();
    }

    /// <summary>
    /// Reads from the process's static data, so both start paths and every message use the same
    /// stepwise configuration.
    /// </summary>
    private static StepwiseConfiguration GetSshProgressUpdateStepwiseConfiguration(ScriptExecutionProps scriptExecutionProps) =>
        scriptExecutionProps.ProcessStaticData.ScriptExecutionConfiguration.GetSshProgressUpdateStepwiseConfiguration();

    /// <summary>
    /// The same delay is used at start and at each re-verification, so changing the configuration
    /// affects both.
    /// </summary>
    private static TimeSpan GetVerifySshStillExecutingDelay(ScriptExecutionProps scriptExecutionProps) =>
        scriptExecutionProps.ProcessStaticData.ScriptExecutionConfiguration.GetVerifySshStillExecutingDelay();
}

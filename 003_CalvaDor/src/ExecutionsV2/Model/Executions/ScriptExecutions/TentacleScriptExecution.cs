/*
 * Drives a single script or package-installation run on one tentacle machine or worker as a
 * message-driven state machine. A start method picks which start side effect to emit, and the
 * Handle dispatcher then reacts to each service bus reply by returning an ExecutionOutcome that
 * carries further side effects instead of sending them itself. The normal path is start, then
 * repeated status checks with backoff, then optional artifact collection, and finally workspace
 * cleanup. Cancellation switches the loop to repeated cancel attempts. Two properties persist
 * between messages: StartScriptAttemptCompleted, so that only the first start reply takes effect,
 * and StatusCheckIteration, which feeds the backoff delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Infrastructure;
using NServiceBus;
using Octopus.ServiceBus.Abstractions;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using Octopus.Core.ExecutionsV2.Machines.Mappers.Artifact;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Integrations;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartScript;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TentacleArtifactCollection;
using CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using Octopus.Tentacle.Client.Scripts.Models;
using Octopus.Tentacle.Contracts;
using Octopus.Versioning.Semver;

namespace CalvaDor.ExecutionsV2.Model.Executions.ScriptExecutions;

/// <summary>
/// Shows the inherited phase and the completion flags in the debugger, so you can inspect an
/// execution's state without expanding the object.
/// </summary>
[System.Diagnostics.DebuggerDisplay("Phase: {CalamariExecutionPhase}, IsComplete: {IsComplete}, HasSucceeded: {HasSucceeded}")]
public class TentacleScriptExecution : ScriptExecution
{
    /// <summary>
    /// Machines at or above this version get a StartScriptSideEffect with no delayed verification.
    /// Older machines get the at-most-once start plus a verification command. For example, 7.0.0
    /// takes the at-most-once path, while 7.0.1 and 7.2.0 take the idempotent path.
    /// </summary>
    static readonly SemanticVersion MinimumTentacleVersionWithIdempotentScriptStarting = new (7, 0, 1);
    /// <summary>
    /// A pre-release version like this sorts below 7.0.1, so it would fail the &gt;= check.
    /// MachineSupportsIdempotentScriptStarting therefore matches it by equality first.
    /// </summary>
    static readonly SemanticVersion LocalDevTentacleVersion = new ("0.0.0-local");

    /// <summary>
    /// Set once in the constructor and copied into every side effect this class builds, and into
    /// the abandoned event raised when a status check fails.
    /// </summary>
    public MachineId MachineId { get; private set; }
    /// <summary>
    /// Counts delayed status checks and cancel retries, and is passed to the backoff strategy. Each
    /// handler reads the current value and then increments it, so the first delayed retry uses 0.
    /// StartCancellation resets it to 0, so cancel retries back off from scratch rather than
    /// continuing the status-check count.
    /// </summary>
    public int StatusCheckIteration { get; private set; }
    /// <summary>
    /// Set by whichever arrives first: ScriptStartedServiceBusEventV2,
    /// ScriptStartingFailedServiceBusEvent, or the matching
    /// VerifyStartScriptAtMostOnceWasSuccessfulCommand. Once it is true, the other two handlers
    /// return Executing with no messages, so a late started event cannot revive an execution the
    /// verification already failed, and the reverse cannot happen either.
    /// </summary>
    public bool StartScriptAttemptCompleted { get; private set; }

    /// <summary>
    /// Every argument except machineId goes straight to the base ScriptExecution. lazyLoader is the
    /// Entity Framework Core ILazyLoader and defaults to null when the object is built by hand.
    /// </summary>
    public TentacleScriptExecution(
        ScriptExecutionId id,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        MachineExecutionId machineExecutionId,
        ActionExecutionId actionExecutionId,
        CalamariExecutionId calamariExecutionId,
        MachineId machineId,
        ExecutionsWorker worker,
        TimeSpan? isolationMutexTimeout,
        string? isolationMutexName,
        CorrelationId serverTaskCorrelationId,
        CalamariExecutionPhase? calamariExecutionPhase,
        ILazyLoader? lazyLoader = null
    ) : base(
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
        MachineId = machineId;
    }

    /// <summary>
    /// Returns Executing together with the start message or messages. The script actually starts
    /// when those side effects are handled elsewhere, and the result comes back through Handle as a
    /// started or starting-failed event. The message is chosen by endpoint first and then by
    /// machine version.
    /// </summary>
    protected override ExecutionOutcome StartScriptOnMachine(
        ScriptExecutionProps scriptExecutionProps,
        ExecutionsMachine? machineToExecuteOn,
        ScriptCollection scriptCollection,
        IReadOnlyList<ScriptFileWithContent> files,
        IReadOnlyList<string> bootstrapperArguments,
        ScriptIsolationLevel scriptIsolationLevel,
        string? actionId,
        ExecutionsDeploymentTarget? deploymentTarget,
        CorrelationId taskLogCorrelationId,
        bool isRaw,
        ActionContainerDetails actionContainerDetails,
        string? serviceAccountName,
        KubernetesAgentAuthContext authContext,
        ExecutionTargetDetails? executionTargetDetails)
    {
        // Checked before the version test, so Kubernetes agent endpoints never use the
        // at-most-once path. Their message also carries image configuration, service account, auth
        // context and target platform.
        if (machineToExecuteOn?.Endpoint is ExecutionsKubernetesTentacleEndpoint)
        {
            // The platform is resolved when target details exist. It is then cleared whenever the
            // multi-arch toggle is off, so the message carries null in that case.
            var targetPlatform = executionTargetDetails?.ResolveTargetPlatform();
            // This method is synchronous, so the toggle task is waited on by blocking the current
            // thread, with no cancellation token.
            if (!scriptExecutionProps.ExecutionFeatureToggles.MultiArchClusterSupportFeatureToggle.IsEnabled(CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult())
                targetPlatform = null;

            var imageConfig = actionContainerDetails.GetKubernetesImageConfiguration();
            var kubernetesMessage = new StartKubernetesScriptSideEffect(
                Id,
                ProcessExecutionId,
                StepExecutionId,
                MachineExecutionId,
                ActionExecutionId,
                CalamariExecutionId,
                MachineId,
                CalamariExecutionPhase,
                MapFromExecutionsWorkerToWorkerDto.Map(Worker),
                scriptCollection,
                scriptIsolationLevel,
                IsolationMutexName,
                IsolationMutexTimeout,
                bootstrapperArguments.ToArray(),
                files.ToArray(),
                actionId,
                deploymentTarget?.Id.ToMachineId(),
                taskLogCorrelationId,
                isRaw,
                MapFromKubernetesImageConfigurationToKubernetesImageConfigurationDto.Map(imageConfig),
                serviceAccountName,
                authContext,
                targetPlatform
            );
            return ExecutionOutcome.Executing().WithMessages(kubernetesMessage);
        }

        // Only non-Kubernetes machines reach this point.
        var supportsIdempotentScriptStarting = MachineSupportsIdempotentScriptStarting(machineToExecuteOn);

        if (supportsIdempotentScriptStarting)
        {
            // A machine that accepts a repeated start needs no follow-up check, so the single
            // start side effect is enough.
            return ExecutionOutcome.Executing().WithMessages(
                new StartScriptSideEffect(
                    Id,
                    ProcessExecutionId,
                    StepExecutionId,
                    MachineExecutionId,
                    ActionExecutionId,
                    CalamariExecutionId,
                    MachineId,
                    CalamariExecutionPhase,
                    MapFromExecutionsWorkerToWorkerDto.Map(Worker),
                    scriptCollection,
                    scriptIsolationLevel,
                    IsolationMutexName,
                    IsolationMutexTimeout,
                    bootstrapperArguments.ToArray(),
                    files.ToArray(),
                    actionId,
                    deploymentTarget?.Id.ToMachineId(),
                    taskLogCorrelationId)
            );
        }

        // Older machines get a start that is attempted at most once. Whether it took effect is
        // confirmed later by the delayed verification command built below.
        var startScriptMessage = new StartScriptAtMostOnceSideEffect(
            Id,
            ProcessExecutionId,
            StepExecutionId,
            MachineExecutionId,
            ActionExecutionId,
            CalamariExecutionId,
            MachineId,
            CalamariExecutionPhase,
            MapFromExecutionsWorkerToWorkerDto.Map(Worker),
            scriptCollection,
            scriptIsolationLevel,
            IsolationMutexName,
            IsolationMutexTimeout,
            bootstrapperArguments.ToArray(),
            files.ToArray(),
            actionId,
            deploymentTarget?.Id.ToMachineId(),
            taskLogCorrelationId
        );

        // Taken from the script execution configuration in the process static data. This is how
        // long to wait for a start reply before giving up.
        var scriptStartingTimeout = GetScriptStartingTimeout(scriptExecutionProps);

        // After the timeout, the verification command comes back to Handle. If no started or
        // starting-failed event has arrived by then, the execution fails. If one did arrive,
        // StartScriptAttemptCompleted turns the verification into a no-op.
        var delayedVerificationMessage = new DelayedCommand(
            new VerifyStartScriptAtMostOnceWasSuccessfulCommand(CalamariExecutionId,
                                                                   Id,
                                                                   ProcessExecutionId,
                                                                   StepExecutionId,
                                                                   MachineExecutionId,
                                                                   ActionExecutionId),
            scriptStartingTimeout);

        // The start and its verification are returned together so that neither is emitted without
        // the other.
        return ExecutionOutcome.Executing().WithMessages([startScriptMessage, delayedVerificationMessage]);
    }

    /// <summary>
    /// Package installations always use FullIsolation and skip the version check and verification
    /// entirely. They choose only between the Kubernetes message and the standard one, and take the
    /// correlation id from the supplied task log.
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
        if (machineToExecuteOn?.Endpoint is ExecutionsKubernetesTentacleEndpoint)
        {
            return ExecutionOutcome.Executing().WithMessages(
                new StartKubernetesPackageInstallationScriptSideEffect(
                    Id,
                    ProcessExecutionId,
                    StepExecutionId,
                    MachineExecutionId,
                    ActionExecutionId,
                    CalamariExecutionId,
                    MachineId,
                    CalamariExecutionPhase,
                    MapFromExecutionsWorkerToWorkerDto.Map(Worker),
                    scriptCollection,
                    deploymentPackageVersion.PackageId,
                    deploymentPackageVersion,
                    compressionType,
                    packageFilename,
                    ScriptIsolationLevel.FullIsolation,
                    taskLog.CorrelationId.ToCorrelationId(),
                    actionId,
                    deploymentTarget?.Id.ToMachineId(),
                    previouslyAcquiredPackageVersion
                )
            );
        }

        return ExecutionOutcome.Executing().WithMessages(
            new StartPackageInstallationScriptSideEffect(
                Id,
                ProcessExecutionId,
                StepExecutionId,
                MachineExecutionId,
                ActionExecutionId,
                CalamariExecutionId,
                MachineId,
                CalamariExecutionPhase,
                MapFromExecutionsWorkerToWorkerDto.Map(Worker),
                scriptCollection,
                deploymentPackageVersion.PackageId,
                deploymentPackageVersion,
                compressionType,
                packageFilename,
                ScriptIsolationLevel.FullIsolation,
                taskLog.CorrelationId.ToCorrelationId(),
                actionId,
                deploymentTarget?.Id.ToMachineId(),
                previouslyAcquiredPackageVersion
            )
        );
    }

    /// <summary>
    /// Matches the message by runtime type. Any message type not listed leaves the execution
    /// Executing with no side effects. The three HandleAsync overloads are awaited, and the
    /// synchronous handlers return directly.
    /// </summary>
    public override async Task<ExecutionOutcome> Handle(
        ScriptExecutionProps scriptExecutionProps,
        IMessage message,
        IExecutionCancellation executionCancellation)
    {
        switch (message)
        {
            case ScriptStartedServiceBusEventV2 scriptStartedEvent:
                return Handle(scriptExecutionProps, scriptStartedEvent, executionCancellation);
            case ScriptStartingFailedServiceBusEvent scriptStartingFailedEvent:
                return Handle(scriptStartingFailedEvent);
            case VerifyStartScriptAtMostOnceWasSuccessfulCommand verifyStartScriptAtMostOnceWasSuccessfulCommand:
                return Handle(verifyStartScriptAtMostOnceWasSuccessfulCommand);
            case ScriptStatusCheckFailedServiceBusEvent scriptStatusCheckFailedEvent:
                return Handle(scriptStatusCheckFailedEvent);
            case ScriptCompletionFailedServiceBusEvent scriptCompletionFailedEvent:
                return Handle(scriptCompletionFailedEvent);
            case ScriptCancellationFailedServiceBusEvent scriptCancellationFailedEvent:
                return Handle(scriptCancellationFailedEvent);
            case ScriptStatusCheckedServiceBusEventV2 scriptStatusCheckResponse:
                return await HandleAsync(scriptExecutionProps, scriptStatusCheckResponse, executionCancellation);
            case ArtifactsCollectedServiceBusEvent artifactsCollected:
                return Handle(scriptExecutionProps, artifactsCollected);
            case ArtifactsCollectionFailedServiceBusEvent artifactsCollectionFailed:
                return Handle(scriptExecutionProps, artifactsCollectionFailed);
            case ScriptCancellationAttemptedServiceBusEventV2 scriptCancellationAttemptedEvent:
                return await HandleAsync(scriptExecutionProps, scriptCancellationAttemptedEvent, executionCancellation);
            case ScriptCompletedServiceBusEvent scriptCompletedServiceBusEvent:
                return Handle(scriptCompletedServiceBusEvent, executionCancellation);
            case ProcessExecutionTimedOutServiceBusEvent processExecutionTimedOutEvent:
                return await HandleAsync(scriptExecutionProps, processExecutionTimedOutEvent, executionCancellation);
        }

        return ExecutionOutcome.Executing();
    }

    /// <summary>
    /// The first reply to a script start. It feeds the reported output and state into
    /// ProcessScriptStatus, then either completes, begins cancellation, or queues an immediate
    /// status check.
    /// </summary>
    ExecutionOutcome Handle(
        ScriptExecutionProps scriptExecutionProps,
        ScriptStartedServiceBusEventV2 scriptStartedEvent,
        IExecutionCancellation executionCancellation)
    {
        // Ignores duplicate started events, and any that arrive after a starting failure or failed
        // verification.
        if (StartScriptAttemptCompleted)
            return ExecutionOutcome.Executing();
        StartScriptAttemptCompleted = true;

        // ProcessScriptStatus is inherited. Later branches add their own side effects to the list
        // it returns, so its messages travel with whatever outcome is chosen.
        var messages = ProcessScriptStatus(
            scriptExecutionProps,
            scriptStartedEvent.ProcessState,
            scriptStartedEvent.Output.ScriptOutput,
            scriptStartedEvent.ExitCode
        );

        var taskLogCorrelationId = scriptExecutionProps.TaskLog.CorrelationId.ToCorrelationId();

        // The script may already be finished by the time the start reply arrives. In that case
        // ScriptHasCompleted decides between artifact collection and cleanup.
        if (scriptStartedEvent.ProcessState == ProcessState.Complete)
        {
            var executionOutcome = ScriptHasCompleted(
                scriptStartedEvent.ActionId,
                scriptStartedEvent.DeploymentTargetOnBehalfOf,
                taskLogCorrelationId,
                scriptStartedEvent.ContextForNextCommand,
                executionCancellation
            );

            return executionOutcome.WithMessages(messages);
        }

        // Cancellation is checked only after the completion check, so a script that already
        // finished is not sent a cancel. StartCancellation also resets StatusCheckIteration.
        if (executionCancellation.IsExecutionCancelling())
        {
            messages.Add(
                StartCancellation(scriptStartedEvent.ActionId, scriptStartedEvent.DeploymentTargetOnBehalfOf, taskLogCorrelationId, scriptStartedEvent.ContextForNextCommand)
            );
            return ExecutionOutcome.Executing().WithMessages(messages);
        }

        // Script is still running, queue another status check
        messages.Add(
            new CheckScriptStatusSideEffect(
                Id,
                ProcessExecutionId,
                StepExecutionId,
                MachineExecutionId,
                ActionExecutionId,
                CalamariExecutionId,
                MachineId,
                CalamariExecutionPhase,
                MapFromExecutionsWorkerToWorkerDto.Map(Worker),
                ServerTaskCorrelationId,
                scriptStartedEvent.ActionId,
                scriptStartedEvent.DeploymentTargetOnBehalfOf,
                taskLogCorrelationId,
                scriptStartedEvent.ContextForNextCommand
            )
        );

        // The first status check after a start is sent without delay and does not advance
        // StatusCheckIteration. Only checks queued from status replies are delayed.
        return ExecutionOutcome.Executing().WithMessages(messages);
    }

    /// <summary>
    /// Marks the start attempt as settled so a later verification command or started event is
    /// ignored, then fails with the mapped error DTO from the event.
    /// </summary>
    ExecutionOutcome Handle(ScriptStartingFailedServiceBusEvent scriptStartingFailedEvent)
    {
        if (StartScriptAttemptCompleted)
            return ExecutionOutcome.Executing();
        StartScriptAttemptCompleted = true;

        return FailScriptExecution(
            MapFromKnownExecutionErrorDtoToKnownExecutionError.Map(scriptStartingFailedEvent.Error)
        );
    }

    /// <summary>
    /// The check on ScriptExecutionId makes a verification command for another execution a no-op. A
    /// command for this execution fails it only if no start reply has settled the attempt first.
    /// </summary>
    public ExecutionOutcome Handle(VerifyStartScriptAtMostOnceWasSuccessfulCommand verifyStartScriptAtMostOnceWasSuccessfulCommand)
    {
        if (verifyStartScriptAtMostOnceWasSuccessfulCommand.ScriptExecutionId != Id)
            return ExecutionOutcome.Executing();

        if (StartScriptAttemptCompleted)
            return ExecutionOutcome.Executing();
        StartScriptAttemptCompleted = true;

        // The text is wrapped as a general error DTO and mapped to the domain error type used by
        // FailScriptExecution.
        var message = "Script failed to start on Tentacle. To prevent this failure in the future, upgrade Tentacle to version 7.0.0 or later to allow automatic retries.";

        var error = KnownExecutionErrorDtoMapper.FromGeneralError(message);

        return FailScriptExecution(MapFromKnownExecutionErrorDtoToKnownExecutionError.Map(error));
    }

    /// <summary>
    /// Unlike the other failure handlers, this one also emits TentacleScriptAbandonedEvent,
    /// carrying the command context from the failed status check along with this execution's ids
    /// and worker.
    /// </summary>
    ExecutionOutcome Handle(ScriptStatusCheckFailedServiceBusEvent scriptStatusCheckFailedEvent)
    {
        return FailScriptExecution(MapFromKnownExecutionErrorDtoToKnownExecutionError.Map(scriptStatusCheckFailedEvent.Error))
            .WithMessages(new TentacleScriptAbandonedEvent(
                Id,
                ProcessExecutionId,
                MachineId,
                MapFromExecutionsWorkerToWorkerDto.Map(Worker),
                scriptStatusCheckFailedEvent.CommandContextUsedInFailedCommand)
            );
    }

    /// <summary>
    /// Completion and cancellation failures simply fail the execution with the mapped error and
    /// emit no extra messages.
    /// </summary>
    ExecutionOutcome Handle(ScriptCompletionFailedServiceBusEvent scriptCompletionFailedEvent)
    {
        return FailScriptExecution(MapFromKnownExecutionErrorDtoToKnownExecutionError.Map(scriptCompletionFailedEvent.Error));
    }

    ExecutionOutcome Handle(ScriptCancellationFailedServiceBusEvent scriptCancellationFailedEvent)
    {
        return FailScriptExecution(MapFromKnownExecutionErrorDtoToKnownExecutionError.Map(scriptCancellationFailedEvent.Error));
    }

    /// <summary>
    /// Follows the same structure as the started handler, with no start-attempt guard and with the
    /// next check delayed by the backoff strategy instead of sent immediately.
    /// </summary>
    async Task<ExecutionOutcome> HandleAsync(
        ScriptExecutionProps scriptExecutionProps,
        ScriptStatusCheckedServiceBusEventV2 scriptStatusCheckResponse,
        IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;

        var messages = ProcessScriptStatus(
            scriptExecutionProps,
            scriptStatusCheckResponse.ProcessState,
            scriptStatusCheckResponse.Output.ScriptOutput,
            scriptStatusCheckResponse.ExitCode
        );

        var taskLogCorrelationId = scriptExecutionProps.TaskLog.CorrelationId.ToCorrelationId();

        // A completed process goes to ScriptHasCompleted, which may send an artifact collection
        // before the execution is marked complete.
        if (scriptStatusCheckResponse.ProcessState == ProcessState.Complete)
        {
            var executionOutcome = ScriptHasCompleted(
                scriptStatusCheckResponse.ActionId,
                scriptStatusCheckResponse.DeploymentTargetOnBehalfOf,
                taskLogCorrelationId,
                scriptStatusCheckResponse.ContextForNextCommand,
                executionCancellation
            );

            return executionOutcome.WithMessages(messages);
        }

        // Once cancellation is requested, the status-check loop stops and a single cancel side
        // effect replaces the next check.
        if (executionCancellation.IsExecutionCancelling())
        {
            messages.Add(
                StartCancellation(scriptStatusCheckResponse.ActionId, scriptStatusCheckResponse.DeploymentTargetOnBehalfOf, taskLogCorrelationId, scriptStatusCheckResponse.ContextForNextCommand)
            );
            return ExecutionOutcome.Executing().WithMessages(messages);
        }

        // A strategy is built for every reply, so a change to the stepwise backoff toggle takes
        // effect on the next check.
        var strategy = await CreateScriptStatusCheckBackoffStrategy(scriptExecutionProps, executionCancellation);

        // The delay comes from the script start time, the current clock instant and the iteration
        // before incrementing. The first status reply passes 0, the next passes 1, and so on.
        var currentIteration = StatusCheckIteration;
        StatusCheckIteration++;
        var delay = strategy.CalculateDelay(ScriptStartTime, scriptExecutionProps.OctopusInstanceEnvironment.Clock.GetCurrentInstant(), currentIteration);

        // Wrapping the check in DelayedSideEffect holds it back by the computed delay. Emitting
        // the bare CheckScriptStatusSideEffect would poll immediately.
        var nextStatusCheckMessage = new DelayedSideEffect(
            new CheckScriptStatusSideEffect(
                Id,
                ProcessExecutionId,
                StepExecutionId,
                MachineExecutionId,
                ActionExecutionId,
                CalamariExecutionId,
                MachineId,
                CalamariExecutionPhase,
                MapFromExecutionsWorkerToWorkerDto.Map(Worker),
                ServerTaskCorrelationId,
                scriptStatusCheckResponse.ActionId,
                scriptStatusCheckResponse.DeploymentTargetOnBehalfOf,
                taskLogCorrelationId,
                scriptStatusCheckResponse.ContextForNextCommand
            ),
            delay
        );

        messages.Add(nextStatusCheckMessage);

        return ExecutionOutcome.Executing().WithMessages(messages);
    }

    /// <summary>
    /// Artifacts are reached only through ScriptHasCompleted, so this reply finishes the execution
    /// with workspace cleanup.
    /// </summary>
    ExecutionOutcome Handle(ScriptExecutionProps scriptExecutionProps, ArtifactsCollectedServiceBusEvent artifactsCollected)
    {
        var taskLogCorrelationId = scriptExecutionProps.TaskLog.CorrelationId.ToCorrelationId();
        return CompleteScript(
            artifactsCollected.ActionId,
            artifactsCollected.DeploymentTargetOnBehalfOf,
            taskLogCorrelationId,
            artifactsCollected.ContextForNextCommand
        );
    }

    /// <summary>
    /// A collection failure is logged as a warning and the script still completes. An artifact
    /// error never fails the execution.
    /// </summary>
    ExecutionOutcome Handle(ScriptExecutionProps scriptExecutionProps, ArtifactsCollectionFailedServiceBusEvent artifactsCollectionFailed)
    {
        var taskLogCorrelationId = scriptExecutionProps.TaskLog.CorrelationId.ToCorrelationId();
        scriptExecutionProps.TaskLog.Warn($"An error occurred while collecting artifacts: {artifactsCollectionFailed.Error.Message}");

        return CompleteScript(
            artifactsCollectionFailed.ActionId,
            artifactsCollectionFailed.DeploymentTargetOnBehalfOf,
            taskLogCorrelationId,
            artifactsCollectionFailed.ContextForNextCommand
        );
    }

    /// <summary>
    /// Handles replies to cancel attempts. A completed process finishes straight through
    /// CompleteScript and skips artifact collection. Otherwise another cancel is scheduled after a
    /// backoff delay.
    /// </summary>
    async Task<ExecutionOutcome> HandleAsync(
        ScriptExecutionProps scriptExecutionProps,
        ScriptCancellationAttemptedServiceBusEventV2 scriptCancellationAttemptedEvent,
        IExecutionCancellation executionCancellation)
    {
        var messages = ProcessScriptStatus(
            scriptExecutionProps,
            scriptCancellationAttemptedEvent.ProcessState,
            scriptCancellationAttemptedEvent.Output.ScriptOutput,
            scriptCancellationAttemptedEvent.ExitCode
        );

        var taskLogCorrelationId = scriptExecutionProps.TaskLog.CorrelationId.ToCorrelationId();
        if (scriptCancellationAttemptedEvent.ProcessState == ProcessState.Complete)
        {
            var e = CompleteScript(
                scriptCancellationAttemptedEvent.ActionId,
                scriptCancellationAttemptedEvent.DeploymentTargetOnBehalfOf,
                taskLogCorrelationId,
                scriptCancellationAttemptedEvent.ContextForNextCommand
            );

            return e.WithMessages(messages);
        }

        // Cancel retries share StatusCheckIteration with status checks. StartCancellation reset it
        // to 0, so the first retry delay is computed from iteration 0.
        var strategy = await CreateScriptStatusCheckBackoffStrategy(scriptExecutionProps, executionCancellation);
        var currentIteration = StatusCheckIteration;
        StatusCheckIteration++;
        var delay = strategy.CalculateDelay(ScriptStartTime, scriptExecutionProps.OctopusInstanceEnvironment.Clock.GetCurrentInstant(), currentIteration);

        // Each retry is built from the command context in the latest reply, not the original one.
        var cancelScriptAgainMessage = new DelayedSideEffect(
            CreateCancelScriptSideEffect(
                scriptCancellationAttemptedEvent.ActionId,
                scriptCancellationAttemptedEvent.DeploymentTargetOnBehalfOf,
                taskLogCorrelationId,
                scriptCancellationAttemptedEvent.ContextForNextCommand
            ),
            delay
        );

        messages.Add(cancelScriptAgainMessage);

        return ExecutionOutcome.Executing().WithMessages(messages);
    }

    /// <summary>
    /// The factory is created from the stepwise backoff toggle. Creating the strategy is
    /// asynchronous and receives the instance logger and the operation cancellation token.
    /// </summary>
    static async Task<IScriptStatusCheckBackoffStrategy> CreateScriptStatusCheckBackoffStrategy(ScriptExecutionProps scriptExecutionProps, IExecutionCancellation executionCancellation)
    {
        var scriptStatusCheckBackoffStrategyFactory = new Infrastructure.ExecutionProps.ScriptStatusCheckBackoffStrategyFactory(scriptExecutionProps.ExecutionFeatureToggles.StepwiseBackoffFeatureToggle);
        return await scriptStatusCheckBackoffStrategyFactory.Create(scriptExecutionProps.OctopusInstanceEnvironment.Logger, executionCancellation.OperationCancellationToken);
    }

    /// <summary>
    /// Marks the execution complete first. If cancellation is in progress, the outcome is still
    /// reported as a cancelled failure rather than a success.
    /// </summary>
    ExecutionOutcome Handle(
        ScriptCompletedServiceBusEvent scriptCompletedServiceBusEvent,
        IExecutionCancellation executionCancellation)
    {
        Complete();

        if (executionCancellation.IsExecutionCancelling())
            return FailScriptExecution(KnownExecutionError.CreateCancelledError());

        return ExecutionOutcome.Complete();
    }

    /// <summary>
    /// A process-execution timeout fails this script only when the terminate-unresponsive toggle is
    /// on. Otherwise the event is ignored and the script keeps running.
    /// </summary>
    async Task<ExecutionOutcome> HandleAsync(
        ScriptExecutionProps scriptExecutionProps,
        ProcessExecutionTimedOutServiceBusEvent processExecutionTimedOutEvent,
        IExecutionCancellation executionCancellation)
    {
        if (await scriptExecutionProps.ExecutionFeatureToggles.TerminateUnresponsiveProcessExecutionsFeatureToggle.IsEnabled(executionCancellation.OperationCancellationToken))
            return FailScriptExecution(UnresponsiveProcessExecutionError.From(processExecutionTimedOutEvent));

        return ExecutionOutcome.Executing();
    }

    /// <summary>
    /// The entry point into the cancel loop. It resets StatusCheckIteration so the cancel retries
    /// in HandleAsync start from the shortest backoff.
    /// </summary>
    ISideEffect StartCancellation(
        string? actionId,
        MachineId? deploymentTarget,
        CorrelationId taskLogCorrelationId,
        CommandContextDto contextForNextCommand)
    {
        StatusCheckIteration = 0;

        return CreateCancelScriptSideEffect(
            actionId,
            deploymentTarget,
            taskLogCorrelationId,
            contextForNextCommand
        );
    }

    /// <summary>
    /// Builds the cancel side effect for both the first cancel and the delayed retries, so both
    /// carry the same ids and worker.
    /// </summary>
    ISideEffect CreateCancelScriptSideEffect(
        string? actionId,
        MachineId? deploymentTarget,
        CorrelationId taskLogCorrelationId,
        CommandContextDto contextForNextCommand)
    {
        return new CancelScriptSideEffect(
            Id,
            ProcessExecutionId,
            StepExecutionId,
            MachineExecutionId,
            ActionExecutionId,
            CalamariExecutionId,
            MachineId,
            CalamariExecutionPhase,
            MapFromExecutionsWorkerToWorkerDto.Map(Worker),
            actionId,
            deploymentTarget,
            taskLogCorrelationId,
            contextForNextCommand
        );
    }

    /// <summary>
    /// Returns either Complete with workspace cleanup straight away, or Executing with a
    /// collect-artifacts side effect. In the second case completion waits for the
    /// artifacts-collected or collection-failed reply.
    /// </summary>
    ExecutionOutcome ScriptHasCompleted(
        string? actionId,
        MachineId? deploymentTarget,
        CorrelationId taskLogCorrelationId,
        CommandContextDto contextForNextCommand,
        IExecutionCancellation executionCancellation)
    {
        // If the operation has been cancelled, just complete as there is code in this class that is watching for the operation to be cancelled
        if (executionCancellation.IsExecutionCancelling())
            return CompleteScript(actionId, deploymentTarget, taskLogCorrelationId, contextForNextCommand);

        // Only collect artifacts if there are artifacts to collect
        if (CollectedArtifacts.Count == 0)
            return CompleteScript(actionId, deploymentTarget, taskLogCorrelationId, contextForNextCommand);

        // Each inherited collected artifact is mapped to its DTO so the whole list travels in one
        // side effect.
        var collectArtifactsMessage = new CollectArtifactsSideEffect(
            Id,
            ProcessExecutionId,
            StepExecutionId,
            MachineExecutionId,
            ActionExecutionId,
            CalamariExecutionId,
            MachineId,
            CalamariExecutionPhase,
            MapFromExecutionsWorkerToWorkerDto.Map(Worker),
            actionId,
            deploymentTarget,
            taskLogCorrelationId,
            contextForNextCommand,
            CollectedArtifacts.Select(a => MapFromCollectedArtifactToCollectedArtifactDto.Map(a)).ToList()
        );

        return ExecutionOutcome.Executing().WithMessages(collectArtifactsMessage);
    }

    /// <summary>
    /// Calls the inherited Complete before building the cleanup side effect, so the execution is
    /// already marked complete when the outcome is returned. It is reached after artifacts, after a
    /// cancel-completed reply, or directly from ScriptHasCompleted.
    /// </summary>
    ExecutionOutcome CompleteScript(
        string? actionId,
        MachineId? deploymentTarget,
        CorrelationId taskLogCorrelationId,
        CommandContextDto contextForNextCommand)
    {
        Complete();

        var cleanupTentacleWorkSpaceSideEffect = new CleanUpTentacleWorkspaceSideEffect(
            Id,
            ProcessExecutionId,
            StepExecutionId,
            MachineExecutionId,
            ActionExecutionId,
            CalamariExecutionId,
            MachineId,
            CalamariExecutionPhase,
            MapFromExecutionsWorkerToWorkerDto.Map(Worker),
            actionId,
            deploymentTarget,
            taskLogCorrelationId,
            contextForNextCommand
        );

        return ExecutionOutcome.Complete().WithMessages(cleanupTentacleWorkSpaceSideEffect);
    }

    /// <summary>
    /// Dynamic workers qualify regardless of version. Other machines qualify on the exact local
    /// version or on a version at or above 7.0.1.
    /// </summary>
    bool MachineSupportsIdempotentScriptStarting(ExecutionsMachine? machine)
    {
        if (machine is ExecutionsWorker { IsDynamicWorker: true })
            return true;

        // Local development
        if (machine?.Version == LocalDevTentacleVersion)
            return true;

        return machine?.Version >= MinimumTentacleVersionWithIdempotentScriptStarting;
    }

    /// <summary>
    /// Reads the timeout used for the delayed verification from the process's static script
    /// execution configuration.
    /// </summary>
    static TimeSpan GetScriptStartingTimeout(ScriptExecutionProps scriptExecutionProps)
    {
        var scriptExecutionConfiguration = scriptExecutionProps.ProcessStaticData.ScriptExecutionConfiguration;

        return scriptExecutionConfiguration.GetScriptStartingTimeout();
    }
}

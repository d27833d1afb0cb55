/*
 * Tracks one script run on a Tentacle or worker, from the start request to its final result, as a
 * persisted model that turns incoming service-bus events into outgoing side effects. Start (or
 * StartPackageInstallation) emits the command that launches the script. The started,
 * status-checked and cancellation-attempted handlers each pass the reported output through
 * ProcessScriptStatus, then either finish, start cancelling, or schedule another status check.
 * Completion goes through optional artifact collection and then workspace cleanup, while the
 * failure handlers set Error and IsComplete directly. StatusCheckIteration,
 * StartScriptAttemptCompleted, ScriptOutputFilterState and the accumulated output lists carry
 * state between these calls, and GetScriptResult may only be read once IsComplete is set and an
 * exit code has been recorded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Infrastructure;
using NServiceBus;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using Octopus.Core.ExecutionsV2.Machines.Mappers.Artifact;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Integrations;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartScript;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TentacleArtifactCollection;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.ServiceBus.Abstractions;
using Octopus.Tentacle.Client.Scripts.Models;
using Octopus.Tentacle.Contracts;
using Octopus.TinyTypes;
using Octopus.Versioning.Semver;
using IDeploymentPackageVersion = CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation.IDeploymentPackageVersion;

namespace CalvaDor.ExecutionsV2.Model.CalamariExecutions;

/// <summary>
/// The debugger view shows the phase plus the two derived flags, so a failed run reads IsComplete:
/// True, HasSucceeded: False.
/// </summary>
[DebuggerDisplay("Phase: {CalamariExecutionPhase}, IsComplete: {IsComplete}, HasSucceeded: {HasSucceeded}")]
public class ScriptExecution
{
    /// <summary>
    /// Process exit code that denotes a successful script run.
    /// </summary>
    public const int ExitCodeIndicatingSuccess = 0;

    /// <summary>
    /// Machines at or above this version get the single at-least-once StartScriptSideEffect; older
    /// ones take the at-most-once path with a delayed verification command.
    /// </summary>
    private static readonly SemanticVersion MinimumTentacleVersionWithIdempotentScriptStarting = new(7, 0, 1);
    /// <summary>
    /// A pre-release version that sorts below 7.0.1, so MachineSupportsIdempotentScriptStarting
    /// matches it by equality rather than by the &gt;= comparison.
    /// </summary>
    private static readonly SemanticVersion LocalDevTentacleVersion = new("0.0.0-local");

    /// <summary>
    /// Backing field for ServiceMessages; the property reads it through the lazy loader instead of
    /// touching it directly.
    /// </summary>
    List<ServiceMessage> serviceMessages = new();

    /// <summary>
    /// Only copies identifiers and settings; none of the run-state flags are set here, and
    /// ServiceMessages starts as an empty list through its init accessor.
    /// </summary>
    public ScriptExecution(
        ScriptExecutionId id,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        MachineExecutionId machineExecutionId,
        ActionExecutionId actionExecutionId,
        CalamariExecutionId calamariExecutionId,
        MachineId machineId,
        ExecutionsWorker worker,
        TimeSpan? isolationMutexTimeout,
        string isolationMutexName,
        CorrelationId serverTaskCorrelationId,
        CalamariExecutionPhase calamariExecutionPhase,
        ILazyLoader? lazyLoader = null
    )
    {
        Worker = worker;
        IsolationMutexTimeout = isolationMutexTimeout;
        IsolationMutexName = isolationMutexName;

        ServerTaskCorrelationId = serverTaskCorrelationId;
        CalamariExecutionPhase = calamariExecutionPhase;

        Id = id;
        ProcessExecutionId = processExecutionId;
        StepExecutionId = stepExecutionId;
        MachineExecutionId = machineExecutionId;
        ActionExecutionId = actionExecutionId;
        CalamariExecutionId = calamariExecutionId;
        MachineId = machineId;
        LazyLoader = lazyLoader!;
        ServiceMessages = new List<ServiceMessage>();
    }

    public ScriptExecutionId Id { get; private set; }
    public ProcessExecutionId ProcessExecutionId { get; private set; }
    public StepExecutionId StepExecutionId { get; private set; }
    public MachineExecutionId MachineExecutionId { get; private set; }
    public ActionExecutionId ActionExecutionId { get; private set; }
    public CalamariExecutionId CalamariExecutionId { get; private set; }
    public MachineId MachineId { get; private set; }
    public CorrelationId ServerTaskCorrelationId { get; private set; }
    public ILazyLoader LazyLoader { get; }
    public ExecutionsWorker Worker { get; }
    public TimeSpan? IsolationMutexTimeout { get; private set; }
    public string IsolationMutexName { get; private set; }
    /// <summary>
    /// Index passed to DelayedDeliveryProvider.GetDelayFor and post-incremented on each delayed
    /// re-check; StartCancellation resets it to 0 so cancel retries begin their own delay sequence.
    /// </summary>
    public int StatusCheckIteration { get; private set; }
    /// <summary>
    /// Set by FailScriptExecution, CompleteScript and the ScriptCompleted handler; GetScriptResult
    /// refuses to run until it is true.
    /// </summary>
    public bool IsComplete { get; private set; }
    /// <summary>
    /// Latch shared by the started event, the starting-failed event and the at-most-once
    /// verification command: the first of these to arrive sets it, and the others then return
    /// without changing anything.
    /// </summary>
    public bool StartScriptAttemptCompleted { get; private set; }
    public CalamariExecutionPhase CalamariExecutionPhase { get; private set; }
    /// <summary>
    /// Handed to every ScriptOutputFilter built in ProcessScriptStatus, so filter state carries
    /// over between the started, status and cancellation responses; Start replaces it with a fresh
    /// instance.
    /// </summary>
    public ScriptOutputFilterState ScriptOutputFilterState { get; private set; } = new();
    /// <summary>
    /// Assigned only when a processed response reports ProcessState.Complete, from the filter after
    /// Finish.
    /// </summary>
    public string? ResultMessage { get; private set; }
    /// <summary>
    /// This list and the output lists below grow by AddRange on every processed response; nothing
    /// here clears them.
    /// </summary>
    public List<CollectedArtifact> CollectedArtifacts { get; private set; } = new();
    public List<ScriptOutputAction> ScriptOutputActions { get; private set; } = new();
    public List<ServiceMessage> ServiceMessages
    {
        // The EF Core ILazyLoader.Load extension loads the navigation into the field if it is not
        // yet loaded and returns the field; when that is null, a new empty list is returned
        // without being stored in the field.
        get => LazyLoader.Load(this, ref serviceMessages) ?? new List<ServiceMessage>();
        private init => serviceMessages = value;
    }
    public List<OutputVariable> OutputVariables { get; private set; } = new();
    /// <summary>
    /// The exit code is not part of this check: a run counts as succeeded once it is complete and
    /// no Error has been recorded.
    /// </summary>
    public bool HasSucceeded => IsComplete && !HasFailed;
    public byte[]? DataVersion { get; private set; }
    /// <summary>
    /// Failure is defined only by an Error being present, which FailScriptExecution sets.
    /// </summary>
    public bool HasFailed => Error is not null;
    public KnownExecutionError? Error { get; private set; }
    /// <summary>
    /// Null until a response with ProcessState.Complete is processed; GetExitCodeOrThrow requires
    /// it to be set.
    /// </summary>
    public int? ExitCode { get; private set; }

    /// <summary>
    /// Chooses one of three start shapes for the same identifiers: a Kubernetes agent endpoint gets
    /// a single Kubernetes side effect carrying the image, service account and auth context; a
    /// machine that supports idempotent starting gets a single at-least-once side effect; any other
    /// machine gets an at-most-once side effect paired with a delayed verification command.
    /// </summary>
    public IEnumerable<IMessage> Start(
        CalamariExecutionProps calamariExecutionProps,
        ScriptCollection scriptCollection,
        IReadOnlyList<ScriptFileWithContent> files,
        IReadOnlyList<string> bootstrapperArguments,
        ScriptIsolationLevel scriptIsolationLevel,
        string? actionId,
        ExecutionsDeploymentTarget? deploymentTarget,
        CorrelationId taskLogCorrelationId,
        bool isRaw = false,
        ActionContainerDetails? actionContainerDetails = null,
        string? serviceAccountName = null,
        KubernetesAgentAuthContext? authContext = null)
    {
        // Start resets the filter state so output parsing for this run does not pick up any
        // leftover filter state.
        ScriptOutputFilterState = new();

        // The worker takes precedence, and the deployment target is consulted only when Worker is
        // null; the cast gives both operands of ?? the common ExecutionsMachine type.
        var machine = Worker ?? (ExecutionsMachine?)deploymentTarget;
        if (machine?.Endpoint is ExecutionsKubernetesTentacleEndpoint)
        {
            // The image configuration is derived from the action's container details and mapped to
            // a DTO in the side effect below; this path skips the version check and the start
            // timeout.
            var imageConfiguration = actionContainerDetails.GetKubernetesImageConfiguration();
            return [new StartKubernetesScriptSideEffect(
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
                MapFromKubernetesImageConfigurationToKubernetesImageConfigurationDto.Map(imageConfiguration),
                serviceAccountName,
                authContext
            )];

        }

        // Send an at-least-once command
        if (MachineSupportsIdempotentScriptStarting(machine!))
        {
            // Unlike the at-most-once path, no delayed verification command accompanies this side
            // effect, so the start outcome arrives only through the started or starting-failed
            // events.
            return [new StartScriptSideEffect(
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
            )];
        }

        // Path for machines without idempotent start support, for example a Tentacle reporting
        // version 7.0.0.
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
        // The delay comes from the process's script execution configuration, not from anything in
        // this object.
        var scriptStartingExpirationDelay = GetScriptStartingTimeout(calamariExecutionProps);
        // When this command comes back to Handle(VerifyStartScriptAtMostOnceWasSuccessfulCommand)
        // and neither the started nor the failed event has set StartScriptAttemptCompleted, the
        // run fails with "Script starting timed out".
        var timeoutCheckCommand = new DelayedCommand(
            new VerifyStartScriptAtMostOnceWasSuccessfulCommand(
                CalamariExecutionId,
                Id,
                ProcessExecutionId,
                StepExecutionId,
                MachineExecutionId,
                ActionExecutionId
            ),
            scriptStartingExpirationDelay
        );

        // The start message comes first, followed by the delayed check.
        return [startScriptMessage, timeoutCheckCommand];
    }

    /// <summary>
    /// Uses the same Kubernetes-or-not split as Start, but always uses full isolation, takes its
    /// correlation id from the task log, and has no version check or timeout command; exactly one
    /// side effect is returned.
    /// </summary>
    public ISideEffect StartPackageInstallation(IDeploymentPackageVersion deploymentPackageVersion,
        PreviouslyAcquiredPackageVersion previouslyAcquiredPackageVersion,
        CompressionType compressionType,
        ScriptCollection scriptCollection,
        string packageFilename,
        ITaskLog taskLog,
        string? actionId,
        ExecutionsDeploymentTarget? deploymentTarget)
    {
        var machine = Worker ?? (ExecutionsMachine?)deploymentTarget;

        if (machine?.Endpoint is ExecutionsKubernetesTentacleEndpoint)
        {
            return new StartKubernetesPackageInstallationScriptSideEffect(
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
                previouslyAcquiredPackageVersion);
        }
        else
        {
            return new StartPackageInstallationScriptSideEffect(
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
                previouslyAcquiredPackageVersion);
        }
    }

    /// <summary>
    /// The first start outcome wins through StartScriptAttemptCompleted. Output is processed before
    /// branching, then one of three paths is taken: a completed process goes to ScriptHasCompleted,
    /// a cancelling execution gets a cancel side effect, and otherwise an immediate status check is
    /// issued.
    /// </summary>
    public IEnumerable<IMessage> Handle(
        ScriptStartedServiceBusEventV2 scriptStartedEvent,
        ITaskLog taskLog,
        CalamariExecutionProps calamariExecutionProps,
        IExecutionCancellation executionCancellation)
    {
        // A duplicate started event, or one arriving after the failed event or the timeout
        // verification, yields no messages and leaves state unchanged.
        if (StartScriptAttemptCompleted)
        {
            return Array.Empty<IMessage>();
        }
        StartScriptAttemptCompleted = true;

        // Runs before the branch so that the exit code, result message and artifacts are recorded
        // before ScriptHasCompleted inspects CollectedArtifacts.
        var messages = ProcessScriptStatus(calamariExecutionProps, scriptStartedEvent.ProcessState, scriptStartedEvent.Output.ScriptOutput,
            scriptStartedEvent.ExitCode, taskLog);

        var correlationId = taskLog.CorrelationId.ToCorrelationId();

        if (scriptStartedEvent.ProcessState == ProcessState.Complete)
        {
            messages.AddRange(ScriptHasCompleted(scriptStartedEvent.ActionId, scriptStartedEvent.DeploymentTargetOnBehalfOf, correlationId,
                scriptStartedEvent.ContextForNextCommand, executionCancellation));
            return messages;
        }

        if (executionCancellation.IsExecutionCancelling())
        {
            messages.Add(StartCancellation(scriptStartedEvent.ActionId, scriptStartedEvent.DeploymentTargetOnBehalfOf, correlationId,
                scriptStartedEvent.ContextForNextCommand));
            return messages;
        }

        // The first status check is sent without delay and leaves StatusCheckIteration unchanged,
        // so the first delayed re-check still uses GetDelayFor(0).
        messages.Add(new CheckScriptStatusSideEffect(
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
            correlationId,
            scriptStartedEvent.ContextForNextCommand)
        );
        return messages;
    }

    /// <summary>
    /// Records the mapped error, which makes the run complete and failed, unless a start outcome
    /// has already been accepted.
    /// </summary>
    public void Handle(ScriptStartingFailedServiceBusEvent scriptStartingFailedEvent)
    {
        if (StartScriptAttemptCompleted)
        {
            return;
        }

        StartScriptAttemptCompleted = true;
        FailScriptExecution(scriptStartingFailedEvent.Error.Map());
    }

    public void Handle(VerifyStartScriptAtMostOnceWasSuccessfulCommand verifyStartScriptAtMostOnceWasSuccessfulCommand)
    {
        // Filter out messages that belong to other ScriptExecutions (should never really be possible)
        if (verifyStartScriptAtMostOnceWasSuccessfulCommand.ScriptExecutionId != Id)
            return;

        // If the started event arrived before the timeout, this late verification returns here and
        // the running script is left alone.
        if (StartScriptAttemptCompleted)
        {
            return;
        }

        StartScriptAttemptCompleted = true;
        // A general error DTO is built and then mapped back to the domain error type that
        // FailScriptExecution expects.
        var startScriptError = KnownExecutionErrorDtoMapper.FromGeneralError("Script starting timed out");
        FailScriptExecution(startScriptError.Map());
    }

    /// <summary>
    /// Unlike the start handlers there is no latch here: the run fails, and an abandonment event is
    /// published carrying the command context of the check that failed.
    /// </summary>
    public IEnumerable<IMessage> Handle(ScriptStatusCheckFailedServiceBusEvent scriptStatusCheckFailedEvent)
    {
        FailScriptExecution(scriptStatusCheckFailedEvent.Error.Map());
        return new IMessage[]
        {
            new TentacleScriptAbandonedEvent(
                Id,
                ProcessExecutionId,
                MachineId,
                MapFromExecutionsWorkerToWorkerDto.Map(Worker),
                scriptStatusCheckFailedEvent.CommandContextUsedInFailedCommand)
        };
    }

    /// <summary>
    /// Only records the error; no follow-up messages are produced.
    /// </summary>
    public void Handle(ScriptCompletionFailedServiceBusEvent scriptCompletionFailedEvent)
    {
        FailScriptExecution(scriptCompletionFailedEvent.Error.Map());
    }

    /// <summary>
    /// Only records the error; no further cancel attempts are scheduled.
    /// </summary>
    public void Handle(ScriptCancellationFailedServiceBusEvent scriptCancellationFailedEvent)
    {
        FailScriptExecution(scriptCancellationFailedEvent.Error.Map());
    }

    /// <summary>
    /// Same three-way branch as the started handler, but without the start latch, and the next
    /// check is delayed. For example, with StatusCheckIteration at 2 the delay is GetDelayFor(2)
    /// and the counter becomes 3 for the following check.
    /// </summary>
    public IEnumerable<IMessage> Handle(
        ScriptStatusCheckedServiceBusEventV2 scriptStatusCheckResponse,
        CalamariExecutionProps calamariExecutionProps,
        ITaskLog taskLog,
        IExecutionCancellation executionCancellation)
    {
        var messages =
            ProcessScriptStatus(calamariExecutionProps, scriptStatusCheckResponse.ProcessState, scriptStatusCheckResponse.Output.ScriptOutput,
                scriptStatusCheckResponse.ExitCode, taskLog);

        var correlationId = taskLog.CorrelationId.ToCorrelationId();

        if (scriptStatusCheckResponse.ProcessState == ProcessState.Complete)
        {
            messages.AddRange(ScriptHasCompleted(scriptStatusCheckResponse.ActionId, scriptStatusCheckResponse.DeploymentTargetOnBehalfOf, correlationId,
                scriptStatusCheckResponse.ContextForNextCommand, executionCancellation));
            return messages;
        }

        if (executionCancellation.IsExecutionCancelling())
        {
            messages.Add(StartCancellation(scriptStatusCheckResponse.ActionId, scriptStatusCheckResponse.DeploymentTargetOnBehalfOf, correlationId,
                scriptStatusCheckResponse.ContextForNextCommand));
            return messages;
        }

        // The post-increment passes the current value and then advances the counter, so successive
        // checks request delays 0, 1, 2, and so on.
        var delay = DelayedDeliveryProvider.GetDelayFor(StatusCheckIteration++);
        var delayedCheckScriptSideEffect = new DelayedSideEffect(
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
                correlationId,
                scriptStatusCheckResponse.ContextForNextCommand),
            delay
        );
        messages.Add(delayedCheckScriptSideEffect);

        return messages;
    }

    /// <summary>
    /// Artifact collection is the step between completion and cleanup, so a successful collection
    /// proceeds straight to CompleteScript.
    /// </summary>
    public IEnumerable<IMessage> Handle(
        ArtifactsCollectedServiceBusEvent artifactsCollected,
        CalamariExecutionProps calamariExecutionProps,
        ITaskLog taskLog
    )
    {
        var correlationId = taskLog.CorrelationId.ToCorrelationId();

        return CompleteScript(
            artifactsCollected.ActionId,
            artifactsCollected.DeploymentTargetOnBehalfOf,
            correlationId,
            artifactsCollected.ContextForNextCommand
        );
    }

    /// <summary>
    /// A collection failure does not fail the run: it only writes a warning, and cleanup and
    /// completion still follow.
    /// </summary>
    public IEnumerable<IMessage> Handle(ArtifactsCollectionFailedServiceBusEvent artifactsCollectionFailed,
        CalamariExecutionProps calamariExecutionProps, ITaskLog taskLog)
    {
        var correlationId = taskLog.CorrelationId.ToCorrelationId();

        taskLog.Warn("An error occurred while collecting artifacts: " + artifactsCollectionFailed.Error.Message);

        return CompleteScript(
            artifactsCollectionFailed.ActionId,
            artifactsCollectionFailed.DeploymentTargetOnBehalfOf,
            correlationId,
            artifactsCollectionFailed.ContextForNextCommand
        );
    }

    /// <summary>
    /// Output is processed first; if the process has finished, the run moves directly to cleanup
    /// without collecting artifacts, and otherwise the cancel request is re-sent after a delay.
    /// </summary>
    public IEnumerable<IMessage> Handle(
        CalamariExecutionProps calamariExecutionProps,
        ScriptCancellationAttemptedServiceBusEventV2 scriptCancellationAttemptedEvent,
        ITaskLog taskLog)
    {
        var messages = ProcessScriptStatus(calamariExecutionProps, scriptCancellationAttemptedEvent.ProcessState, scriptCancellationAttemptedEvent.Output.ScriptOutput,
            scriptCancellationAttemptedEvent.ExitCode, taskLog);

        var correlationId = taskLog.CorrelationId.ToCorrelationId();

        if (scriptCancellationAttemptedEvent.ProcessState == ProcessState.Complete)
        {
            messages.AddRange(CompleteScript(scriptCancellationAttemptedEvent.ActionId, scriptCancellationAttemptedEvent.DeploymentTargetOnBehalfOf, correlationId,
                scriptCancellationAttemptedEvent.ContextForNextCommand));
            return messages;
        }

        // Continue checking until we're cancelled
        var delay = DelayedDeliveryProvider.GetDelayFor(StatusCheckIteration++);
        // StartCancellation reset the counter, so the first cancel retry uses GetDelayFor(0) no
        // matter how many status checks came before it.
        var delayedSideEffect = new DelayedSideEffect(
            CreateCancelScriptSideEffect(scriptCancellationAttemptedEvent.ActionId, scriptCancellationAttemptedEvent.DeploymentTargetOnBehalfOf,
                correlationId, scriptCancellationAttemptedEvent.ContextForNextCommand),
            delay
        );
        messages.Add(delayedSideEffect);

        return messages;
    }

    /// <summary>
    /// Marks the run complete; if the execution is cancelling, it also records a cancelled error so
    /// HasSucceeded becomes false.
    /// </summary>
    public void Handle(ScriptCompletedServiceBusEvent scriptCompletedServiceBusEvent, CalamariExecutionProps calamariExecutionProps,
        IExecutionCancellation executionCancellation)
    {
        IsComplete = true;
        if (executionCancellation.IsExecutionCancelling())
        {
            FailScriptExecution(KnownExecutionError.CreateCancelledError());
        }
    }

    /// <summary>
    /// The timeout fails the run only while the feature toggle is enabled; otherwise the event
    /// leaves the state unchanged.
    /// </summary>
    public async Task HandleAsync(ProcessExecutionTimedOutServiceBusEvent processExecutionTimedOutEvent,
        CalamariExecutionProps calamariExecutionProps, IExecutionCancellation executionCancellation)
    {
        if (await calamariExecutionProps.ExecutionFeatureToggles.TerminateUnresponsiveProcessExecutionsFeatureToggle.IsEnabled(
                executionCancellation.OperationCancellationToken))
        {
            FailScriptExecution(UnresponsiveProcessExecutionError.From(processExecutionTimedOutEvent));
        }
    }

    /// <summary>
    /// Requires both IsComplete and an ExitCode, so a run that FailScriptExecution finished before
    /// any Complete response was processed throws here. The lists are copied with ToList before
    /// being passed on.
    /// </summary>
    public ScriptResult GetScriptResult()
    {
        if (!IsComplete)
        {
            throw new InvalidOperationException("We shouldn't get script result before the script execution is completed");
        }

        var outputCollection = new OutputVariableCollection();
        foreach (var o in OutputVariables)
        {
            // Output variables are keyed by name, so when two entries share a name the one added
            // later is assigned last.
            outputCollection[o.Name] = o;
        }

        return ScriptResult.FromScriptExecution(
            GetExitCodeOrThrow(),
            CollectedArtifacts.ToList(),
            ScriptOutputActions.ToList(),
            outputCollection,
            ServiceMessages.ToList(),
            ResultMessage);
    }

    /// <summary>
    /// Builds a filter over the shared ScriptOutputFilterState and feeds it this response's output;
    /// on completion it finalises the filter and records the result message and exit code. The
    /// parsed items are appended to the accumulated lists, and the method returns any messages the
    /// data logger produced plus the published events.
    /// </summary>
    List<IMessage> ProcessScriptStatus(
        CalamariExecutionProps calamariExecutionProps,
        ProcessState processState,
        IEnumerable<ProcessOutput> scriptOutput,
        int exitCode,
        ITaskLog taskLog)
    {
        var messages = new List<IMessage>();

        // The logger writes into the same list this method returns, so messages it produces during
        // filtering come before the events appended at the end.
        var calamariDataLogger = new SideEffectCalamariDataLogger(messages);
        var publisher = CreateServiceMessagesPublisher(calamariExecutionProps);
        // Without a publisher no action handler is installed, and the filter gets null for it.
        var scriptOutputFilter = new ScriptOutputFilter(
            taskLog,
            calamariDataLogger,
            publisher == null ? null : new ScriptOutputActionHandler(publisher.Publish),
            ScriptOutputFilterState);

        scriptOutputFilter.Write(scriptOutput);

        // The exitCode argument is ignored for running states; for example, a Running status
        // carrying 0 does not set ExitCode.
        if (processState == ProcessState.Complete)
        {
            scriptOutputFilter.Finish();
            ResultMessage = scriptOutputFilter.ResultMessage;
            ExitCode = exitCode;
        }

        // Appends only what this response produced; earlier responses' items are already in the
        // lists.
        ServiceMessages.AddRange(scriptOutputFilter.ServiceMessages);
        OutputVariables.AddRange(scriptOutputFilter.OutputVariables.Values);
        CollectedArtifacts.AddRange(scriptOutputFilter.Artifacts);
        ScriptOutputActions.AddRange(scriptOutputFilter.Actions);

        messages.AddRange(CreateEventsFromProcessingScriptStatus(calamariExecutionProps, scriptOutputFilter.Actions, publisher));

        return messages;
    }

    /// <summary>
    /// Returns null when no ServiceMessageProps are configured, which disables both the action
    /// handler and the publisher's extra events.
    /// </summary>
    static ResilientServiceMessagesPublisher? CreateServiceMessagesPublisher(CalamariExecutionProps calamariExecutionProps)
    {
        if (calamariExecutionProps.ServiceMessageProps == null)
        {
            return null;
        }
        return new ResilientServiceMessagesPublisher(calamariExecutionProps.ServiceMessageProps.ServiceMessageConverterProvider);
    }

    /// <summary>
    /// The list always starts with a ServiceMessagesPublishedEvent, even when the action list is
    /// empty; the publisher's events follow, or nothing when the publisher is null.
    /// </summary>
    static IEnumerable<IEvent> CreateEventsFromProcessingScriptStatus(
        CalamariExecutionProps calamariExecutionProps,
        List<ScriptOutputAction> serviceMessageActions,
        ResilientServiceMessagesPublisher? serviceMessagePublisher) =>
        [
            new ServiceMessagesPublishedEvent { ServiceMessageActions = serviceMessageActions },
            ..serviceMessagePublisher?.CreateEventsFromProcessingScriptStatus(calamariExecutionProps) ?? []
        ];

    /// <summary>
    /// Sets both flags together and replaces any earlier Error; ExitCode is left as it is.
    /// </summary>
    private void FailScriptExecution(KnownExecutionError knownExecutionError)
    {
        IsComplete = true;
        Error = knownExecutionError;
    }

    /// <summary>
    /// Called from GetScriptResult to turn the nullable exit code into a value or an exception.
    /// </summary>
    int GetExitCodeOrThrow()
    {
        if (!ExitCode.HasValue)
        {
            throw new InvalidOperationException("This should not happen. We should always have exit code");
        }

        return ExitCode.Value;
    }

    ISideEffect StartCancellation(string? actionId, MachineId? deploymentTarget, CorrelationId? taskLogCorrelationId, CommandContextDto? contextForNextCommand)
    {
        // Resetting the counter here gives cancellation polling its own delay sequence, separate
        // from the status checks before it.
        StatusCheckIteration = 0;

        return CreateCancelScriptSideEffect(actionId, deploymentTarget, taskLogCorrelationId, contextForNextCommand);
    }

    CancelScriptSideEffect CreateCancelScriptSideEffect(string? actionId, MachineId? deploymentTarget, CorrelationId? taskLogCorrelationId, CommandContextDto? contextForNextCommand)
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
    /// A cancelling execution, or one with no collected artifacts, goes straight to cleanup.
    /// Otherwise artifact collection is requested first, and its success or failure event later
    /// calls CompleteScript, so IsComplete stays false until then on that path.
    /// </summary>
    IMessage[] ScriptHasCompleted(
        string? actionId,
        MachineId? deploymentTarget,
        CorrelationId? taskLogCorrelationId,
        CommandContextDto? contextForNextCommand,
        IExecutionCancellation executionCancellation)
    {
        if (executionCancellation.IsExecutionCancelling())
        {
            return CompleteScript(actionId, deploymentTarget, taskLogCorrelationId, contextForNextCommand);
        }

        if (CollectedArtifacts.Count == 0)
        {
            return CompleteScript(actionId, deploymentTarget, taskLogCorrelationId, contextForNextCommand);
        }

        var output = new CollectArtifactsSideEffect(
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
            CollectedArtifacts.Select(MapFromCollectedArtifactToCollectedArtifactDto.Map).ToList());
        return [output];
    }

    IMessage[] CompleteScript(
        string? actionId,
        MachineId? deploymentTarget,
        CorrelationId? taskLogCorrelationId,
        CommandContextDto? contextForNextCommand)
    {
        // CompleteScript is the single place where cleanup is requested, used by
        // ScriptHasCompleted, both artifact handlers and the cancellation handler.
        var output = new CleanUpTentacleWorkspaceSideEffect(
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
        // Set after the side effect is built; the ScriptCompleted handler sets it again when the
        // cleanup finishes.
        IsComplete = true;
        return [output];
    }

    /// <summary>
    /// Dynamic workers are always treated as supporting idempotent starts. Otherwise the version
    /// decides: for example, 7.0.0 returns false and 7.0.1 returns true, and 0.0.0-local is
    /// accepted by the equality test.
    /// </summary>
    bool MachineSupportsIdempotentScriptStarting(ExecutionsMachine machine)
    {
        if (machine is ExecutionsWorker worker && worker.IsDynamicWorker)
        {
            return true;
        }

        return machine?.Version == LocalDevTentacleVersion ||
               machine?.Version >= MinimumTentacleVersionWithIdempotentScriptStarting;
    }

    /// <summary>
    /// Reads the timeout from the script execution configuration in the process's static data.
    /// </summary>
    TimeSpan GetScriptStartingTimeout(CalamariExecutionProps calamariExecutionProps)
    {
        return calamariExecutionProps.ProcessStaticData.ScriptExecutionConfiguration.GetScriptStartingTimeout();
    }
}

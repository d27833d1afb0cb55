/*
 * Drives one Calamari run on one machine as a chain of script executions: an optional precheck,
 * the tool execution itself and, when that run reports missing deployment tools, a package check
 * and install for each tool followed by a rerun. Start launches the first script. Handle passes
 * each later message to the current ScriptExecution and, once that script finishes, routes by the
 * HasPassedPrecheck, RunningPackageCheckFragment and RunningToolInstallation flags to the matching
 * completion method, which either starts the next script or ends the run. State kept between calls
 * includes the current script, the queue of required tool flavour ids, two attempt counters, and
 * the platform and bootstrapper generator name recorded by the tool execution step.
 */
using System.Diagnostics;
using NServiceBus;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Deprecations.AzureCloudServiceDeprecation;
using Octopus.Data.Model;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Executions.ScriptExecutions;
using CalvaDor.ExecutionsV2.Model.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.ExecutionsV2;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ToolExtraction;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Tasks;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using Octopus.Tentacle.Contracts;
using ExecutionOutcome = CalvaDor.ExecutionsV2.Model.Executions.ExecutionOutcome;

namespace CalvaDor.ExecutionsV2.Model.CalamariExecutions;

/// <summary>
/// Aggregate for one Calamari run on one machine. It is a state machine advanced by Start and then
/// by repeated Handle calls, and the completion and error state it exposes combines its own Error
/// with that of the current script.
/// </summary>
[DebuggerDisplay("HasCompleted: {HasCompleted}, HasSucceeded: {HasSucceeded}")]
public class CalamariExecution
{
    /// <summary>
    /// Queue of tool flavour ids reported as required by the last tool execution run. The head,
    /// index zero, is the tool currently being checked or installed; AttemptNextToolInstallation
    /// removes it once it is handled.
    /// </summary>
    public List<string> ToolFlavourIdsRequired { get; private set; } = new();

    /// <summary>
    /// Private so that new runs go through Create, which supplies the fresh id, a false completion
    /// state and zero install attempts.
    /// </summary>
    private CalamariExecution(
        CalamariExecutionId id,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        MachineExecutionId machineExecutionId,
        ActionExecutionId actionExecutionId,
        MachineId machineId,
        ExecutionsWorker worker,
        CorrelationId serverTaskCorrelationId,
        CalamariExecutionParameters calamariExecutionParameters,
        bool hasCompleted,
        bool hasPassedPrecheck,
        int toolInstallationAttempts,
        CorrelationId logCorrelationId,
        TaskLogStateId childTaskLogStateId)
    {
        Id = id;
        ProcessExecutionId = processExecutionId;
        StepExecutionId = stepExecutionId;
        MachineExecutionId = machineExecutionId;
        ActionExecutionId = actionExecutionId;
        MachineId = machineId;
        Worker = worker;
        ServerTaskCorrelationId = serverTaskCorrelationId;
        CalamariExecutionParameters = calamariExecutionParameters;
        HasCompleted = hasCompleted;
        HasPassedPrecheck = hasPassedPrecheck;
        ToolInstallationAttempts = toolInstallationAttempts;
        LogCorrelationId = logCorrelationId;
        ChildTaskLogStateId = childTaskLogStateId;
    }

    public CalamariExecutionId Id { get; private set; }
    public ProcessExecutionId ProcessExecutionId { get; private set; }
    public StepExecutionId StepExecutionId { get; private set; }
    public MachineExecutionId MachineExecutionId { get; private set; }
    public ActionExecutionId ActionExecutionId { get; private set; }
    public MachineId MachineId { get; private set; }
    /// <summary>
    /// Null unless the machine given to Create is an ExecutionsWorker; when set, it takes priority
    /// over the deployment target for prechecks and bootstrapper generators.
    /// </summary>
    public ExecutionsWorker Worker { get; }
    public CorrelationId ServerTaskCorrelationId { get; private set; }
    public CalamariExecutionParameters CalamariExecutionParameters { get; private set; }
    public bool HasCompleted { get; private set; }
    /// <summary>
    /// True only after completion when neither the current script nor this object recorded an
    /// error.
    /// </summary>
    public bool HasSucceeded => HasCompleted && !HasFailed;
    /// <summary>
    /// Checks the script held right now, so a failure in an earlier phase counts only through
    /// Error, which FailCalamariExecution sets.
    /// </summary>
    public bool HasFailed => HasCompleted && ((CurrentScriptExecution?.HasFailed ?? false) || Error != null);
    /// <summary>
    /// Once true, finished scripts are no longer routed to the precheck completion path;
    /// ProgressToToolScriptExecution also sets it.
    /// </summary>
    public bool HasPassedPrecheck { get; private set; }
    /// <summary>
    /// Marks that the current script is a tool package install, so its completion goes to
    /// OnToolInstallationScriptCompletion.
    /// </summary>
    public bool RunningToolInstallation { get; private set; }
    /// <summary>
    /// Marks that the current script is a package check fragment. It is tested before
    /// RunningToolInstallation in OnScriptCompletion.
    /// </summary>
    public bool RunningPackageCheckFragment { get; private set; }
    /// <summary>
    /// Counts install runs for the tool at the head of the queue. StartToolPackageInstallation
    /// increments it, and a successful install resets it to zero.
    /// </summary>
    public int ToolInstallationAttempts { get; private set; }
    /// <summary>
    /// Counts tool execution runs. ProgressToToolScriptExecution increments it, and
    /// AttemptNextToolInstallation allows another rerun only while it is below three.
    /// </summary>
    public int ToolExecutionAttempts { get; private set; }

    /// <summary>
    /// Replaced by a new instance each time a phase starts, so it only ever reflects the latest
    /// script.
    /// </summary>
    public ScriptExecution? CurrentScriptExecution { get; private set; }
    /// <summary>
    /// Filled either from a stored machine precheck in IsPrecheckRequired or from the precheck
    /// script's service messages, and required before tool execution can build its arguments.
    /// </summary>
    public ExecutionTargetDetails? ExecutionTargetDetails { get; private set; }
    /// <summary>
    /// Set from the built run-on-target arguments and read back by the tool install paths through
    /// GetPlatformOrThrow.
    /// </summary>
    public string? Platform { get; private set; }

    /// <summary>
    /// Name of the bootstrapper generator chosen during tool execution; later phases pick the
    /// generator with the same name from a fresh list.
    /// </summary>
    public string? BootstrapperScriptGeneratorName { get; private set; }

    public byte[]? DataVersion { get; private set; }
    public CorrelationId LogCorrelationId { get; private set; }
    public TaskLogStateId ChildTaskLogStateId { get; private set; }
    public KnownExecutionError? Error { get; private set; }

    /// <summary>
    /// Prefers the error recorded on this object and falls back to the current script's error,
    /// which may also be null.
    /// </summary>
    public KnownExecutionError? GetError()
    {
        if (Error is not null)
        {
            return Error;
        }

        return CurrentScriptExecution?.Error;
    }

    /// <summary>
    /// Creates a run that has not yet started. Its id comes from a sequential GUID generator, and a
    /// fresh TaskLogStateId is created for the child log context.
    /// </summary>
    public static CalamariExecution Create(
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        MachineExecutionId machineExecutionId,
        ActionExecutionId actionExecutionId,
        ExecutionsMachine machine,
        CorrelationId serverTaskCorrelationId,
        CalamariExecutionParameters calamariExecutionParameters,
        CorrelationId taskLogCorrelationId)
    {
        return new CalamariExecution(
            SequentialGuidValueGenerator.SingleString().ToCalamariExecutionId(),
            processExecutionId,
            stepExecutionId,
            machineExecutionId,
            actionExecutionId,
            machine.Id.ToMachineId(),
            machine as ExecutionsWorker,
            serverTaskCorrelationId,
            calamariExecutionParameters,
            hasCompleted: false,
            hasPassedPrecheck: false,
            toolInstallationAttempts: 0,
            taskLogCorrelationId,
            new TaskLogStateId());
    }

    /// <summary>
    /// Begins the run. When a precheck is needed and generators supply precheck scripts, those
    /// scripts are started and later completed through Handle; otherwise the precheck is skipped
    /// and tool execution starts at once.
    /// </summary>
    public async Task<ExecutionOutcome> Start(
        CalamariExecutionProps calamariExecutionProps,
        string actionId,
        ExecutionsDeploymentTarget deploymentTarget,
        CancellationToken cancellationToken)
    {
        var taskLog = calamariExecutionProps.TaskLogFactory.Create(LogCorrelationId);
        // Opens the child log context under ChildTaskLogStateId together with the extra variables'
        // sensitive values; later methods fetch the same context through GetChildContext with the
        // same ids.
        var childTaskLog = taskLog.ChildContext(ChildTaskLogStateId, CalamariExecutionParameters.ExtraVariables.GetSensitiveValues());

        // May fill ExecutionTargetDetails from a stored machine precheck as a side effect when it
        // returns false.
        var precheckRequired = await IsPrecheckRequired(deploymentTarget, calamariExecutionProps.ExecutionFeatureToggles.SkipPrecheckScriptIfPossibleFeatureToggle, cancellationToken);
        // A precheck script execution is created even when it will not run;
        // ProgressToToolScriptExecution replaces it in that case.
        CurrentScriptExecution = CreateScriptExecution(CalamariExecutionPhase.Precheck, deploymentTarget);
        // Toggles are resolved here, asynchronously and once, so that the synchronous phase
        // methods below can read their values.
        var resolvedToggles = await ResolvedToggles.Resolve(calamariExecutionProps.ExecutionFeatureToggles, cancellationToken);
        var preCheckScripts = precheckRequired
            ? GetPreCheckScripts(deploymentTarget, calamariExecutionProps, CurrentScriptExecution.Id, resolvedToggles)
            : new ScriptCollection();
        if (preCheckScripts.Any())
        {
            return CurrentScriptExecution.Start(
                GetScriptExecutionProps(calamariExecutionProps),
                preCheckScripts,
                Array.Empty<ScriptFileWithContent>(),
                Array.Empty<string>(),
                ScriptIsolationLevel.NoIsolation,
                actionId,
                deploymentTarget,
                LogCorrelationId,
                true);
        }

        // Skipping the precheck counts as passing it, so completion routing goes straight to the
        // later phases.
        HasPassedPrecheck = true;
        return ProgressToToolScriptExecution(calamariExecutionProps, taskLog, childTaskLog, actionId, deploymentTarget, resolvedToggles);
    }

    /// <summary>
    /// Feeds one incoming message to the current script. While the script is still running the
    /// outcome passes straight through; when it ends, the next phase is chosen and both outcomes
    /// are merged.
    /// </summary>
    public async Task<ExecutionOutcome> Handle(CalamariExecutionProps calamariExecutionProps, IMessage message, string actionId, ExecutionsDeploymentTarget deploymentTarget, IExecutionCancellation executionCancellation)
    {
        // Nothing has started yet, so the run is reported as still executing and the message is
        // not handled.
        if (CurrentScriptExecution is null)
        {
            return ExecutionOutcome.Executing();
        }

        var scriptExecutionProps = GetScriptExecutionProps(calamariExecutionProps);

        var handleOutcome = await CurrentScriptExecution
            .Handle(scriptExecutionProps, message, executionCancellation);

        // A script-level error ends the whole run, and its error is copied onto this object so
        // HasFailed holds even after the script is replaced.
        if (handleOutcome.HasError)
        {
            FailCalamariExecution(CurrentScriptExecution.Error!);
            return handleOutcome;
        }

        if (handleOutcome.Status == ExecutionStatus.Executing)
        {
            return handleOutcome;
        }

        var resolvedToggles = await ResolvedToggles.Resolve(calamariExecutionProps.ExecutionFeatureToggles, executionCancellation.OperationCancellationToken);
        // Finishing one script usually starts the next one here, so the aggregated outcome can
        // carry both the end of one phase and the start of another.
        var scriptCompletedOutcome = OnScriptCompletion(calamariExecutionProps, actionId, deploymentTarget, executionCancellation, resolvedToggles);
        scriptExecutionProps.TaskLog.Flush();

        return ExecutionOutcome.Aggregate(handleOutcome, scriptCompletedOutcome);
    }

    /// <summary>
    /// Chooses what follows a finished script. Cancellation wins over everything; then the flags
    /// are tested in a fixed order: precheck, package check fragment, tool install, and tool
    /// execution as the default.
    /// </summary>
    private ExecutionOutcome OnScriptCompletion(CalamariExecutionProps calamariExecutionProps, string actionId, ExecutionsDeploymentTarget deploymentTarget, IExecutionCancellation executionCancellation, ResolvedToggles featureToggles)
    {
        var taskLog = calamariExecutionProps.TaskLogFactory.Create(LogCorrelationId);
        var childTaskLog = calamariExecutionProps.TaskLogFactory.GetChildContext(LogCorrelationId, ChildTaskLogStateId);

        if (executionCancellation.IsExecutionCancelling())
        {
            // A cancelled run is marked complete without an Error, so HasFailed depends only on
            // the current script.
            HasCompleted = true;
            return ExecutionOutcome.ExecutionCancelled();
        }

        if (!HasPassedPrecheck)
        {
            return OnPrecheckScriptCompletion(calamariExecutionProps, taskLog, childTaskLog, actionId, deploymentTarget, featureToggles);
        }

        if (RunningPackageCheckFragment)
        {
            return OnPackageCheckFragmentScriptCompletion(calamariExecutionProps, taskLog, childTaskLog, actionId, deploymentTarget, featureToggles);
        }

        if (RunningToolInstallation)
        {
            return OnToolInstallationScriptCompletion(calamariExecutionProps, taskLog, childTaskLog, actionId, deploymentTarget, featureToggles);
        }

        return OnToolExecutionScriptCompletion(calamariExecutionProps, childTaskLog, actionId, deploymentTarget, featureToggles);
    }

    /// <summary>
    /// Builds the props a ScriptExecution needs, passing the child log context so each phase writes
    /// into the same nested log.
    /// </summary>
    private ScriptExecutionProps GetScriptExecutionProps(
        CalamariExecutionProps calamariExecutionProps)
    {
        var taskLog = calamariExecutionProps.TaskLogFactory.Create(LogCorrelationId);
        var childTaskLog = calamariExecutionProps.TaskLogFactory.GetChildContext(LogCorrelationId, ChildTaskLogStateId);

        return new ScriptExecutionProps(
            calamariExecutionProps.ProcessStaticData,
            calamariExecutionProps.OctopusInstanceEnvironment,
            calamariExecutionProps.ServiceMessageProps,
            calamariExecutionProps.ExecutionFeatureToggles,
            childTaskLog);
    }

    /// <summary>
    /// Turns an unsuccessful script result into a general error, using a default message when the
    /// result carries none; returns null on success.
    /// </summary>
    private KnownExecutionError? GetErrorFromUnsuccessfulScriptExecution()
    {
        var result = GetCurrentScriptExecutionOrThrow().GetScriptResult();
        if (!result.WasUnsuccessful)
        {
            return null;
        }

        return KnownExecutionError.CreateGeneralError(result.ResultMessage ?? "Script execution failed");
    }

    /// <summary>
    /// After a successful precheck, the precheck script's service messages are parsed into
    /// ExecutionTargetDetails, which tool execution then requires.
    /// </summary>
    private ExecutionOutcome OnPrecheckScriptCompletion(
        CalamariExecutionProps calamariExecutionProps,
        ITaskLog taskLog,
        IChildContextTaskLog childTaskLog,
        string actionId,
        ExecutionsDeploymentTarget deploymentTarget,
        ResolvedToggles featureToggles)
    {
        var knownExecutionError = GetErrorFromUnsuccessfulScriptExecution();
        if (knownExecutionError is not null)
        {
            FailCalamariExecution(knownExecutionError);
            return ExecutionOutcome.Failed(knownExecutionError);
        }

        var serviceMessageProcessor = new PrecheckServiceMessageProcessor();
        ExecutionTargetDetails = serviceMessageProcessor.Process(GetCurrentScriptExecutionOrThrow().ServiceMessages, childTaskLog);
        return ProgressToToolScriptExecution(calamariExecutionProps, taskLog, childTaskLog, actionId, deploymentTarget, featureToggles);
    }

    /// <summary>
    /// The package check fragment reports whether the head tool still has to be extracted. Without
    /// a deployment-tool-required message the tool counts as present and the queue moves on; with
    /// one, an install is started.
    /// </summary>
    private ExecutionOutcome OnPackageCheckFragmentScriptCompletion(
        CalamariExecutionProps calamariExecutionProps,
        ITaskLog taskLog,
        IChildContextTaskLog childTaskLog,
        string actionId,
        ExecutionsDeploymentTarget deploymentTarget,
        ResolvedToggles featureToggles)
    {
        var serviceMessages = GetCurrentScriptExecutionOrThrow().ServiceMessages;
        // In this branch the script result is not inspected before moving to the next tool.
        if (serviceMessages.DoesNotContainDeploymentToolRequiredMessage())
        {
            return AttemptNextToolInstallation(calamariExecutionProps, taskLog, childTaskLog, actionId, deploymentTarget, featureToggles);
        }

        var knownExecutionError = ProcessScriptResult();
        if (knownExecutionError is not null)
        {
            FailCalamariExecution(knownExecutionError);
            return ExecutionOutcome.Failed(knownExecutionError);
        }

        return StartToolPackageInstallation(calamariExecutionProps, childTaskLog, actionId, deploymentTarget, featureToggles);
    }

    /// <summary>
    /// Guards the phase handlers, which all assume a script has been started.
    /// </summary>
    private ScriptExecution GetCurrentScriptExecutionOrThrow()
    {
        return CurrentScriptExecution ?? throw new InvalidExecutionStateException("Expected to have script execution");
    }

    /// <summary>
    /// Lets ImmediateExecutorSubController judge the result. Only cancellation, timeout and
    /// activity-failed exceptions become a returned error; any other exception propagates to the
    /// caller.
    /// </summary>
    private KnownExecutionError? ProcessScriptResult()
    {
        var result = GetCurrentScriptExecutionOrThrow().GetScriptResult();
        try
        {
            ImmediateExecutorSubController.ProcessScriptResult(result);
        }
        catch (Exception e) when (
            e is OperationCanceledException
            or TimeoutException
            or ActivityFailedException)
        {
            return KnownExecutionError.Create(e);
        }


        return null;
    }

    /// <summary>
    /// Retries a failed install while ToolInstallationAttempts is three or less. Because each retry
    /// increments the counter first, a tool gets at most four install runs: 1, 2, 3 and then 4,
    /// after which the failure goes through ProcessScriptResult.
    /// </summary>
    private ExecutionOutcome OnToolInstallationScriptCompletion(
        CalamariExecutionProps calamariExecutionProps,
        ITaskLog taskLog,
        IChildContextTaskLog childTaskLog,
        string actionId,
        ExecutionsDeploymentTarget deploymentTarget,
        ResolvedToggles featureToggles)
    {
        var processScriptResult = GetCurrentScriptExecutionOrThrow().GetScriptResult();

        var scriptSucceeded = !processScriptResult.WasUnsuccessful;

        if (scriptSucceeded is false && ToolInstallationAttempts <= 3)
        {
            return StartToolPackageInstallation(calamariExecutionProps, childTaskLog, actionId, deploymentTarget, featureToggles);
        }

        // Reached on success, or on failure once the retries are used up; a failure not turned
        // into an exception here falls through as if it had succeeded.
        var knownExecutionError = ProcessScriptResult();
        if (knownExecutionError is not null)
        {
            FailCalamariExecution(knownExecutionError);
            return ExecutionOutcome.Failed(knownExecutionError);
        }

        // Clears install state before the next tool so the retry budget restarts at zero for it.
        ToolInstallationAttempts = 0;
        RunningToolInstallation = false;

        return AttemptNextToolInstallation(calamariExecutionProps, taskLog, childTaskLog, actionId, deploymentTarget, featureToggles);
    }

    /// <summary>
    /// The tool execution run reports any deployment tools it lacks through service messages. If
    /// there are any, they replace the queue and the first one is checked; otherwise the run
    /// completes successfully.
    /// </summary>
    private ExecutionOutcome OnToolExecutionScriptCompletion(
        CalamariExecutionProps calamariExecutionProps,
        IChildContextTaskLog childTaskLog,
        string actionId,
        ExecutionsDeploymentTarget deploymentTarget,
        ResolvedToggles featureToggles)
    {
        var serviceMessages = GetCurrentScriptExecutionOrThrow().ServiceMessages;
        ToolFlavourIdsRequired = serviceMessages.GetRequiredDeploymentTools().Select(s => s.ToolFlavourId).ToList();
        if (ToolFlavourIdsRequired.Count != 0)
        {
            // The null-forgiving ExecutionTargetDetails relies on tool execution having already
            // required it through GetExecutionTargetDetailsOrThrow.
            return InstallNextTool(
                calamariExecutionProps,
                GetPlatformOrThrow(),
                CalamariExecutionParameters.CalamariFlavour,
                CalamariExecutionParameters.DeploymentToolIds,
                ExecutionTargetDetails!,
                CalamariExecutionParameters.CalamariPlatformConstraint,
                childTaskLog,
                actionId,
                deploymentTarget,
                featureToggles);
        }

        HasCompleted = true;
        return ExecutionOutcome.Complete();
    }

    /// <summary>
    /// Starts one install attempt for the head tool. The package is resolved again on every
    /// attempt, and a missing package fails the run with an error naming that tool.
    /// </summary>
    private ExecutionOutcome StartToolPackageInstallation(
        CalamariExecutionProps calamariExecutionProps,
        IChildContextTaskLog childTaskLog,
        string actionId,
        ExecutionsDeploymentTarget deploymentTarget,
        ResolvedToggles featureToggles)
    {
        // Incremented before resolving, so an attempt that fails to find a package still counts.
        ToolInstallationAttempts += 1;
        var (deploymentPackage, octoDiff, previouslyAcquiredPackageVersion) = GetNextToolPackageToInstall(
            calamariExecutionProps,
            GetPlatformOrThrow(),
            CalamariExecutionParameters.CalamariFlavour,
            CalamariExecutionParameters.DeploymentToolIds,
            ExecutionTargetDetails!,
            CalamariExecutionParameters.CalamariPlatformConstraint,
            childTaskLog);

        if (deploymentPackage is null)
        {
            var knownExecutionError = KnownExecutionError.Create(
                ImmediateExecutorSubController.GetExceptionForMissingToolPackage(ToolFlavourIdsRequired.First()));
            FailCalamariExecution(knownExecutionError);
            return ExecutionOutcome.Failed(knownExecutionError);
        }

        CurrentScriptExecution = CreateScriptExecution(CalamariExecutionPhase.ToolInstallation, deploymentTarget);

        // Picks the generator whose name was recorded during tool execution; First throws if none
        // in the fresh list matches.
        var bootstrapperScriptGenerator = GetBootstrapperScriptGenerators(
                deploymentTarget,
                calamariExecutionProps.ExecutionFeatureToggles.OctoDiffToolingFeatureToggle,
                CurrentScriptExecution.Id,
                featureToggles)
            .First(s => s.Name == GetBootstrapperScriptGeneratorNameOrThrow());

        var toolExtractionScripts = bootstrapperScriptGenerator.ToolExtractionStrategy.GetToolExtractionScripts(
            bootstrapperScriptGenerator,
            deploymentPackage,
            octoDiff,
            previouslyAcquiredPackageVersion);

        // The flags switch together so the completion of this script is routed to the install
        // handler rather than the package check handler.
        RunningToolInstallation = true;
        RunningPackageCheckFragment = false;

        return CurrentScriptExecution.StartPackageInstallation(
            GetScriptExecutionProps(calamariExecutionProps),
            deploymentPackage,
            null,
            bootstrapperScriptGenerator.ToolExtractionStrategy.ToolCompressionType,
            toolExtractionScripts.Scripts,
            toolExtractionScripts.PackageFilename,
            childTaskLog,
            actionId,
            deploymentTarget);
    }

    /// <summary>
    /// Drops the tool just handled, then checks the next queued tool. When the queue is empty, tool
    /// execution is rerun so it can pick up the new tools, up to three execution runs in total.
    /// </summary>
    private ExecutionOutcome AttemptNextToolInstallation(
        CalamariExecutionProps calamariExecutionProps,
        ITaskLog taskLog,
        IChildContextTaskLog childTaskLog,
        string actionId,
        ExecutionsDeploymentTarget deploymentTarget,
        ResolvedToggles featureToggles)
    {
        RemovePreviouslyInstalledToolId();

        if (ToolFlavourIdsRequired.Count != 0)
        {
            return InstallNextTool(
                calamariExecutionProps,
                GetPlatformOrThrow(),
                CalamariExecutionParameters.CalamariFlavour,
                CalamariExecutionParameters.DeploymentToolIds,
                ExecutionTargetDetails!,
                CalamariExecutionParameters.CalamariPlatformConstraint,
                childTaskLog,
                actionId,
                deploymentTarget,
                featureToggles);
        }

        // Example: the first run sets ToolExecutionAttempts to 1 and reruns make it 2 and then 3;
        // if the third run still reports missing tools, the count is no longer below three and the
        // run fails.
        if (ToolExecutionAttempts < 3)
        {
            var progressToToolScriptExecutionOutcome =
                ProgressToToolScriptExecution(calamariExecutionProps, taskLog, childTaskLog, actionId, deploymentTarget, featureToggles);

            if (progressToToolScriptExecutionOutcome.Messages.Any())
            {
                RunningPackageCheckFragment = false;
                RunningToolInstallation = false;
                ToolInstallationAttempts = 0;
            }

            return progressToToolScriptExecutionOutcome;
        }

        return FailCalamariExecutionForTooManyAttemptsToResolvePreconditions();
    }

    /// <summary>
    /// RemoveAt(0) throws on an empty list; callers reach this only after InstallNextTool was
    /// called with a non-empty queue.
    /// </summary>
    private void RemovePreviouslyInstalledToolId()
    {
        ToolFlavourIdsRequired.RemoveAt(0);
    }

    /// <summary>
    /// Resolves the package for the head tool only to confirm one exists, failing the run if not,
    /// and then starts the package check fragment for it.
    /// </summary>
    private ExecutionOutcome InstallNextTool(
        CalamariExecutionProps calamariExecutionProps,
        string toolsPlatform,
        CalamariFlavour calamariFlavour,
        IReadOnlyList<DeploymentToolId> deploymentToolIds,
        ExecutionTargetDetails executionTargetDetails,
        CalamariPlatformConstraint calamariPlatformConstraint,
        IChildContextTaskLog childTaskLog,
        string actionId,
        ExecutionsDeploymentTarget deploymentTarget,
        ResolvedToggles featureToggles)
    {
        var (deploymentPackage, _, _) = GetNextToolPackageToInstall(
            calamariExecutionProps,
            toolsPlatform,
            calamariFlavour,
            deploymentToolIds,
            executionTargetDetails,
            calamariPlatformConstraint,
            childTaskLog);

        if (deploymentPackage is null)
        {
            var knownExecutionError = KnownExecutionError.Create(
                ImmediateExecutorSubController.GetExceptionForMissingToolPackage(ToolFlavourIdsRequired.First()));
            FailCalamariExecution(knownExecutionError);
            return ExecutionOutcome.Failed(knownExecutionError);
        }

        return InstallDeploymentPackage(calamariExecutionProps, deploymentPackage, childTaskLog, actionId, deploymentTarget, featureToggles);
    }

    /// <summary>
    /// Resolves the packages for all configured deployment tools on the given platform and target
    /// details, then returns the version for the head tool together with the OctoDiff package. The
    /// third element is always null here.
    /// </summary>
    private (IDeploymentPackageVersion? DeploymentPackage, OctoDiffPackageVersion? OctoDiff, PreviouslyAcquiredPackageVersion? PreviouslyAcquiredPackageVersion) GetNextToolPackageToInstall(
        CalamariExecutionProps calamariExecutionProps,
        string toolsPlatform,
        CalamariFlavour calamariFlavour,
        IReadOnlyList<DeploymentToolId> deploymentToolIds,
        ExecutionTargetDetails executionTargetDetails,
        CalamariPlatformConstraint calamariPlatformConstraint,
        IChildContextTaskLog childTaskLog)
    {
        var deploymentPackageResolver = calamariExecutionProps.DeploymentPackageResolverFactory.Create();
        var deploymentTools = calamariExecutionProps.OctopusInstanceData.AvailableDeploymentTools.GetDeploymentTools(deploymentToolIds);
        var deploymentPackagesToUse = deploymentPackageResolver.ResolveAll(
            calamariFlavour,
            deploymentTools,
            toolsPlatform,
            executionTargetDetails,
            calamariPlatformConstraint,
            childTaskLog);

        // First throws if the queue is empty, so callers must only call this while a tool is
        // pending.
        var toolRequired = ToolFlavourIdsRequired.First();
        return (deploymentPackagesToUse.GetDeploymentPackageVersion(toolRequired), deploymentPackagesToUse.OctoDiff, null);
    }

    /// <summary>
    /// Runs the generator's package check fragment for this tool version. Its completion decides
    /// between skipping the tool and installing it.
    /// </summary>
    private ExecutionOutcome InstallDeploymentPackage(
        CalamariExecutionProps calamariExecutionProps,
        IDeploymentPackageVersion packageVersion,
        IChildContextTaskLog childTaskLog,
        string actionId,
        ExecutionsDeploymentTarget deploymentTarget,
        ResolvedToggles featureToggles)
    {
        childTaskLog.Info($"The version {packageVersion.Version} of the {packageVersion.PackageId} tool has not been extracted, it will be extracted automatically.");
        CurrentScriptExecution = CreateScriptExecution(CalamariExecutionPhase.PackageCheckFragment, deploymentTarget);

        var scripts = GetBootstrapperScriptGenerators(
                deploymentTarget,
                calamariExecutionProps.ExecutionFeatureToggles.OctoDiffToolingFeatureToggle,
                CurrentScriptExecution.Id,
                featureToggles)
            .First(s => s.Name == GetBootstrapperScriptGeneratorNameOrThrow())
            .GetPackageCheckFragment(packageVersion);

        // Set after the script is built but before it starts, so the completion is routed to
        // OnPackageCheckFragmentScriptCompletion.
        RunningPackageCheckFragment = true;
        return CurrentScriptExecution.Start(
            GetScriptExecutionProps(calamariExecutionProps),
            scripts,
            Array.Empty<ScriptFileWithContent>(),
            Array.Empty<string>(),
            ScriptIsolationLevel.NoIsolation,
            actionId,
            deploymentTarget,
            LogCorrelationId,
            false);
    }

    /// <summary>
    /// Generators come from the worker when there is one, otherwise from the deployment target, and
    /// are built for the given script execution id.
    /// </summary>
    private IReadOnlyList<IBootstrapperScriptGenerator> GetBootstrapperScriptGenerators(
        ExecutionsDeploymentTarget deploymentTarget,
        OctoDiffToolingFeatureToggle octoDiffToolingFeatureToggle,
        ScriptExecutionId scriptExecutionId,
        ResolvedToggles featureToggles)
    {
        return (Worker ?? (ExecutionsMachine)deploymentTarget)
            .BootstrapperScriptGenerators(
                octoDiffToolingFeatureToggle,
                scriptExecutionId,
                featureToggles.UseStagingDirectoriesForBashToolInstallation);
    }

    /// <summary>
    /// The precheck script can be skipped only when the toggle is on and the worker's or target's
    /// stored precheck is present and usable. In that case ExecutionTargetDetails is taken from it
    /// and false is returned; in every other case true is returned.
    /// </summary>
    private async Task<bool> IsPrecheckRequired(ExecutionsDeploymentTarget deploymentTarget, SkipPrecheckScriptIfPossibleFeatureToggle featureToggle, CancellationToken cancellationToken)
    {
        if (await featureToggle.IsEnabled(cancellationToken))
        {
            var machinePrecheck = Worker is not null ? Worker.Precheck : deploymentTarget?.Precheck;

            if (machinePrecheck is not null && machinePrecheck.IsUsable)
            {
                ExecutionTargetDetails = MapFromMachinePrecheckToExecutionTargetDetails.Map(machinePrecheck);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Collects the precheck scripts from the same generators used in every other phase.
    /// </summary>
    private ScriptCollection GetPreCheckScripts(ExecutionsDeploymentTarget deploymentTarget, CalamariExecutionProps calamariExecutionProps, ScriptExecutionId scriptExecutionId, ResolvedToggles featureToggles) =>
        GetBootstrapperScriptGenerators(deploymentTarget, calamariExecutionProps.ExecutionFeatureToggles.OctoDiffToolingFeatureToggle, scriptExecutionId, featureToggles).GetPreCheckScripts();

    /// <summary>
    /// Each phase gets its own ScriptExecution that carries this run's ids, the isolation mutex
    /// settings and the phase tag.
    /// </summary>
    private ScriptExecution CreateScriptExecution(CalamariExecutionPhase calamariExecutionPhase, ExecutionsDeploymentTarget deploymentTarget)
    {
        return ScriptExecutionFactory.Create(
            ProcessExecutionId,
            StepExecutionId,
            MachineExecutionId,
            ActionExecutionId,
            Id,
            MachineId,
            deploymentTarget,
            Worker,
            CalamariExecutionParameters.IsolationMutexTimeout,
            CalamariExecutionParameters.IsolationMutexName,
            ServerTaskCorrelationId,
            calamariExecutionPhase);
    }

    /// <summary>
    /// Starts a tool execution run. Argument building happens synchronously, and any exception it
    /// throws, including a missing ExecutionTargetDetails, fails the run and still returns the
    /// messages gathered so far.
    /// </summary>
    private ExecutionOutcome ProgressToToolScriptExecution(
        CalamariExecutionProps calamariExecutionProps,
        ITaskLog taskLog,
        IChildContextTaskLog childTaskLog,
        string actionId,
        ExecutionsDeploymentTarget deploymentTarget,
        ResolvedToggles featureToggles)
    {
        ToolExecutionAttempts += 1;
        HasPassedPrecheck = true;
        // Shared with the deprecation usage tracker built below, so messages it records travel out
        // on the returned outcome.
        var messages = new List<IMessage>();

        CurrentScriptExecution = CreateScriptExecution(CalamariExecutionPhase.ToolExecution, deploymentTarget);
        var bootstrapperScriptGenerators = GetBootstrapperScriptGenerators(
            deploymentTarget,
            calamariExecutionProps.ExecutionFeatureToggles.OctoDiffToolingFeatureToggle,
            CurrentScriptExecution.Id,
            featureToggles);
        var runOnTargetArgumentsBuilder = CreateRunOnTargetArgumentsBuilder(calamariExecutionProps, messages);

        var availableDeploymentTools = calamariExecutionProps.OctopusInstanceData.AvailableDeploymentTools.GetDeploymentTools(CalamariExecutionParameters.DeploymentToolIds);
        RunOnTargetArguments runOnTargetArguments;

        try
        {
            var calamariArguments = CalamariExecutionParameters.CalamariArguments
                .Select(MapFromArgumentToArgumentV2.Map)
                .ToArray();

            // AsSync blocks on the builder, and CancellationToken.None means this step is not
            // cancelled through a token.
            runOnTargetArguments = runOnTargetArgumentsBuilder.Build(
                    bootstrapperScriptGenerators,
                    CalamariExecutionParameters.CalamariFlavour,
                    CalamariExecutionParameters.CalamariCommand,
                    calamariArguments,
                    availableDeploymentTools,
                    CalamariExecutionParameters.ExtraVariables,
                    calamariExecutionProps.TargetManifest,
                    CalamariExecutionParameters.CalamariPlatformConstraint,
                    taskLog,
                    GetExecutionTargetDetailsOrThrow(),
                    childTaskLog,
                    CalamariExecutionParameters.ActionContainerDetails,
                    CancellationToken.None)
                .AsSync();
        }
        catch (Exception e)
        {
            var knownExecutionError = KnownExecutionError.Create(e);
            FailCalamariExecution(knownExecutionError);
            return ExecutionOutcome.Failed(knownExecutionError).WithMessages(messages);
        }


        // Recorded for later install phases, which read them through the throwing getters and
        // expect them to be set.
        BootstrapperScriptGeneratorName = runOnTargetArguments.BootstrapperScriptGenerator.Name;
        Platform = runOnTargetArguments.Platform;

        // Builder-produced files come first, followed by the files given in the execution
        // parameters.
        var allScriptFiles = runOnTargetArguments.AllFiles
            .Concat(CalamariExecutionParameters.Files)
            .ToList();

        return CurrentScriptExecution
            .Start(
                GetScriptExecutionProps(calamariExecutionProps),
                runOnTargetArguments.FinalBootstrapperScripts,
                allScriptFiles,
                runOnTargetArguments.BootstrapperArguments,
                runOnTargetArguments.IsolationLevel ?? CalamariExecutionParameters.ScriptIsolationLevel,
                actionId,
                deploymentTarget,
                LogCorrelationId,
                false,
                runOnTargetArguments.ActionContainerDetails,
                runOnTargetArguments.KubernetesScriptPodServiceAccountName,
                runOnTargetArguments.AuthContext,
                ExecutionTargetDetails)
            .WithMessages(messages);
    }

    /// <summary>
    /// Builds the arguments builder with an Azure Cloud Service deprecation check. Any usage it
    /// tracks is appended to the caller's messages list.
    /// </summary>
    private static RunOnTargetArgumentsBuilder CreateRunOnTargetArgumentsBuilder(
        CalamariExecutionProps calamariExecutionProps,
        List<IMessage> messages)
    {
        var deprecationsConfigurationSource = new ResilientDeprecationsConfigurationSource(
            calamariExecutionProps.ProcessStaticData.DeprecationsConfiguration);
        var resilientDeprecationUsageTracker = new ResilientDeprecationUsageTracker(messages);
        var azureCloudServiceDeprecation = new AzureCloudServiceDeprecation(
            deprecationsConfigurationSource,
            calamariExecutionProps.ExecutionFeatureToggles.AzureCloudServiceDeprecationFeatureToggle,
            calamariExecutionProps.ExecutionFeatureToggles.AllowDeprecatedAzureCloudServiceFeatureToggle,
            resilientDeprecationUsageTracker);
        return new RunOnTargetArgumentsBuilder(
            new ExecutionsDeploymentPackageResolverFactory(calamariExecutionProps.OctopusInstanceData.AvailablePackages),
            azureCloudServiceDeprecation,
            calamariExecutionProps.ExecutionFeatureToggles.KubernetesAgentServiceAccountVariableFeatureToggle);
    }

    /// <summary>
    /// Used when three tool execution runs have not resolved all missing tools.
    /// </summary>
    private ExecutionOutcome FailCalamariExecutionForTooManyAttemptsToResolvePreconditions()
    {
        var knownExecutionError = KnownExecutionError.Create(ImmediateExecutorSubController.GetActivityFailedExceptionForTooManyAttemptsToResolvePreconditions());
        FailCalamariExecution(knownExecutionError);
        return ExecutionOutcome.Failed(knownExecutionError);
    }

    /// <summary>
    /// The only place Error is set; it also marks the run complete so HasFailed becomes true.
    /// </summary>
    private void FailCalamariExecution(KnownExecutionError knownExecutionError)
    {
        HasCompleted = true;
        Error = knownExecutionError;
    }

    /// <summary>
    /// Thrown inside ProgressToToolScriptExecution's try block, so the caller turns it into a
    /// failed outcome.
    /// </summary>
    private ExecutionTargetDetails GetExecutionTargetDetailsOrThrow()
    {
        if (ExecutionTargetDetails is null)
        {
            throw new InvalidOperationException("Cannot progress to tool script execution with no execution target details set.");
        }

        return ExecutionTargetDetails;
    }

    /// <summary>
    /// Platform is set only by a successful tool execution build, so install paths call this after
    /// that step.
    /// </summary>
    private string GetPlatformOrThrow()
    {
        if (Platform is null)
        {
            throw new InvalidOperationException("This should not happen! The Platform value must not be null at this stage of the execution.");
        }

        return Platform;
    }

    /// <summary>
    /// Same rule as Platform: the name exists only after a tool execution run has built its
    /// arguments.
    /// </summary>
    private string GetBootstrapperScriptGeneratorNameOrThrow()
    {
        if (BootstrapperScriptGeneratorName is null)
        {
            throw new InvalidOperationException("This should not happen! The BootstrapperScriptGeneratorName value must not be null at this stage of the execution.");
        }

        return BootstrapperScriptGeneratorName;
    }

    /// <summary>
    /// Throws InvalidExecutionStateException when no script has been started.
    /// </summary>
    public ScriptResult GetScriptResult() =>
        GetCurrentScriptExecutionOrThrow().GetScriptResult();

    /// <summary>
    /// Holds the feature toggle values resolved once per Start or Handle call. The private
    /// constructor and required init mean instances come only from Resolve.
    /// </summary>
    private sealed record ResolvedToggles
    {
        private ResolvedToggles()
        {
        }

        public required UseStagingDirectoriesForBashToolInstallationFeatureToggle.Resolved UseStagingDirectoriesForBashToolInstallation { get; internal init; }

        /// <summary>
        /// Awaits each toggle's Resolve with the caller's token; a cancelled token can make Start
        /// or Handle fail before any phase logic runs.
        /// </summary>
        public static async Task<ResolvedToggles> Resolve(ExecutionFeatureToggles featureToggles, CancellationToken cancellationToken)
        {
            return new ResolvedToggles
            {
                UseStagingDirectoriesForBashToolInstallation = await featureToggles.UseStagingDirectoriesForBashToolInstallationFeatureToggle
                    .Resolve(cancellationToken)
            };
        }
    }
}

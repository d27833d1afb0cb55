/*
 * Runs one deployment step that obtains the packages and Git resources its actions need, as a
 * chain of phases: task planning (frozen plans, or worker leasing followed by planning), package
 * retention, pre-downloading dependencies into the server cache, parallel per-package acquisition,
 * and a final notice to the deployment plan. Each phase is started within the current call, and if
 * its outcome is still Executing the method returns and the phase resumes when HandleStep receives
 * a later message. HandleMessage picks the phase for such a message from which phase object is
 * currently set: the parallel executions until IsCompleted, then retention, then worker leasing.
 * Retention and worker leasing objects are set back to null once they finish, so routing moves on.
 * The package and Git resource mementos persist across messages and are mapped to the downloader's
 * memento type each time a phase needs them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Packages;
using Octopus.Core.Packages.Caching;
using Octopus.Diagnostics;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Integrations.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Duplicated;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using ExecutionSlotProcessor = CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions.ExecutionSlotProcessor;
using CalvaDor.ExecutionsV2.Model.PackageRetention;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using CalvaDor.Orchestration.Targets.Tasks;
using Octopus.TinyTypes;
using NServiceBus;
using Octopus.Shared;
using StoredPackage = Octopus.Core.Packages.StoredPackage;

namespace CalvaDor.ExecutionsV2.Model.PackageAcquisition;

/// <summary>
/// Step execution whose state (plans, phase objects, mementos) is held on the instance between
/// messages, so each handler continues from what the previous call stored.
/// </summary>
public class PackageAcquisitionExecution : StepExecutionBase
{
    /// <summary>
    /// Backing field for the per-plan parallel execution records, filled by lazy loading or by
    /// ProgressToAcquirePackages.
    /// </summary>
    private List<OctoParallelForPackageAcquisitionExecution>? octoParallelForPackageAcquisitionSinglePackageExecution;

    /// <summary>
    /// Backing fields for the mementos of Git resources and packages already stored; they stay null
    /// after the first constructor until first read.
    /// </summary>
    private List<GitResourceMementoItem>? gitResourceMemento;
    private List<PackageMementoItem>? packageMemento;

    /// <summary>
    /// Takes the log correlation id explicitly and does not create the memento lists, so their
    /// getters fall back to the lazy loader or to a new empty list on first access.
    /// </summary>
    internal PackageAcquisitionExecution(
        StepExecutionId id,
        CorrelationId logCorrelationId,
        PlannedStep plannedStep,
        TraceParent traceParent,
        System.Diagnostics.ActivitySpanId spanId,
        ILazyLoader? lazyLoader = null)
        : base(id, plannedStep, logCorrelationId, traceParent, spanId)
    {
        LazyLoader = lazyLoader;
    }

    /// <summary>
    /// Takes the log correlation id from the planned step's log context and starts both mementos as
    /// empty lists.
    /// </summary>
    internal PackageAcquisitionExecution(
        StepExecutionId id,
        PlannedStep plannedStep,
        TraceParent traceParent,
        System.Diagnostics.ActivitySpanId spanId,
        ILazyLoader? lazyLoader = null)
        : base(id, plannedStep, plannedStep.LogContext.CorrelationId, traceParent, spanId)
    {
        LazyLoader = lazyLoader;
        GitResourceMemento = new List<GitResourceMementoItem>();
        PackageMemento = new List<PackageMementoItem>();
    }

    /// <summary>
    /// One execution per planned acquisition task; replaced after planning and again after
    /// filtering out plans without targets, and its count decides the final log message.
    /// </summary>
    public List<AcquisitionTaskPlanExecution> AcquisitionTaskPlanExecutions { get; private set; } = new();

    public byte[]? DataVersion { get; private set; }

    /// <summary>
    /// Non-null only while worker leasing is under way; HandleMessage routes messages to the
    /// leasing handler while it is set.
    /// </summary>
    public PackageWorkerLeasingExecution? PackageWorkerLeasingExecution { get; private set; }

    /// <summary>
    /// Non-null only while package retention is under way; cleared as soon as retention stops
    /// Executing.
    /// </summary>
    public PackageRetentionExecution? PackageRetentionExecution { get; private set; }

    /// <summary>
    /// Tracks the parallel per-package acquisitions; created fresh in ProgressToAcquirePackages,
    /// and while it is set and not completed every unmatched message goes to the parallel handler.
    /// </summary>
    public ExecutionsOctoParallel? ExecutionsOctoParallelForSinglePackageExecutions { get; private set; }

    /// <summary>
    /// Per-plan records for the parallel acquisition phase, one for each entry in
    /// AcquisitionTaskPlanExecutions at the time that phase starts.
    /// </summary>
    public List<OctoParallelForPackageAcquisitionExecution> OctoParallelForPackageAcquisitionSinglePackageExecution
    {
        // Asks the lazy loader to populate the field and, if that yields null, stores and returns
        // a new empty list.
        get => LazyLoader.Load(this, ref octoParallelForPackageAcquisitionSinglePackageExecution) ?? (octoParallelForPackageAcquisitionSinglePackageExecution = new List<OctoParallelForPackageAcquisitionExecution>());
        private set => octoParallelForPackageAcquisitionSinglePackageExecution = value;
    }

    public List<GitResourceMementoItem> GitResourceMemento
    {
        // Tries the lazy loader first, then the existing field, and only then creates and stores
        // an empty list, so callers can add to the result without a null check.
        get => LazyLoader?.Load(this, ref gitResourceMemento) ?? gitResourceMemento ?? (gitResourceMemento = new List<GitResourceMementoItem>());
        private init => gitResourceMemento = value;
    }

    public List<PackageMementoItem> PackageMemento
    {
        // Same fallback order as GitResourceMemento: lazy loader, existing field, then a newly
        // stored empty list.
        get => LazyLoader?.Load(this, ref packageMemento) ?? packageMemento ?? (packageMemento = new List<PackageMementoItem>());
        private init => packageMemento = value;
    }

    /// <summary>
    /// Optional loader used by the collection getters; the null-conditional calls in the memento
    /// getters let them work without one.
    /// </summary>
    public ILazyLoader? LazyLoader { get; }

    public override string StepType => "Package Acquisition";

    /// <summary>
    /// Entry point of the step: the controller's Start result decides whether to fail, wait, or go
    /// straight on to task planning.
    /// </summary>
    public override async Task<ExecutionOutcome> StartStep(StepExecutionProps stepExecutionProps, IExecutionCancellation executionCancellation)
    {
        // Start receives this execution's Id, so its later messages can be matched back to this
        // step by HandleStep.
        var acquisitionStarted = stepExecutionProps.PackageAcquisitionController.Start(stepExecutionProps, Id);

        if (acquisitionStarted.HasError)
        {
            return FailWithKnownExecutionError(acquisitionStarted.ExecutionError!)
                   .WithMessagesFrom(acquisitionStarted);
        }

        // An Executing result means the step waits for a later message before planning continues;
        // any other non-error result proceeds below.
        if (acquisitionStarted.Status == ExecutionStatus.Executing)
        {
            return acquisitionStarted;
        }

        // No override here, so planning uses whatever worker leases the controller resolves
        // itself; HandleStartV1PackageAcquisitionInV2SideEffect passes in-memory leases instead.
        IWorkerLeases? workerLeasesOverride = null;
        return await ProgressToTaskPlanning(stepExecutionProps, workerLeasesOverride, executionCancellation);
    }

    /// <summary>
    /// Returning Executing for a message addressed to a different step leaves this step running and
    /// untouched.
    /// </summary>
    private ExecutionOutcome HandleMessageOfInterestOrIgnore(StepExecutionId stepExecutionId, Func<ExecutionOutcome> messageHandling)
    {
        if (Id != stepExecutionId)
        {
            return ExecutionOutcome.Executing();
        }

        return messageHandling.Invoke();
    }

    /// <summary>
    /// Async variant of the filter; the handler is only invoked, and only receives the
    /// cancellation, when the ids match.
    /// </summary>
    private async Task<ExecutionOutcome> HandleMessageOfInterestOrIgnoreAsync(StepExecutionId stepExecutionId, Func<IExecutionCancellation, Task<ExecutionOutcome>> messageHandling, IExecutionCancellation executionCancellation)
    {
        if (Id != stepExecutionId)
        {
            return ExecutionOutcome.Executing();
        }

        return await messageHandling.Invoke(executionCancellation);
    }

    /// <summary>
    /// Every message outcome is returned as is; any failures inside the handlers have already set
    /// Error before returning.
    /// </summary>
    public override async Task<ExecutionOutcome> HandleStep(StepExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
    {
        // For non-v2 side effects, we need to ignore the message if it isn't for the expected step execution
        var outcome = message switch
        {
            StartV1PackageAcquisitionInV2SideEffect startV1PackageAcquisition => await HandleMessageOfInterestOrIgnoreAsync(startV1PackageAcquisition.StepExecutionId, async ct => await HandleStartV1PackageAcquisitionInV2SideEffect(props, ct), executionCancellation),
            PackageRetentionRunSucceededServiceBusEvent packageRetentionSucceeded => await HandleMessageOfInterestOrIgnoreAsync(packageRetentionSucceeded.StepExecutionId, async ct => await HandlePackageRetentionRunSucceededServiceBusEvent(props, ct), executionCancellation),
            PackageRetentionRunFailedServiceBusEvent packageRetentionFailed => HandleMessageOfInterestOrIgnore(packageRetentionFailed.StepExecutionId, () => Handle(packageRetentionFailed)),
            AcquirePackagesSuccessfulEvent acquirePackagesSuccessfulEvent => await HandleMessageOfInterestOrIgnoreAsync(acquirePackagesSuccessfulEvent.StepExecutionId, async ct => await HandleAcquirePackagesSuccessfulEvent(acquirePackagesSuccessfulEvent, props, ct), executionCancellation),
            AcquirePackageFailedEvent acquirePackageFailedEvent => await HandleMessageOfInterestOrIgnoreAsync(acquirePackageFailedEvent.StepExecutionId, async ct => await HandleAcquirePackageFailedEvent(acquirePackageFailedEvent, props, ct), executionCancellation),
            DownloadDependenciesToOctopusCacheSucceededEvent downloadDependenciesToOctopusCacheSucceededEvent => await HandleMessageOfInterestOrIgnoreAsync(downloadDependenciesToOctopusCacheSucceededEvent.StepExecutionId, async ct => await HandleDownloadDependenciesToOctopusCacheSucceededEvent(downloadDependenciesToOctopusCacheSucceededEvent, props, ct), executionCancellation),
            DownloadDependenciesToOctopusCacheFailedEvent downloadDependenciesToOctopusCacheFailedEvent => await HandleMessageOfInterestOrIgnoreAsync(downloadDependenciesToOctopusCacheFailedEvent.StepExecutionId, async ct => await HandleDownloadDependenciesToOctopusCacheFailedEvent(downloadDependenciesToOctopusCacheFailedEvent, ct), executionCancellation),
            ProcessExecutionTimedOutServiceBusEvent processExecutionTimedOutServiceBusEvent => await HandleAsync(processExecutionTimedOutServiceBusEvent, props, executionCancellation),
            // For v2 steps, we are guaranteed that the message is for the expected step execution
            _ => await HandleMessage(message, props, executionCancellation)
        };

        // For example, a retention failure event for another step id yields Executing, while the
        // same event for this step yields a Failed outcome.
        return outcome;
    }

    /// <summary>
    /// The checks run in a fixed order, so a running parallel acquisition phase takes precedence
    /// over retention and worker leasing; if no phase object is active the message is ignored by
    /// returning Executing.
    /// </summary>
    private async Task<ExecutionOutcome> HandleMessage(IMessage message, StepExecutionProps stepExecutionProps, IExecutionCancellation executionCancellation)
    {
        if (ExecutionsOctoParallelForSinglePackageExecutions != null && !ExecutionsOctoParallelForSinglePackageExecutions.IsCompleted)
        {
            return await HandleMessageForAcquiredPackageOctoParallel(message, stepExecutionProps, executionCancellation);
        }
        if (PackageRetentionExecution != null)
        {
            return await HandleRetentionMessageTypes(message, stepExecutionProps, executionCancellation);
        }
        if (PackageWorkerLeasingExecution != null)
        {
            return await HandlePackageWorkerLeasingMessageTypes(message, stepExecutionProps, executionCancellation);
        }

        return ExecutionOutcome.Executing();
    }

    /// <summary>
    /// Both acquisition result events go through the same parallel handler once HandleStep has
    /// confirmed the step id.
    /// </summary>
    private async Task<ExecutionOutcome> HandleAcquirePackagesSuccessfulEvent(AcquirePackagesSuccessfulEvent acquirePackagesSuccessfulEvent, StepExecutionProps stepExecutionProps, IExecutionCancellation ct)
    {
        return await HandleMessageForAcquiredPackageOctoParallel(acquirePackagesSuccessfulEvent, stepExecutionProps, ct);
    }

    private async Task<ExecutionOutcome> HandleAcquirePackageFailedEvent(AcquirePackageFailedEvent acquirePackageFailedEvent, StepExecutionProps stepExecutionProps, IExecutionCancellation ct)
    {
        return await HandleMessageForAcquiredPackageOctoParallel(acquirePackageFailedEvent, stepExecutionProps, ct);
    }

    /// <summary>
    /// Rebuilds the single-package props from the stored mementos on every message, then lets the
    /// parallel tracker update the affected slot; the getters throw if the acquisition phase was
    /// never started.
    /// </summary>
    private async Task<ExecutionOutcome> HandleMessageForAcquiredPackageOctoParallel(IMessage acquirePackagesSuccessfulEvent, StepExecutionProps stepExecutionProps, IExecutionCancellation ct)
    {
        // The mementos are mapped from the persisted lists each time, so entries added by
        // UpdateMementosWithResults are visible here.
        var packageMemento = MapPackageMementoToModelling();
        var gitResourceMemento = MapGitResourceMementoToModelling();

        var parallelProps = new OctoParallelProps<PackageAcquisitionSinglePackageProps, OctoParallelForPackageAcquisitionExecution>(
            CreatePackageAcquisitionSinglePackageProps(stepExecutionProps, packageMemento, gitResourceMemento),
            GetOctoParallelForPackageAcquisitionSinglePackageExecutionOrThrow(),
            stepExecutionProps.TaskLogFactory,
            new ExecutionSlotProcessor.ParallelSlotProcessor());

        var outcome = await GetExecutionsOctoParallelForSinglePackageExecutionsOrThrow()
            .Handle(parallelProps, acquirePackagesSuccessfulEvent, ct);

        // An error from any slot fails the whole step, copying the inner outcome's messages onto
        // the failure.
        if (outcome.HasError)
        {
            return FailWithKnownExecutionError(outcome.ExecutionError!).WithMessagesFrom(outcome);
        }

        // Still Executing means other packages are outstanding, so the step keeps waiting for more
        // events.
        if (outcome.Status == ExecutionStatus.Executing)
        {
            return outcome;
        }

        // All slots done without error: log completion and notify the deployment plan.
        return ProgressToPostPackagesAcquired(stepExecutionProps, outcome);
    }

    /// <summary>
    /// Continues retention from a later message; once retention stops Executing the field is
    /// cleared before looking at the error, so HandleMessage stops routing here either way.
    /// </summary>
    private async Task<ExecutionOutcome> HandleRetentionMessageTypes(IMessage retentionMessage, StepExecutionProps stepExecutionProps, IExecutionCancellation ct)
    {
        // Guard for the routing rule in HandleMessage, which only calls this while
        // PackageRetentionExecution is set.
        if (PackageRetentionExecution == null)
        {
            throw new InvalidOperationException("PackageRetentionExecution has not been created");
        }

        var outcome = await PackageRetentionExecution.Handle(stepExecutionProps, retentionMessage, ct);

        if (outcome.Status == ExecutionStatus.Executing)
        {
            return outcome;
        }

        PackageRetentionExecution = null;
        if (outcome.HasError)
        {
            return FailWithKnownExecutionError(outcome.ExecutionError!).WithMessagesFrom(outcome);
        }

        // Successful retention moves straight on to downloading dependencies into the server
        // cache.
        return await ProgressToDownloadingExternalDependenciesToOctopusCache(stepExecutionProps, ct);
    }

    /// <summary>
    /// Resumes worker leasing from a later message, mirroring the leasing branch of
    /// ProgressToTaskPlanning: wait while Executing, fail on error, otherwise plan tasks and start
    /// retention.
    /// </summary>
    private async Task<ExecutionOutcome> HandlePackageWorkerLeasingMessageTypes(IMessage workerLeasingMessage, StepExecutionProps stepExecutionProps, IExecutionCancellation ct)
    {
        if (PackageWorkerLeasingExecution == null)
        {
            throw new InvalidOperationException("PackageWorkerLeasingExecution has not been created");
        }

        // Arguments carry the process execution id, this step's Id and the step's task log for
        // leasing to write to.
        var packageWorkerLeasingExecutionArgs = new PackageWorkerLeasingExecutionArgs(stepExecutionProps.ProcessExecutionId, Id, stepExecutionProps.TaskLogFactory.GetTaskLog(PlannedStep));

        var workerLeaseResults = await PackageWorkerLeasingExecution.Handle(packageWorkerLeasingExecutionArgs, stepExecutionProps, workerLeasingMessage, ct);

        // All per-dependency lease results are combined into a single outcome, which decides
        // whether the step keeps waiting or moves on.
        var workerLeasingOutcome = ExecutionOutcome.Aggregate(workerLeaseResults.Select(x => x.ExecutionOutcome).ToArray());

        if (workerLeasingOutcome.Status == ExecutionStatus.Executing)
        {
            return workerLeasingOutcome;
        }

        // Cleared before the error check so a finished leasing phase never receives further
        // messages.
        PackageWorkerLeasingExecution = null;
        if (workerLeasingOutcome.HasError)
        {
            return FailWithKnownExecutionError(workerLeasingOutcome.ExecutionError!).WithMessagesFrom(workerLeasingOutcome);
        }

        // Only results that carry a leased dependency are mapped into planning input; results
        // without one contribute nothing to planning.
        var successfulLeasedDependencies = workerLeaseResults.Where(x => x.ExecutionsDependencyRequiredByAction != null).Select(x => MapFromExecutionsDependencyRequiredByActionToDependencyRequiredByAction.Map(x.ExecutionsDependencyRequiredByAction!)).ToList();

        List<Planned<AcquisitionTaskPlan>> plannedAcquisitionTaskPlans;
        try
        {
            // Planning exceptions are turned into a failed outcome rather than propagating out of
            // the message handler.
            plannedAcquisitionTaskPlans = await stepExecutionProps.PackageAcquisitionController.PlanAcquisitionTasksAfterWorkerLeasing(stepExecutionProps, PlannedStep, successfulLeasedDependencies, ct);
        }
        catch (Exception e)
        {
            return HandlePackageAcquisitionPlanningException(e, stepExecutionProps);
        }
        // Each plan with a work item gets a new execution id tied to this process execution and
        // step.
        AcquisitionTaskPlanExecutions = plannedAcquisitionTaskPlans.Where(x => x.WorkItem != null).Select(plannedAcquisitionTaskPlan => new AcquisitionTaskPlanExecution(new AcquisitionTaskPlanExecutionId(), stepExecutionProps.ProcessExecutionId, Id, plannedAcquisitionTaskPlan)).ToList();

        return await ProgressToPackageRetention(stepExecutionProps, ct);
    }

    /// <summary>
    /// Throws with an explanatory message if the acquisition phase has not populated its per-plan
    /// records.
    /// </summary>
    private List<OctoParallelForPackageAcquisitionExecution> GetOctoParallelForPackageAcquisitionSinglePackageExecutionOrThrow() =>
        OctoParallelForPackageAcquisitionSinglePackageExecution ??
        throw new InvalidOperationException("Could not get `OctoParallelForPackageAcquisitionSinglePackageExecution` has this phase started?");

    /// <summary>
    /// Throws if ProgressToAcquirePackages has not yet created the parallel tracker.
    /// </summary>
    private ExecutionsOctoParallel GetExecutionsOctoParallelForSinglePackageExecutionsOrThrow() =>
        ExecutionsOctoParallelForSinglePackageExecutions ??
        throw new InvalidOperationException("Could not get `ExecutionsOctoParallelForSinglePackageExecutions` has this phase started?");

    /// <summary>
    /// Collects everything a single package acquisition needs from the step props, this step's
    /// plans and the given mementos.
    /// </summary>
    private PackageAcquisitionSinglePackageProps CreatePackageAcquisitionSinglePackageProps(
        StepExecutionProps stepExecutionProps,
        DeploymentPackageDownloader.Memento<PackageIdentity, StoredPackage> packageMemento,
        DeploymentPackageDownloader.Memento<GitResourceIdentity, StoredPackage> gitResourceMemento)
    {
        // ForcePackageDownload true gives BypassCache, false gives UseCache; the same rule appears
        // in ProgressToDownloadingExternalDependenciesToOctopusCache and
        // DetermineDependencyIdentityToDownloadToCache.
        var packageCachePolicy = stepExecutionProps.DeploymentPlan.Execution.ForcePackageDownload
            ? PackageCachePolicy.BypassCache
            : PackageCachePolicy.UseCache;

        // Passes the live AcquisitionTaskPlanExecutions list and this step's Id along with the
        // deployment plan, guidance state and logger.
        return new PackageAcquisitionSinglePackageProps(
            stepExecutionProps.DeploymentPlan,
            stepExecutionProps.DeploymentPlanner,
            PlannedStep,
            stepExecutionProps.TaskLogFactory,
            null,
            stepExecutionProps.TransientErrorDetectedHandler,
            stepExecutionProps.Clock,
            stepExecutionProps.ServerTaskId,
            stepExecutionProps.DeploymentPlan.Execution.SpaceId,
            stepExecutionProps.GuidanceInterruptionExecutionFactory,
            stepExecutionProps.SinglePackageAcquisitionStrategyFactory.Create(),
            stepExecutionProps.GuidanceState.IsMaintenanceModeEnabled(),
            stepExecutionProps.GuidanceState.GetRelatedTo(),
            AcquisitionTaskPlanExecutions,
            stepExecutionProps.ProcessExecutionId,
            Id,
            packageCachePolicy,
            packageMemento,
            gitResourceMemento,
            stepExecutionProps.Logger);
    }

    /// <summary>
    /// Handles a process timeout for any step, since HandleStep applies no step-id filter to this
    /// event.
    /// </summary>
    private async Task<ExecutionOutcome> HandleAsync(ProcessExecutionTimedOutServiceBusEvent processExecutionTimedOutEvent, StepExecutionProps stepExecutionProps, IExecutionCancellation executionCancellation)
    {
        // Cancellation wins over the timeout: Error is set to cancelled and the cancelling outcome
        // is returned.
        if (executionCancellation.IsExecutionCancelling(out var outcome))
        {
            CancelPackageAcquisition();
            return outcome!;
        }

        // The unresponsive error only fails the step when its feature toggle is on; otherwise the
        // timeout is ignored and the step keeps running.
        if (await stepExecutionProps.ExecutionFeatureToggles.TerminateUnresponsiveProcessExecutionsFeatureToggle.IsEnabled(executionCancellation.OperationCancellationToken))
        {
            return FailWithKnownExecutionError(UnresponsiveProcessExecutionError.From(processExecutionTimedOutEvent));
        }

        return ExecutionOutcome.Executing();
    }

    /// <summary>
    /// Resumes planning after the controller's Start returned Executing, using the worker leases
    /// held in the resilient step props.
    /// </summary>
    private async Task<ExecutionOutcome> HandleStartV1PackageAcquisitionInV2SideEffect(StepExecutionProps stepExecutionProps, IExecutionCancellation executionCancellation)
    {
        // Throws if the step props have no resilient part to take the leases from.
        var inMemoryWorkerLeases = stepExecutionProps.GetResilientStepExecutionPropsOrThrow().WorkerLeases;

        return await ProgressToTaskPlanning(stepExecutionProps, inMemoryWorkerLeases, executionCancellation);
    }

    /// <summary>
    /// Produces the acquisition task plans either in one call (frozen methods) or through worker
    /// leasing, then starts retention.
    /// </summary>
    private async Task<ExecutionOutcome> ProgressToTaskPlanning(StepExecutionProps stepExecutionProps, IWorkerLeases? workerLeasesOverride, IExecutionCancellation executionCancellation)
    {
        // Cancellation is checked before any planning work, setting Error to cancelled.
        if (executionCancellation.IsExecutionCancelling(out var outcome))
        {
            CancelPackageAcquisition();
            return outcome!;
        }

        // The toggle selects the path: enabled takes frozen plans directly, disabled leases
        // workers first and plans afterwards.
        var packageTaskAcquisitionMethodsAreFrozen = await stepExecutionProps.ExecutionFeatureToggles.PackageAcquisitionPlanFrozenMethodsFeatureToggle.IsEnabled(executionCancellation.OperationCancellationToken);

        List<Planned<AcquisitionTaskPlan>> plannedAcquisitionTaskPlans;
        if (packageTaskAcquisitionMethodsAreFrozen)
        {
            try
            {
                // The leases override, if any, goes only to the frozen planning call; the leasing
                // path below leases its own workers.
                plannedAcquisitionTaskPlans = await stepExecutionProps.PackageAcquisitionController.GetAcquisitionTaskPlansFrozen(stepExecutionProps, PlannedStep, workerLeasesOverride, executionCancellation);
            }
            catch (Exception e)
            {
                return HandlePackageAcquisitionPlanningException(e, stepExecutionProps);
            }
        }
        else
        {
            IReadOnlyList<DependencyRequiredByActionBeforeLeasing> dependencyRequiredByActionsBeforeLeasing;
            try
            {
                // Lists the dependencies each action needs before any worker is leased; these
                // become the leasing input.
                dependencyRequiredByActionsBeforeLeasing = await stepExecutionProps.PackageAcquisitionController.BuildDependenciesBeforeWorkerLeasing(stepExecutionProps, PlannedStep, executionCancellation);
            }
            catch (Exception e)
            {
                return HandlePackageAcquisitionPlanningException(e, stepExecutionProps);
            }

            // Stored on the instance so that, if leasing is still Executing, later messages are
            // routed to HandlePackageWorkerLeasingMessageTypes.
            PackageWorkerLeasingExecution = PackageWorkerLeasingExecution.Create(dependencyRequiredByActionsBeforeLeasing);

            var packageWorkerLeasingExecutionArgs = new PackageWorkerLeasingExecutionArgs(stepExecutionProps.ProcessExecutionId, Id, stepExecutionProps.TaskLogFactory.GetTaskLog(PlannedStep));

            // Leasing may finish here or return Executing, in which case the rest of this branch
            // runs in the message handler instead.
            var workerLeaseResults = await PackageWorkerLeasingExecution.Start(packageWorkerLeasingExecutionArgs, stepExecutionProps, executionCancellation);

            var workerLeasingOutcome = ExecutionOutcome.Aggregate(workerLeaseResults.Select(x => x.ExecutionOutcome).ToArray());

            if (workerLeasingOutcome.Status == ExecutionStatus.Executing)
            {
                return workerLeasingOutcome;
            }

            // Leasing finished within this call, so the phase object is cleared before checking
            // for errors.
            PackageWorkerLeasingExecution = null;
            if (workerLeasingOutcome.HasError)
            {
                return FailWithKnownExecutionError(workerLeasingOutcome.ExecutionError!).WithMessagesFrom(workerLeasingOutcome);
            }

            // Same mapping as in HandlePackageWorkerLeasingMessageTypes: only results with a
            // leased dependency are kept.
            var successfulLeasedDependencies = workerLeaseResults.Where(x => x.ExecutionsDependencyRequiredByAction != null).Select(x => MapFromExecutionsDependencyRequiredByActionToDependencyRequiredByAction.Map(x.ExecutionsDependencyRequiredByAction!)).ToList();

            try
            {
                plannedAcquisitionTaskPlans = await stepExecutionProps.PackageAcquisitionController.PlanAcquisitionTasksAfterWorkerLeasing(stepExecutionProps, PlannedStep, successfulLeasedDependencies, executionCancellation);
            }
            catch (Exception e)
            {
                return HandlePackageAcquisitionPlanningException(e, stepExecutionProps);
            }
        }

        // Plans with a null work item are dropped here, as they are for the plans built after
        // worker leasing in HandlePackageWorkerLeasingMessageTypes.
        AcquisitionTaskPlanExecutions = plannedAcquisitionTaskPlans.Where(x => x.WorkItem != null).Select(plannedAcquisitionTaskPlan => new AcquisitionTaskPlanExecution(new AcquisitionTaskPlanExecutionId(), stepExecutionProps.ProcessExecutionId, Id, plannedAcquisitionTaskPlan)).ToList();

        // Both planning paths end by starting package retention for the new plans.
        return await ProgressToPackageRetention(stepExecutionProps, executionCancellation);
    }

    /// <summary>
    /// Creates and starts the retention phase for the current plans; a finished retention continues
    /// to the cache download, a running one waits for messages.
    /// </summary>
    private async Task<ExecutionOutcome> ProgressToPackageRetention(StepExecutionProps stepExecutionProps, IExecutionCancellation executionCancellation)
    {
        if (executionCancellation.IsExecutionCancelling(out var outcome))
        {
            CancelPackageAcquisition();
            return outcome!;
        }

        // Each plan becomes a planned work item with its own task log created from the plan's
        // correlation id.
        var plannedAcquisitionTasks = AcquisitionTaskPlanExecutions.Select(acquisitionTaskPlanExecution =>
            Planned.Create(acquisitionTaskPlanExecution.AcquisitionTaskPlan.WorkItem, acquisitionTaskPlanExecution.AcquisitionTaskPlan.WorkItem.ToString() ?? string.Empty, stepExecutionProps.TaskLogFactory.Create(acquisitionTaskPlanExecution.AcquisitionTaskPlan.CorrelationId))).ToList();

        // Stored on the instance so HandleMessage can route later retention messages to it while
        // it is Executing.
        PackageRetentionExecution = PackageRetentionExecution.Create(stepExecutionProps, stepExecutionProps.ProcessExecutionId, Id, PlannedStep, plannedAcquisitionTasks);

        var retentionOutcome = await PackageRetentionExecution.Start(stepExecutionProps, executionCancellation);

        if (retentionOutcome.Status == ExecutionStatus.Executing)
        {
            return retentionOutcome;
        }

        // Retention finished here, so the phase object is cleared before checking for errors.
        PackageRetentionExecution = null;
        if (retentionOutcome.HasError)
        {
            return FailWithKnownExecutionError(retentionOutcome.ExecutionError!).WithMessagesFrom(retentionOutcome);
        }

        return await ProgressToDownloadingExternalDependenciesToOctopusCache(stepExecutionProps, executionCancellation);
    }

    /// <summary>
    /// Works out which dependencies the plans need in the server cache, removes duplicates, and
    /// asks the acquisition strategy to download them; a finished download continues to
    /// acquisition, a running one waits for the success or failure event.
    /// </summary>
    private async Task<ExecutionOutcome> ProgressToDownloadingExternalDependenciesToOctopusCache(StepExecutionProps stepExecutionProps, IExecutionCancellation executionCancellation)
    {
        var executionPlan = stepExecutionProps.DeploymentPlan;
        var singlePackageAcquisitionStrategy = stepExecutionProps.SinglePackageAcquisitionStrategyFactory.Create();
        // Mementos are mapped once and shared by every plan, the download call and
        // ProgressToAcquirePackages.
        var packageMemento = MapPackageMementoToModelling();
        var gitResourceMemento = MapGitResourceMementoToModelling();

        var dependenciesToDownloadToCache = new List<DependencyIdentity>();

        // The filtered list replaces the stored plans, so acquisition and the final log message
        // only see plans that have targets.
        AcquisitionTaskPlanExecutions = executionPlan.FilterOutPackageAcquisitionPlansThatDoNotHaveTargets(AcquisitionTaskPlanExecutions, stepExecutionProps.TaskLogFactory);

        foreach (var acquisitionTaskPlanExecution in AcquisitionTaskPlanExecutions)
        {
            var identityToDownload = await DetermineDependencyIdentityToDownloadToCache(
                stepExecutionProps, stepExecutionProps.DeploymentPlan.Execution.ForcePackageDownload, packageMemento,
                gitResourceMemento, acquisitionTaskPlanExecution.AcquisitionTaskPlan, executionCancellation);

            // Null means the plan needs nothing pre-downloaded, so it adds no entry.
            if (identityToDownload != null)
            {
                dependenciesToDownloadToCache.Add(identityToDownload);
            }
        }

        // Duplicates are removed using DependencyIdentity equality, so two plans needing the same
        // package yield one download request.
        var distinctDependenciesToDownloadToCache = dependenciesToDownloadToCache.Distinct().ToList();

        var packageCachePolicy = stepExecutionProps.DeploymentPlan.Execution.ForcePackageDownload
            ? PackageCachePolicy.BypassCache
            : PackageCachePolicy.UseCache;

        // Passes this step's Id, the step's log correlation id and the modelling execution id with
        // the mementos and dependency list to the strategy.
        var outcome = await singlePackageAcquisitionStrategy.DownloadDependenciesToOctopusCache(packageCachePolicy, stepExecutionProps.TaskLogFactory, stepExecutionProps.Logger, stepExecutionProps.ProcessExecutionId, Id, PlannedStep.LogContext.CorrelationId, stepExecutionProps.DeploymentPlan.ModellingExecutionId, packageMemento,
            gitResourceMemento, distinctDependenciesToDownloadToCache, executionCancellation);

        if (outcome.HasError)
        {
            return FailWithKnownExecutionError(outcome.ExecutionError!).WithMessagesFrom(outcome);
        }

        // Executing means the download continues elsewhere;
        // HandleDownloadDependenciesToOctopusCacheSucceededEvent or the failed-event handler
        // resumes the step.
        if (outcome.Status == ExecutionStatus.Executing)
        {
            return outcome;
        }

        // Finished within this call, so acquisition starts with the same mapped mementos used for
        // the download.
        return await ProgressToAcquirePackages(stepExecutionProps, executionCancellation, packageMemento, gitResourceMemento);
    }

    /// <summary>
    /// Converts the persisted Git resource list into the downloader's memento type expected by the
    /// modelling code.
    /// </summary>
    private DeploymentPackageDownloader.Memento<GitResourceIdentity, StoredPackage> MapGitResourceMementoToModelling()
    {
        return MapFromGitResourceMementoItemListToDeploymentPackageDownloaderMemento.Map(GitResourceMemento);
    }

    /// <summary>
    /// Converts the persisted package list into the downloader's memento type.
    /// </summary>
    private DeploymentPackageDownloader.Memento<PackageIdentity, StoredPackage> MapPackageMementoToModelling()
    {
        return MapFromPackageMementoItemListToDeploymentPackageDownloaderMemento.Map(PackageMemento);
    }

    /// <summary>
    /// Starts parallel acquisition: one record per plan, a fresh tracker, then the controller's
    /// AcquirePackages call with props built from the given mementos.
    /// </summary>
    private async Task<ExecutionOutcome> ProgressToAcquirePackages(StepExecutionProps stepExecutionProps, IExecutionCancellation executionCancellation, DeploymentPackageDownloader.Memento<PackageIdentity, StoredPackage> packageMementoArgs, DeploymentPackageDownloader.Memento<GitResourceIdentity, StoredPackage> gitResourceMementoArgs)
    {
        // Each record gets a new id and is tied to its plan by plan id and correlation id; the
        // list replaces any earlier one.
        OctoParallelForPackageAcquisitionSinglePackageExecution = AcquisitionTaskPlanExecutions.Select(plannedTask =>
            new OctoParallelForPackageAcquisitionExecution(new OctoParallelForPackageAcquisitionSinglePackageExecutionId(), plannedTask.Id, plannedTask.AcquisitionTaskPlan.CorrelationId)).ToList();
        // A new tracker not yet completed, so HandleMessage routes later acquisition messages to
        // HandleMessageForAcquiredPackageOctoParallel.
        ExecutionsOctoParallelForSinglePackageExecutions = new ExecutionsOctoParallel();
        var outcome = await stepExecutionProps.PackageAcquisitionController.AcquirePackages(stepExecutionProps, CreatePackageAcquisitionSinglePackageProps(stepExecutionProps, packageMementoArgs, gitResourceMementoArgs), PlannedStep, AcquisitionTaskPlanExecutions, OctoParallelForPackageAcquisitionSinglePackageExecution, GetExecutionsOctoParallelForSinglePackageExecutionsOrThrow(), Id, executionCancellation);

        if (outcome.HasError)
        {
            return FailWithKnownExecutionError(outcome.ExecutionError!).WithMessagesFrom(outcome);
        }

        // Executing means some packages are still in progress and their events will complete the
        // phase.
        if (outcome.Status == ExecutionStatus.Executing)
        {
            return outcome;
        }

        return ProgressToPostPackagesAcquired(stepExecutionProps, outcome);
    }

    /// <summary>
    /// Builds an acquisition task from one plan, backed by memento-aware cachers, and asks it which
    /// dependency, if any, must be placed in the server cache first.
    /// </summary>
    private static async Task<DependencyIdentity?> DetermineDependencyIdentityToDownloadToCache(
        StepExecutionProps stepExecutionProps,
        bool forcePackageDownload,
        DeploymentPackageDownloader.Memento<PackageIdentity, StoredPackage> packageMemento,
        DeploymentPackageDownloader.Memento<GitResourceIdentity, StoredPackage> gitResourceMemento,
        PlannedV2<AcquisitionTaskPlan> plannedAcquisitionTaskPlan,
        IExecutionCancellation executionCancellation)
    {
        // Cache bypass follows the forcePackageDownload argument rather than reading the
        // deployment plan directly.
        var packageCachePolicy = forcePackageDownload
            ? PackageCachePolicy.BypassCache
            : PackageCachePolicy.UseCache;

        // The unit of work resolves the five services used below and returns the task's result,
        // labelled with this method's name and tied to the operation cancellation token.
        return await stepExecutionProps.UnitOfWorkExecutor.Execute<IAcquisitionTaskFactory, IGitResourcePackageCreator, DownloadNowPackageDownloader, DownloadNowGitResourcePackageCacher, IDeploymentPackageDownloaderFactory, DependencyIdentity?>(async (acquisitionTaskFactory, gitResourcePackageCreator, downloadNowPackageDownloader, downloadNowGitResourcePackageCacher,
                                                                       deploymentPackageDownloaderFactory, _) =>
        {
            // Lets the delegate satisfy the async signature; the body below does no awaiting of
            // its own.
            await Task.CompletedTask;

            // Wrapping the downloaders with the mementos lets already stored packages and Git
            // resources be looked up from the memento.
            var packageCacher = new PackageCacherWithMemento(
                downloadNowPackageDownloader,
                packageMemento);

            var gitResourcePackageCacher = new GitResourcePackageCacherWithMemento(
                downloadNowGitResourcePackageCacher,
                gitResourceMemento);

            // The downloader combines the cache policy with both memento-aware cachers and is only
            // used to model the task here.
            var modellingPackageDownloader = deploymentPackageDownloaderFactory.CreatePackageDownloader(packageCachePolicy, packageCacher, gitResourcePackageCacher);

            return acquisitionTaskFactory.CreateFromPlan(plannedAcquisitionTaskPlan.WorkItem, modellingPackageDownloader, gitResourcePackageCreator).DetermineDependencyRequiredByPackageAcquisitionTask();
        }, executionCancellation.OperationCancellationToken, "DetermineDependencyIdentityToDownloadToCache");
    }

    /// <summary>
    /// Merges snapshot entries from the given mementos into the persisted lists, adding only
    /// identities not already present; for example, stored {A} and snapshot {A, B} add only B, and
    /// the existing A entry is kept.
    /// </summary>
    private async Task UpdateMementosWithResults(IExecutionCancellation executionCancellation, DeploymentPackageDownloader.Memento<PackageIdentity, StoredPackage> packageMementoArgs, DeploymentPackageDownloader.Memento<GitResourceIdentity, StoredPackage> gitResourceMementoArgs)
    {
        // The snapshot is awaited with the operation cancellation token before iterating.
        foreach (var newPackage in await packageMementoArgs.Snapshot(executionCancellation.OperationCancellationToken))
        {
            if (!PackageMemento.Any(p => p.PackageIdentity.Equals(newPackage.Key)))
            {
                // New entries get a fresh item id and the stored package converted to the
                // executions model type.
                PackageMemento.Add(new PackageMementoItem(new PackageMementoItemId(), newPackage.Key, MapFromStoredPackageToExecutionsStoredPackage.Map(newPackage.Value)));
            }
        }

        foreach (var newGitResource in await gitResourceMementoArgs.Snapshot(executionCancellation.OperationCancellationToken))
        {
            if (!GitResourceMemento.Any(g => g.GitResourceIdentity.Equals(newGitResource.Key)))
            {
                GitResourceMemento.Add(new GitResourceMementoItem(new GitResourceMementoItemId(), newGitResource.Key, MapFromStoredPackageToExecutionsStoredPackage.Map(newGitResource.Value)));
            }
        }
    }

    /// <summary>
    /// Records what the download stored, then starts acquisition with the mementos carried by the
    /// event.
    /// </summary>
    private async Task<ExecutionOutcome> HandleDownloadDependenciesToOctopusCacheSucceededEvent(DownloadDependenciesToOctopusCacheSucceededEvent downloadDependenciesToOctopusCacheSucceededEvent, StepExecutionProps stepExecutionProps, IExecutionCancellation executionCancellation)
    {
        var mappedPackageMemento = MapFromPackageIdentityMementoDtoListToPackageIdentityMemento.Map(downloadDependenciesToOctopusCacheSucceededEvent.PackageMemento);
        var mappedGitResourceMemento = MapFromGitResourceIdentityMementoDtoToGitResourceIdentityMemento.Map(downloadDependenciesToOctopusCacheSucceededEvent.GitResourceMemento);

        // Persisting the results first keeps them available to later messages, which rebuild
        // mementos from the stored lists.
        await UpdateMementosWithResults(executionCancellation, mappedPackageMemento, mappedGitResourceMemento);

        // Acquisition uses the mementos mapped from the event, not the merged persisted lists.
        return await ProgressToAcquirePackages(stepExecutionProps, executionCancellation, mappedPackageMemento, mappedGitResourceMemento);
    }

    /// <summary>
    /// Keeps whatever the failed download did store, then fails with the error carried by the
    /// event.
    /// </summary>
    private async Task<ExecutionOutcome> HandleDownloadDependenciesToOctopusCacheFailedEvent(DownloadDependenciesToOctopusCacheFailedEvent downloadDependenciesToOctopusCacheFailedEvent, IExecutionCancellation executionCancellation)
    {
        var mappedPackageMemento = MapFromPackageIdentityMementoDtoListToPackageIdentityMemento.Map(downloadDependenciesToOctopusCacheFailedEvent.PackageMemento);
        var mappedGitResourceMemento = MapFromGitResourceIdentityMementoDtoToGitResourceIdentityMemento.Map(downloadDependenciesToOctopusCacheFailedEvent.GitResourceMemento);

        await UpdateMementosWithResults(executionCancellation, mappedPackageMemento, mappedGitResourceMemento);

        // Returns a failed outcome built from the event's error.
        return ExecutionOutcome.Failed(MapFromKnownExecutionErrorDtoToKnownExecutionError.Map(downloadDependenciesToOctopusCacheFailedEvent.Exception));
    }

    /// <summary>
    /// Finishes the step's logging and marks packages and Git dependencies acquired on the
    /// deployment plan; the outcome passed in is returned unchanged.
    /// </summary>
    private ExecutionOutcome ProgressToPostPackagesAcquired(
        StepExecutionProps stepExecutionProps,
        ExecutionOutcome outcome)
    {
        var taskLog = stepExecutionProps.TaskLogFactory.GetTaskLog(PlannedStep);

        // Zero plans logs that no acquisition was required; one or more logs that all packages
        // were acquired.
        taskLog.Info(AcquisitionTaskPlanExecutions.Count > 0
            ? "All packages have been acquired"
            : "No package acquisition required");

        // Package acquisition is reported with a logger scoped to this class, then Git
        // dependencies are reported.
        stepExecutionProps.DeploymentPlan.PackagesAcquired(
            stepExecutionProps.Logger.ForContext<PackageAcquisitionExecution>());

        stepExecutionProps.DeploymentPlan.GitDependenciesAcquired();

        // Finishing the task log comes after the plan has been notified.
        stepExecutionProps.TaskLogFactory.Finish(taskLog);

        return outcome;
    }

    /// <summary>
    /// Retention completing through a service bus event continues exactly as a synchronous success
    /// does.
    /// </summary>
    private async Task<ExecutionOutcome> HandlePackageRetentionRunSucceededServiceBusEvent(StepExecutionProps stepExecutionProps, IExecutionCancellation executionCancellation)
    {
        return await ProgressToDownloadingExternalDependenciesToOctopusCache(stepExecutionProps, executionCancellation);
    }

    /// <summary>
    /// Fails the step with a general error whose text is the fixed prefix followed by the event's
    /// error message.
    /// </summary>
    private ExecutionOutcome Handle(PackageRetentionRunFailedServiceBusEvent packageRetentionRunFailedEvent)
    {
        Error = KnownExecutionError.CreateGeneralError("Package retention failed with exception: " + packageRetentionRunFailedEvent.ErrorMessage);
        return ExecutionOutcome.Failed(Error);
    }

    /// <summary>
    /// Wraps any exception as a known execution error and fails through the same path that records
    /// Error.
    /// </summary>
    private ExecutionOutcome FailWithException(Exception e)
    {
        return FailWithKnownExecutionError(KnownExecutionError.Create(e));
    }

    /// <summary>
    /// Every failure that goes through here is recorded on the execution before the failed outcome
    /// is returned.
    /// </summary>
    private ExecutionOutcome FailWithKnownExecutionError(KnownExecutionError knownExecutionError)
    {
        Error = knownExecutionError;
        return ExecutionOutcome.Failed(knownExecutionError);
    }

    /// <summary>
    /// Only records the cancelled error; callers return the outcome produced by the cancellation
    /// check.
    /// </summary>
    private void CancelPackageAcquisition()
    {
        Error = KnownExecutionError.CreateCancelledError();
    }

    /// <summary>
    /// Converts a planning exception into a failed outcome: activity failures and controlled
    /// failures directly, anything else after logging a warning.
    /// </summary>
    private static ExecutionOutcome HandlePackageAcquisitionPlanningException(Exception e, StepExecutionProps stepExecutionProps)
    {
        return e switch
        {
            ActivityFailedException ex => ExecutionOutcome.Failed(KnownExecutionError.Create(ex)),
            ControlledFailureException ex => ExecutionOutcome.Failed(KnownExecutionError.Create(ex)),
            _ => LogAndFailGeneralException(e, stepExecutionProps)
        };
    }

    /// <summary>
    /// Logs only the exception message as a warning on a class-scoped logger, then fails with an
    /// error built from the exception.
    /// </summary>
    private static ExecutionOutcome LogAndFailGeneralException(Exception e, StepExecutionProps stepExecutionProps)
    {
        stepExecutionProps.Logger.ForContext<PackageAcquisitionExecution>().Warning("Failed package acquisition execution: {Message}", e.Message);
        return ExecutionOutcome.Failed(KnownExecutionError.Create(e));
    }
}

/*
 * Runs one planned action against one deployment target as a resumable state machine.
 * StartInternal resolves the handler and variables, picks where the action runs (deployment
 * target, built-in worker or leased worker), gathers dispatch properties, and starts a guidance
 * child execution that runs the action with retries. Steps that wait on other services return
 * Executing: worker leasing, OIDC token generation, the guidance run and worker release. Later
 * messages reach HandleInternal, which routes each one by which child execution is still held.
 * Finished paths go through ProcessExecutionOutcome, which plans offline-drop and retention work,
 * releases any leased worker, and records success or the first error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Variables;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.AccountContribution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.ServerTasks;
using TargetManifest = CalvaDor.Orchestration.ServerTasks.TargetManifest;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.DeploymentTarget;
using Octopus.Shared.Configuration;
using Octopus.Variables;
using Octopus.Variables.Special;
using Serilog;

namespace CalvaDor.ExecutionsV2.Model.Executions;

/// <summary>
/// StartInternal runs once and HandleInternal runs for later messages. All progress lives in the
/// private-set properties below, so a later call can continue from where the previous call returned
/// an Executing outcome.
/// </summary>
public class NewActionDispatcherExecution : BaseDispatcherExecution
{
    /// <summary>
    /// TargetManifest starts null and is only assigned in StartInternal. Property gathering,
    /// ProcessOidcTokens and the Start* methods all dereference it, so they rely on StartInternal
    /// having run first.
    /// </summary>
    public NewActionDispatcherExecution(DispatcherExecutionId id) : base(id) => TargetManifest = null;

    /// <summary>
    /// Set once in StartInternal from the handler's worker decision. GetExecutionLocation and
    /// ProcessExecutionOutcome read it on later calls, which keeps an on-target run on the target
    /// after a message resumes the execution.
    /// </summary>
    public bool IsExecutingOnDeploymentTarget { get; private set; }
    /// <summary>
    /// Assigned only in StartExecutionOnDeploymentTarget. ProcessExecutionOutcome reads it after a
    /// successful on-target run to decide whether to plan retention, so it stays false on both
    /// worker paths.
    /// </summary>
    public bool RequiresRetentionPolicyPlanning { get; private set; }
    /// <summary>
    /// Non-null while a guidance run is in progress.
    /// ProcessGuidanceForNewActionDispatcherExecutionOutcome clears it once that run's outcome is
    /// complete, which stops HandleInternal from routing further messages to it.
    /// </summary>
    public GuidanceForNewActionDispatcherExecution GuidanceForNewActionDispatcherExecution { get; private set; }
    /// <summary>
    /// Created only on the leased-worker path and kept after leasing completes.
    /// StartExecutionOnLeasedWorker reads the worker from it, and ProcessExecutionOutcome uses its
    /// presence to decide whether a release must start.
    /// </summary>
    public BaseWorkerLeasingExecution WorkerLeasingExecution { get; private set; }
    /// <summary>
    /// Set by ProcessExecutionOutcome when a lease exists, and cleared by
    /// ProcessWorkerReleasingExecutionOutcome once the release outcome is complete.
    /// </summary>
    public BaseWorkerReleasingExecution WorkerReleasingExecution { get; private set; }
    /// <summary>
    /// Holds the first error recorded by StoreCurrentExecutionError. Later errors, for example from
    /// a worker release, never replace it, so the final failure reports the original cause.
    /// </summary>
    public KnownExecutionError ErrorDetected { get; private set; }
    public TargetManifest TargetManifest { get; private set; }

    protected override async Task<ExecutionOutcome> StartInternal(DispatcherExecutionProps dispatcherExecutionProps, IExecutionCancellation executionCancellation)
    {
        var taskLog = dispatcherExecutionProps.TaskLogForActionAndTarget;

        // A missing handler throws instead of producing a failed outcome. The handler is needed
        // for the worker decision here and later for input migration, account contribution and the
        // log description.
        var actionHandler = await GetActionHandlerOrThrow(dispatcherExecutionProps, executionCancellation);
        var actionCommand = dispatcherExecutionProps.ActionCommand;
        var target = dispatcherExecutionProps.DeploymentTarget;
        var tagTestFactory = dispatcherExecutionProps.StepExecutionProps.TagTesterFactory;
        // These variables are scoped to this target through the tag tester factory and wrapped
        // read-only. They are used only for the worker decision; later steps read variables from
        // TargetManifest instead.
        var variables = new ImmutableVariableDictionary(actionCommand.GetVariables(tagTestFactory, target).ToDictionary());
        var (willExecuteOnAWorker, exception) = actionCommand.Action.WillExecuteOnAWorker(actionHandler, target, variables);

        // A failed worker decision ends the action before any lease, guidance or location
        // variables exist, so returning the failure directly leaves nothing to release.
        if (exception != null)
        {
            return ExecutionOutcome.Failed(
                KnownExecutionError.CreateActivityFailedError(exception.Message)
            );
        }

        IsExecutingOnDeploymentTarget = !willExecuteOnAWorker;

        if (IsExecutingOnDeploymentTarget)
        {
            // On-target runs publish their execution-location output variables immediately with no
            // worker. The worker paths publish theirs later: the built-in worker in
            // StartWithProperties, and the leased worker once its worker is known.
            actionCommand.ContributeExecutionContextOutputVariablesForAction(SpecialVariables.Action.ExecutionContext.ExecutionLocation.DeploymentTarget, dispatcherExecutionProps.DeploymentTarget, null, taskLog, dispatcherExecutionProps.StepExecutionProps.TagTesterFactory);
        }

        // The manifest's VariableCollection is the mutable set that later steps write into, such
        // as worker pool variables and OIDC results. Its read-only snapshots feed migration,
        // account contribution, retention and guidance.
        TargetManifest = actionCommand.GetTargetManifest(dispatcherExecutionProps.StepExecutionProps.TagTesterFactory, taskLog, dispatcherExecutionProps.DeploymentTarget);

        // For a leased worker, properties are gathered only after the lease succeeds, through
        // ProcessWorkerLeasingExecutionOutcome. The deployment-target and built-in-worker paths
        // gather properties right away.
        var executionLocation = await GetExecutionLocation(dispatcherExecutionProps, executionCancellation);

        if (executionLocation.OnLeasedWorker)
        {
            return await LeaseWorker(dispatcherExecutionProps, executionCancellation);
        }

        return await PrepareProperties(dispatcherExecutionProps,
            actionCommand,
            actionHandler,
            target,
            taskLog,
            tagTestFactory,
            executionCancellation);
    }

    /// <summary>
    /// Shared by the first start and by the resume after a successful lease. An error goes through
    /// ProcessExecutionOutcome, so an already leased worker is released. Executing means OIDC
    /// tokens were requested and the run now waits for a token event. Anything else means the
    /// properties are ready and dispatch starts.
    /// </summary>
    private async Task<ExecutionOutcome> PrepareProperties(DispatcherExecutionProps dispatcherExecutionProps,
        ActionCommand actionCommand,
        Server.Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandler actionHandler,
        ExecutionsDeploymentTarget target,
        ITaskLog taskLog,
        BaseTagTesterFactory tagTestFactory,
        IExecutionCancellation executionCancellation)
    {
        var getPropertiesUsedInDispatchActionOutcome = await GetPropertiesUsedInDispatchAction(
            dispatcherExecutionProps,
            actionCommand,
            target,
            taskLog,
            actionHandler,
            dispatcherExecutionProps.StepExecutionProps.AccountContributor,
            dispatcherExecutionProps.StepExecutionProps.StepPackageTargetInputVersionMigrator,
            dispatcherExecutionProps.StepExecutionProps.ProxyConfiguration,
            dispatcherExecutionProps.StepExecutionProps.ActionContainerDetailsService,
            executionCancellation);

        var executionOutcome = getPropertiesUsedInDispatchActionOutcome.ExecutionOutcome;

        if (executionOutcome.HasError)
        {
            return await ProcessExecutionOutcome(dispatcherExecutionProps, executionOutcome, executionCancellation);
        }

        // This Executing outcome comes from StartOidcTokenRequest and carries the token-request
        // side effect as a message. It is returned unchanged so the message is sent out.
        if (executionOutcome.Status == ExecutionStatus.Executing)
        {
            return executionOutcome;
        }

        // The gathered record itself is passed on, because it carries the container details and
        // timeout alongside its outcome.
        var propertiesUsedInDispatchAction = getPropertiesUsedInDispatchActionOutcome;

        return await StartWithProperties(propertiesUsedInDispatchAction, dispatcherExecutionProps, actionCommand, actionHandler, target, taskLog, tagTestFactory, executionCancellation);
    }

    /// <summary>
    /// The execution location is recomputed here rather than passed in. This method is also reached
    /// from ProcessOidcTokens after a message, where only the stored on-target flag and the
    /// resolver's answer are available.
    /// </summary>
    private async Task<ExecutionOutcome> StartWithProperties(
        PropertiesUsedInDispatchAction propertiesUsedInDispatchAction,
        DispatcherExecutionProps dispatcherExecutionProps,
        ActionCommand actionCommand,
        Server.Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandler actionHandler,
        ExecutionsDeploymentTarget target,
        ITaskLog taskLog,
        BaseTagTesterFactory tagTestFactory,
        IExecutionCancellation executionCancellation)
    {
        var executionLocation = await GetExecutionLocation(dispatcherExecutionProps, executionCancellation);

        if (executionLocation.OnDeploymentTarget)
        {
            // OnDeploymentTarget being true guarantees executionLocation.DeploymentTarget is
            // non-null through its MemberNotNullWhen attribute.
            return await StartExecutionOnDeploymentTarget(propertiesUsedInDispatchAction, dispatcherExecutionProps, actionCommand, actionHandler, executionLocation.DeploymentTarget, executionCancellation);
        }

        if (executionLocation.OnBuiltInWorker)
        {
            // The built-in worker publishes its location as Server with no worker object, before
            // the worker pool variables are contributed inside StartExecutionOnBuiltInWorker.
            actionCommand.ContributeExecutionContextOutputVariablesForAction(SpecialVariables.Action.ExecutionContext.ExecutionLocation.Server, target, null, taskLog, tagTestFactory);
            return await StartExecutionOnBuiltInWorker(propertiesUsedInDispatchAction, dispatcherExecutionProps, actionCommand, actionHandler, target, taskLog, executionCancellation);
        }

        // Neither the target nor the built-in worker applies, so this path expects
        // WorkerLeasingExecution to hold a completed lease.
        return await StartExecutionOnLeasedWorker(propertiesUsedInDispatchAction, dispatcherExecutionProps, actionCommand, actionHandler, target, taskLog, executionCancellation);
    }

    private async Task<ExecutionOutcome> LeaseWorker(DispatcherExecutionProps dispatcherExecutionProps, IExecutionCancellation executionCancellation)
    {
        // The new leasing execution is stored before it starts. While its IsCompleted is false,
        // HandleInternal routes every non-OIDC message to it.
        WorkerLeasingExecution = dispatcherExecutionProps.StepExecutionProps.WorkerLeasingExecutionFactory();

        var executionOutcome = await WorkerLeasingExecution.Start(dispatcherExecutionProps, executionCancellation);
        return await ProcessWorkerLeasingExecutionOutcome(dispatcherExecutionProps, executionOutcome, executionCancellation);
    }

    /// <summary>
    /// Built fresh at each use from the current TargetManifest. It also creates an action executor
    /// factory configured by the no-op-when-skipping feature toggle, along with the offline drop
    /// executor factory from the step props.
    /// </summary>
    private NewActionDispatcherExecutionProps CreateNewActionDispatcherExecutionProps(DispatcherExecutionProps dispatcherExecutionProps)
    {
        return new NewActionDispatcherExecutionProps(
            dispatcherExecutionProps,
            TargetManifest,
            new ActionExecutorExecutionFactory(dispatcherExecutionProps.StepExecutionProps.ExecutionFeatureToggles.UseNoOpCommandWhenSkippingInDeployPackageStepFeatureToggle),
            dispatcherExecutionProps.StepExecutionProps.OfflineDropOperationExecutorFactory);
    }

    /// <summary>
    /// OIDC events are matched by type first, whatever child execution is active. The remaining
    /// cases are guarded by state and tested in order, so an unfinished lease takes precedence over
    /// a guidance run, and a guidance run takes precedence over a release.
    /// </summary>
    protected override async Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps dispatcherExecutionProps, IMessage message, IExecutionCancellation executionCancellation)
    {
        switch (message)
        {
            case OidcTokensGeneratedServiceBusEvent oidcTokensGeneratedServiceBusEvent:
                // IgnoreIfNotOfInterest returns Executing for an event addressed to another action
                // execution. It returns null for a matching event, and the ?? then processes the
                // tokens.
                return IgnoreIfNotOfInterest(dispatcherExecutionProps, oidcTokensGeneratedServiceBusEvent.ActionExecutionId) ??
                    await ProcessOidcTokens(dispatcherExecutionProps,
                    oidcTokensGeneratedServiceBusEvent,
                    executionCancellation);

            case OidcTokenGenerationFailedServiceBusEvent oidcTokenGenerationFailedServiceBusEvent:
                // A token failure ends the action through ProcessExecutionOutcome like any other
                // error, so a held lease is still released and the message becomes the recorded
                // error.
                return IgnoreIfNotOfInterest(dispatcherExecutionProps, oidcTokenGenerationFailedServiceBusEvent.ActionExecutionId) ??
                    await ProcessExecutionOutcome(dispatcherExecutionProps,
                        ExecutionOutcome.Failed(KnownExecutionError.CreateGeneralError(oidcTokenGenerationFailedServiceBusEvent.ErrorMessage.Value)),
                        executionCancellation);

            // The property pattern matches only a non-null lease that has not completed. A
            // completed lease falls through to the guidance or release cases.
            case var _ when WorkerLeasingExecution is { IsCompleted: false }:
                {
                    var workerLeasingExecutionOutcome = await WorkerLeasingExecution.Handle(dispatcherExecutionProps, message, executionCancellation);
                    return await ProcessWorkerLeasingExecutionOutcome(dispatcherExecutionProps, workerLeasingExecutionOutcome, executionCancellation);
                }

            // Props are rebuilt for each message so the guidance run sees the current
            // TargetManifest.
            case var _ when GuidanceForNewActionDispatcherExecution != null:
                {
                    var newActionDispatcherExecutionProps = CreateNewActionDispatcherExecutionProps(dispatcherExecutionProps);
                    var executionOutcome = await GuidanceForNewActionDispatcherExecution.Handle(newActionDispatcherExecutionProps, message, executionCancellation);
                    return await ProcessGuidanceForNewActionDispatcherExecutionOutcome(dispatcherExecutionProps, executionOutcome, executionCancellation);
                }

            case var _ when WorkerReleasingExecution != null:
                {
                    var executionOutcome = await WorkerReleasingExecution.Handle(dispatcherExecutionProps, message, executionCancellation);
                    return ProcessWorkerReleasingExecutionOutcome(dispatcherExecutionProps, executionOutcome);
                }

            // Reached when no lease is running and neither a guidance run nor a release is held,
            // so there is no child execution the message could belong to.
            default:
                throw new InvalidOperationException("This should not happen! We failed to find Execution to progress.");
        }
    }

    /// <summary>
    /// Clearing the guidance run on completion lets the next message, such as one from a worker
    /// release, fall through to the WorkerReleasingExecution case in HandleInternal.
    /// </summary>
    private async Task<ExecutionOutcome> ProcessGuidanceForNewActionDispatcherExecutionOutcome(
        DispatcherExecutionProps dispatcherExecutionProps,
        ExecutionOutcome guidanceExecutionOutcome,
        IExecutionCancellation executionCancellation)
    {
        if (guidanceExecutionOutcome.IsComplete)
        {
            GuidanceForNewActionDispatcherExecution = null;
        }

        return await ProcessExecutionOutcome(dispatcherExecutionProps, guidanceExecutionOutcome, executionCancellation);
    }

    /// <summary>
    /// A release is the last step of every leased path, so its outcome goes straight to
    /// GetFinalResultAndSetState without the planning in ProcessExecutionOutcome.
    /// </summary>
    private ExecutionOutcome ProcessWorkerReleasingExecutionOutcome(
        DispatcherExecutionProps dispatcherExecutionProps,
        ExecutionOutcome workerReleasingExecutionOutcome)
    {
        if (workerReleasingExecutionOutcome.IsComplete)
        {
            WorkerReleasingExecution = null;
        }

        return GetFinalResultAndSetState(dispatcherExecutionProps, workerReleasingExecutionOutcome);
    }

    /// <summary>
    /// For example, when this dispatcher's id differs from the event's id, the result is Executing
    /// and the execution keeps waiting. When the ids are equal, the result is null so the caller
    /// handles the event.
    /// </summary>
    static ExecutionOutcome? IgnoreIfNotOfInterest(DispatcherExecutionProps dispatcherExecutionProps, ActionExecutionId actionExecutionId)
    {
        return dispatcherExecutionProps.ActionExecutionId != actionExecutionId ? ExecutionOutcome.Executing() : null;
    }

    /// <summary>
    /// Resumes property gathering after a token event. It maps each returned result, writes it into
    /// the manifest variables, and updates sensitive values and logs. It then continues past input
    /// migration and account contribution, which already ran before the tokens were requested.
    /// </summary>
    private async Task<ExecutionOutcome> ProcessOidcTokens(
        DispatcherExecutionProps dispatcherExecutionProps,
        OidcTokensGeneratedServiceBusEvent oidcTokensGeneratedServiceBusEvent,
        IExecutionCancellation executionCancellation)
    {
        var taskLog = dispatcherExecutionProps.TaskLogForActionAndTarget;

        var oidcTokenRequestResults = oidcTokensGeneratedServiceBusEvent.OidcTokenRequestResults
            .Select(MapFromOidcTokenRequestResultDtoToOidcTokenRequestResult.Map)
            .ToList();

        var oidcTokenContributor = new OidcTokenContributor();

        foreach (var oidcTokenRequestResult in oidcTokenRequestResults)
        {
            // TargetManifest is always set here, because a token request can only come from
            // property gathering, which runs after StartInternal assigns it.
            oidcTokenContributor.ContributeOidcResult(TargetManifest.VariableCollection, oidcTokenRequestResult);
            oidcTokenRequestResult.UpdateSensitiveValuesAndWriteLogs(taskLog);
        }

        var propertiesUsedInDispatchActionOutcome = await ContinueToGetPropertiesUsedInDispatchActionAfterAccountContribution(taskLog,
            dispatcherExecutionProps.StepExecutionProps.ProxyConfiguration,
            dispatcherExecutionProps.StepExecutionProps.ActionContainerDetailsService,
            executionCancellation);

        // Only an error needs checking. The post-contribution step returns either a failure or a
        // Complete outcome, never Executing.
        if (propertiesUsedInDispatchActionOutcome.ExecutionOutcome.HasError)
        {
            return await ProcessExecutionOutcome(dispatcherExecutionProps, propertiesUsedInDispatchActionOutcome.ExecutionOutcome, executionCancellation);
        }

        var propertiesUsedInDispatchAction = propertiesUsedInDispatchActionOutcome;

        return await StartWithProperties(
            propertiesUsedInDispatchAction,
            dispatcherExecutionProps,
            dispatcherExecutionProps.ActionCommand,
            await GetActionHandlerOrThrow(dispatcherExecutionProps, executionCancellation),
            dispatcherExecutionProps.DeploymentTarget,
            taskLog,
            dispatcherExecutionProps.StepExecutionProps.TagTesterFactory,
            executionCancellation);
    }

    /// <summary>
    /// Within this class it builds the text for the Verbose "Executing" log line written by
    /// StartActionDispatcherExecution.
    /// </summary>
    public static string GetActionDescription(ActionCommand actionCommand, Server.Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandler actionHandler, string targetName)
    {
        // For example, "Deploy web (type Script) on CalvaDor ". Note the trailing space.
        return $"{actionCommand.Action.Name} (type {actionHandler.Name}) on {targetName} ";
    }

    private async Task<ExecutionOutcome> StartExecutionOnDeploymentTarget(PropertiesUsedInDispatchAction propertiesUsedInDispatchAction,
        DispatcherExecutionProps dispatcherExecutionProps,
        ActionCommand actionCommand,
        Server.Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandler actionHandler,
        ExecutionsDeploymentTarget deploymentTarget,
        IExecutionCancellation executionCancellation)
    {
        // The retention decision uses the manifest variables as they stand after property
        // gathering. The planning it enables happens only later in ProcessExecutionOutcome, after
        // a successful run.
        RequiresRetentionPolicyPlanning = actionCommand.RequiresRetentionPolicyPlanning(deploymentTarget, TargetManifest.GetReadOnlyVariables());

        // The target's id becomes the machine id and there is no worker. The package-worker flag
        // falls back to false when no lease is held.
        var actionExecutorExecutionSpecification = new ActionExecutorExecution.Specification(ActionExecutorExecution.ExecutionLocation.OnDeploymentTarget,
            deploymentTarget.Id.ToMachineId(),
            null,
            WorkerLeasingExecution?.IsUsingPackageWorker ?? false,
            propertiesUsedInDispatchAction.ActionContainerDetails);

        // Stored before starting so that messages belonging to the guidance run can be routed to
        // it by HandleInternal.
        GuidanceForNewActionDispatcherExecution = CreateGuidanceForNewActionDispatcherExecution(actionCommand,
            TargetManifest,
            actionExecutorExecutionSpecification,
            propertiesUsedInDispatchAction.ExecutionTimeout);

        var newActionDispatcherExecutionProps = CreateNewActionDispatcherExecutionProps(dispatcherExecutionProps);

        var propertyExecutionOutcome = propertiesUsedInDispatchAction.ExecutionOutcome;

        var actionExecutionOutcome = await StartActionDispatcherExecution(newActionDispatcherExecutionProps,
            GuidanceForNewActionDispatcherExecution,
            GetActionDescription(actionCommand, actionHandler, deploymentTarget.Name),
            executionCancellation);

        // The properties outcome and the guidance start outcome are combined into one outcome, so
        // a single result goes on for processing.
        var startActionDispatcherExecutionOutcome = ExecutionOutcome.Aggregate([propertyExecutionOutcome, actionExecutionOutcome]);

        return await ProcessGuidanceForNewActionDispatcherExecutionOutcome(dispatcherExecutionProps, startActionDispatcherExecutionOutcome, executionCancellation);
    }

    async Task<ExecutionOutcome> StartExecutionOnBuiltInWorker(PropertiesUsedInDispatchAction propertiesUsedInDispatchAction,
        DispatcherExecutionProps dispatcherExecutionProps,
        ActionCommand actionCommand,
        Server.Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandler actionHandler,
        ExecutionsDeploymentTarget deploymentTarget,
        ITaskLog taskLogForActionAndTarget,
        IExecutionCancellation executionCancellation)
    {
        // Worker pool variables are written into the manifest before the guidance run is created.
        // CreateGuidanceForNewActionDispatcherExecution snapshots the read-only variables, so
        // reversing the order would leave them out of the action.
        var workerPool = await dispatcherExecutionProps.StepExecutionProps.WorkerPoolProvider.GetPoolFromWorkerPoolId(actionCommand.Action.WorkerPoolId, deploymentTarget, executionCancellation.OperationCancellationToken);
        workerPool.ContributeVariables(TargetManifest.VariableCollection);

        var actionExecutorExecutionSpecification = new ActionExecutorExecution.Specification(
            ActionExecutorExecution.ExecutionLocation.OnBuiltInWorker,
            deploymentTarget?.Id.ToMachineId(),
            null,
            WorkerLeasingExecution?.IsUsingPackageWorker ?? false,
            propertiesUsedInDispatchAction.ActionContainerDetails);

        GuidanceForNewActionDispatcherExecution = CreateGuidanceForNewActionDispatcherExecution(
            actionCommand,
            TargetManifest,
            actionExecutorExecutionSpecification,
            propertiesUsedInDispatchAction.ExecutionTimeout);

        var newActionDispatcherExecutionProps = CreateNewActionDispatcherExecutionProps(dispatcherExecutionProps);

        var propertyExecutionOutcome = propertiesUsedInDispatchAction.ExecutionOutcome;

        var actionExecutionOutcome = await StartActionDispatcherExecution(
            newActionDispatcherExecutionProps,
            GuidanceForNewActionDispatcherExecution,
            GetActionDescription(actionCommand, actionHandler, "CalvaDor"),
            executionCancellation);

        var startActionDispatcherExecutionOutcome = ExecutionOutcome.Aggregate([propertyExecutionOutcome, actionExecutionOutcome]);

        return await ProcessGuidanceForNewActionDispatcherExecutionOutcome(
            dispatcherExecutionProps,
            startActionDispatcherExecutionOutcome,
            executionCancellation);
    }

    /// <summary>
    /// The common exit for finished outcomes. Executing passes straight through. After a successful
    /// on-target run it plans offline-drop collection and then retention, returning the first
    /// planning error as a failure. It then starts a worker release if a lease exists, or otherwise
    /// settles the final result.
    /// </summary>
    private async Task<ExecutionOutcome> ProcessExecutionOutcome(DispatcherExecutionProps dispatcherExecutionProps,
        ExecutionOutcome executionOutcome, IExecutionCancellation executionCancellation)
    {
        if (executionOutcome.Status == ExecutionStatus.Executing)
        {
            return executionOutcome;
        }

        // Only successful runs that stayed on a real deployment target get offline-drop and
        // retention planning. Worker runs and failures skip it.
        if (!executionOutcome.HasError && IsExecutingOnDeploymentTarget && dispatcherExecutionProps.DeploymentTarget != null)
        {
            var actionCommand = dispatcherExecutionProps.ActionCommand;
            var deploymentTarget = dispatcherExecutionProps.DeploymentTarget;
            var taskLog = dispatcherExecutionProps.TaskLogForActionAndTarget;
            var tagTesterFactory = dispatcherExecutionProps.StepExecutionProps.TagTesterFactory;
            var taskLogRoot = dispatcherExecutionProps.RootTaskLog;

            //Offline drop preparation logic //
            if (deploymentTarget.Endpoint is ExecutionsOfflineDropEndpoint { ExecutionsOfflineDropDestination.OfflineDropDestinationType: ExecutionsOfflineDropDestinationType.Folder })
            {
                var offlineArtifactCollectionExecutionError = await actionCommand.PlanOfflineArtifactCollection(deploymentTarget, taskLog, executionCancellation);
                if (offlineArtifactCollectionExecutionError != null)
                {
                    return ExecutionOutcome.Failed(offlineArtifactCollectionExecutionError);
                }
            }

            //Retention and cleanup logic //
            if (RequiresRetentionPolicyPlanning)
            {
                var retentionExecutionError = await actionCommand.PlanRetentionPolicy(deploymentTarget, tagTesterFactory, taskLogRoot, taskLog, executionCancellation);
                if (retentionExecutionError != null)
                {
                    return ExecutionOutcome.Failed(retentionExecutionError);
                }
            }
        }

        // When a lease exists, the release outcome is combined with the action's outcome. The
        // final result is then decided from both, while the release may still be in progress.
        if (WorkerLeasingExecution != null)
        {
            WorkerReleasingExecution = WorkerLeasingExecution.GetWorkerReleasingExecution();
            var workerReleasingExecutionOutcome = await WorkerReleasingExecution.Start(dispatcherExecutionProps, executionCancellation);
            return ProcessWorkerReleasingExecutionOutcome(dispatcherExecutionProps, ExecutionOutcome.Aggregate([workerReleasingExecutionOutcome, executionOutcome]));
        }

        return GetFinalResultAndSetState(dispatcherExecutionProps, executionOutcome);
    }

    /// <summary>
    /// An Executing lease outcome means leasing is still waiting. A failed lease goes to
    /// ProcessExecutionOutcome, where the held WorkerLeasingExecution triggers a release. A
    /// successful lease resumes at PrepareProperties, re-resolving the handler because it is not
    /// stored.
    /// </summary>
    private async Task<ExecutionOutcome> ProcessWorkerLeasingExecutionOutcome(DispatcherExecutionProps dispatcherExecutionProps,
        ExecutionOutcome workerLeasingExecutionOutcome,
        IExecutionCancellation executionCancellation)
    {
        if (workerLeasingExecutionOutcome.Status == ExecutionStatus.Executing)
        {
            return workerLeasingExecutionOutcome;
        }

        if (workerLeasingExecutionOutcome.HasError)
        {
            return await ProcessExecutionOutcome(dispatcherExecutionProps, workerLeasingExecutionOutcome, executionCancellation);
        }

        return await PrepareProperties(dispatcherExecutionProps,
            dispatcherExecutionProps.ActionCommand,
            await GetActionHandlerOrThrow(dispatcherExecutionProps, executionCancellation),
            dispatcherExecutionProps.DeploymentTarget,
            dispatcherExecutionProps.TaskLogForActionAndTarget,
            dispatcherExecutionProps.StepExecutionProps.TagTesterFactory,
            executionCancellation);
    }

    async Task<ExecutionOutcome> StartExecutionOnLeasedWorker(PropertiesUsedInDispatchAction propertiesUsedInDispatchAction,
        DispatcherExecutionProps dispatcherExecutionProps,
        ActionCommand actionCommand,
        Server.Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandler actionHandler,
        ExecutionsDeploymentTarget deploymentTarget,
        ITaskLog taskLogForActionAndTarget,
        IExecutionCancellation executionCancellation)
    {
        var workerPool = await dispatcherExecutionProps.StepExecutionProps.WorkerPoolProvider.GetPoolFromWorkerPoolId(actionCommand.Action.WorkerPoolId, deploymentTarget, executionCancellation.OperationCancellationToken);
        // The pool's variables go into the manifest before the guidance run snapshots it, as on
        // the built-in path.
        workerPool.ContributeVariables(TargetManifest.VariableCollection);

        // Throws if no lease is held. This path expects LeaseWorker to have completed earlier.
        var executingWorker = GetWorkerLeasingExecutionOrThrow().GetWorkerOrThrow();

        // The leased worker's location variables are published here, once the worker is known,
        // unlike the other two paths.
        actionCommand.ContributeExecutionContextOutputVariablesForAction(SpecialVariables.Action.ExecutionContext.ExecutionLocation.Worker, dispatcherExecutionProps.DeploymentTarget, executingWorker, dispatcherExecutionProps.TaskLogForActionAndTarget, dispatcherExecutionProps.StepExecutionProps.TagTesterFactory);

        var actionExecutorExecutionSpecification = new ActionExecutorExecution.Specification(
            ActionExecutorExecution.ExecutionLocation.OnLeasedWorker,
            deploymentTarget?.Id.ToMachineId(),
            executingWorker,
            WorkerLeasingExecution?.IsUsingPackageWorker ?? false,
            propertiesUsedInDispatchAction.ActionContainerDetails);

        GuidanceForNewActionDispatcherExecution = CreateGuidanceForNewActionDispatcherExecution(actionCommand,
            TargetManifest,
            actionExecutorExecutionSpecification,
            propertiesUsedInDispatchAction.ExecutionTimeout);

        var newActionDispatcherExecutionProps = CreateNewActionDispatcherExecutionProps(dispatcherExecutionProps);

        var propertyExecutionOutcome = propertiesUsedInDispatchAction.ExecutionOutcome;

        var actionExecutionOutcome = await StartActionDispatcherExecution(
            newActionDispatcherExecutionProps,
            GuidanceForNewActionDispatcherExecution,
            GetActionDescription(actionCommand, actionHandler, executingWorker.Name),
            executionCancellation);

        var startActionDispatcherExecutionOutcome = ExecutionOutcome.Aggregate([propertyExecutionOutcome, actionExecutionOutcome]);

        return await ProcessGuidanceForNewActionDispatcherExecutionOutcome(
            dispatcherExecutionProps,
            startActionDispatcherExecutionOutcome,
            executionCancellation);
    }

    /// <summary>
    /// Moves any error into ErrorDetected and returns outcomes that are not complete with the error
    /// cleared. A complete outcome with no recorded error marks the action succeeded in the plan.
    /// For example, if the guidance run fails with error A and the release later completes cleanly,
    /// the result is Failed(A) carrying the release outcome's messages.
    /// </summary>
    private ExecutionOutcome GetFinalResultAndSetState(DispatcherExecutionProps dispatcherExecutionProps,
        ExecutionOutcome executionOutcome)
    {
        var result = StoreCurrentExecutionError(executionOutcome);

        if (!executionOutcome.IsComplete)
        {
            return result;
        }

        if (ErrorDetected == null)
        {
            var plannedAction = dispatcherExecutionProps.ActionCommand.Action;
            dispatcherExecutionProps.ExecutionPlan.ActionSucceeded(plannedAction);
            // The log names the target, falls back to the worker name, and uses an empty string
            // when neither exists.
            dispatcherExecutionProps.TaskLogForActionAndTarget.Verbose("Successfully finished " + plannedAction.Name + " on " + (dispatcherExecutionProps.DeploymentTarget?.Name ?? dispatcherExecutionProps.WorkerName ?? ""));
            return result;
        }

        // WithMessagesFrom keeps any messages on the final outcome while the failure reports the
        // first recorded error.
        return ExecutionOutcome.Failed(ErrorDetected).WithMessagesFrom(result);
    }

    private BaseWorkerLeasingExecution GetWorkerLeasingExecutionOrThrow()
    {
        return WorkerLeasingExecution ?? throw new InvalidOperationException("This should not happen! WorkerLeasingExecution must not be null at this stage of the execution.");
    }

    /// <summary>
    /// Returns an error-free copy so that an intermediate outcome, such as one still waiting on a
    /// worker release, does not end the execution early. ??= ensures only the first error is kept.
    /// </summary>
    private ExecutionOutcome StoreCurrentExecutionError(ExecutionOutcome executionOutcome)
    {
        if (!executionOutcome.HasError)
        {
            return executionOutcome;
        }

        ErrorDetected ??= executionOutcome.ExecutionError;
        return executionOutcome.ClearError();
    }

    /// <summary>
    /// Result.CreateAsync wraps the steps, and From turns any error into a failed outcome with null
    /// properties. Inputs are migrated to the handler's required version before account
    /// contribution. Outstanding OIDC token requests stop gathering with an Executing outcome;
    /// otherwise gathering continues directly.
    /// </summary>
    private async Task<PropertiesUsedInDispatchAction> GetPropertiesUsedInDispatchAction(
        DispatcherExecutionProps dispatcherExecutionProps,
        ActionCommand command,
        ExecutionsDeploymentTarget executionsDeploymentTarget,
        ITaskLog taskLogForTarget,
        Server.Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandler handler,
        IExecutionsAccountContributor accountContributor,
        IStepPackageTargetInputVersionMigrator targetVersionMigrator,
        IProxyConfiguration proxyConfiguration,
        IActionContainerDetailsService actionContainerDetailsService,
        IExecutionCancellation executionCancellation)
    {
        return PropertiesUsedInDispatchAction.From(await Result<PropertiesUsedInDispatchAction>.CreateAsync(async ect =>
            {
                Server.Extensibility.Sashimi.Server.Contracts.Variables.IActionAndTargetScopedVariables variablesSnapshot = TargetManifest.GetReadOnlyVariables();
                await targetVersionMigrator.UpdateInputsToRequiredVersion(executionsDeploymentTarget, handler, TargetManifest, variablesSnapshot, taskLogForTarget, ect.OperationCancellationToken);
                // A second snapshot is taken so account contribution sees any inputs the migrator
                // changed. The first snapshot predates the migration.
                Server.Extensibility.Sashimi.Server.Contracts.Variables.IActionAndTargetScopedVariables freshVariableSnapshotIncludingAnyInputMigration = TargetManifest.GetReadOnlyVariables();

                IReadOnlyList<OidcTokenRequest> outstandingOidcTokenRequests =
                    await accountContributor.ContributeAndGetOutstandingOidcTokenRequests(executionsDeploymentTarget,
                        command.Deployment.EnvironmentId, handler, TargetManifest, command, freshVariableSnapshotIncludingAnyInputMigration,
                        taskLogForTarget, ect.OperationCancellationToken);

                if (outstandingOidcTokenRequests.Count > 0)
                {
                    // Container details and timeout are left null here. ProcessOidcTokens fills
                    // them in after the token event by calling
                    // ContinueToGetPropertiesUsedInDispatchActionAfterAccountContribution.
                    return new PropertiesUsedInDispatchAction(null, null, StartOidcTokenRequest(dispatcherExecutionProps, outstandingOidcTokenRequests));
                }

                return await ContinueToGetPropertiesUsedInDispatchActionAfterAccountContribution(taskLogForTarget, proxyConfiguration, actionContainerDetailsService, ect);
            },
            executionCancellation));
    }

    /// <summary>
    /// Packs the process, machine, step and action execution ids with the mapped requests into one
    /// side-effect message on an Executing outcome. No properties exist until a token event
    /// arrives.
    /// </summary>
    private ExecutionOutcome StartOidcTokenRequest(DispatcherExecutionProps dispatcherExecutionProps,
        IReadOnlyList<OidcTokenRequest> outstandingOidcTokenRequests)
    {
        var actionExecutionId = dispatcherExecutionProps.ActionExecutionId;
        var stepExecutionId = dispatcherExecutionProps.StepExecutionId;
        var machineExecutionId = dispatcherExecutionProps.MachineExecutionId;
        var processExecutionId = dispatcherExecutionProps.StepExecutionProps.ProcessExecutionId;

        var oidcTokenRequestDtos = outstandingOidcTokenRequests
            .Select(MapFromOidcTokenRequestToOidcTokenRequestDto.Map)
            .ToArray();

        var requestOppenIdConnectTokensSideEffect = new RequestOidcTokensSideEffect(processExecutionId, machineExecutionId, stepExecutionId, actionExecutionId, oidcTokenRequestDtos);

        return ExecutionOutcome.Executing().WithMessages(requestOppenIdConnectTokensSideEffect);
    }

    /// <summary>
    /// Final gathering step, reached both directly and after token events. It registers sensitive
    /// values on the task log, then resolves container details and the timeout. Success always
    /// yields a Complete outcome.
    /// </summary>
    private async Task<PropertiesUsedInDispatchAction> ContinueToGetPropertiesUsedInDispatchActionAfterAccountContribution(
        ITaskLog taskLogForTarget,
        IProxyConfiguration proxyConfiguration,
        IActionContainerDetailsService actionContainerDetailsService,
        IExecutionCancellation executionCancellation)
    {
        return PropertiesUsedInDispatchAction.From(await Result<PropertiesUsedInDispatchAction>.CreateAsync(async ect =>
        {
            Server.Extensibility.Sashimi.Server.Contracts.Variables.IActionAndTargetScopedVariables variablesSnapshot = TargetManifest.GetReadOnlyVariables();

            // Runs after account and OIDC contribution on both paths, so any sensitive variables
            // those steps added to the manifest are masked too.
            taskLogForTarget.WithSensitiveValues(TargetManifest.GetSensitiveVariables().Select(v => v.Value).ToArray());
            // A missing proxy password is passed as an empty string instead of null.
            taskLogForTarget.WithSensitiveValues(new ProxyPasswordMaskValuesProvider().GetProxyPasswordMaskValues(proxyConfiguration.CustomProxyPassword ?? string.Empty).ToArray());

            var actionContainerDetails = await actionContainerDetailsService.ResolveDetailsFromVariables(variablesSnapshot, ect.OperationCancellationToken);
            var executionTimeout = GetExecutionTimeout(variablesSnapshot);
            return new PropertiesUsedInDispatchAction(actionContainerDetails, executionTimeout, ExecutionOutcome.Complete());
        }, executionCancellation));
    }

    /// <summary>
    /// For example, "15" gives 15 minutes and "2.5" gives 2.5 minutes, parsed with the current
    /// culture. "0", "-3", an empty value or non-numeric text give null.
    /// </summary>
    static TimeSpan? GetExecutionTimeout(Server.Extensibility.Sashimi.Server.Contracts.Variables.IActionAndTargetScopedVariables freshVariableSnapshotIncludingAnyInputMigration)
    {
        TimeSpan? timeout = null;

        if (double.TryParse(freshVariableSnapshotIncludingAnyInputMigration.Get(SpecialVariables.Action.ExecutionTimeout.Minutes), out var timeoutMinutes) && timeoutMinutes > 0)
        {
            timeout = TimeSpan.FromMinutes(timeoutMinutes);
        }

        return timeout;
    }

    record PropertiesUsedInDispatchAction(CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers.ActionContainerDetails? ActionContainerDetails, TimeSpan? ExecutionTimeout, ExecutionOutcome ExecutionOutcome)
    {
        /// <summary>
        /// On error, the container details and timeout are null and only the failed outcome is
        /// meaningful. Callers check HasError before using the other fields.
        /// </summary>
        public static PropertiesUsedInDispatchAction From(Result<PropertiesUsedInDispatchAction> result)
        {
            return result.HasError ? new PropertiesUsedInDispatchAction(null, null, ExecutionOutcome.Failed(result.Error)) : result.Value;
        }
    }

    static async Task<Server.Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandler> GetActionHandlerOrThrow(DispatcherExecutionProps dispatcherExecutionProps, IExecutionCancellation executionCancellation)
    {
        // Resolved on each call; the result is not cached on this instance.
        var actionHandler = await dispatcherExecutionProps.ActionHandlerResolver.Resolve(dispatcherExecutionProps.ActionCommand, executionCancellation.OperationCancellationToken);

        return actionHandler ?? throw new InvalidOperationException("This should not happen! We must have action handler at this stage of the execution.");
    }

    static GuidanceForNewActionDispatcherExecution CreateGuidanceForNewActionDispatcherExecution(
        ActionCommand actionCommand,
        TargetManifest targetManifest,
        ActionExecutorExecution.Specification actionExecutorExecutionSpecification,
        TimeSpan? executionTimeout)
    {
        // The retry execution receives a variable snapshot taken now, so variables contributed to
        // the manifest after this call are not seen by this guidance run.
        var actionRetryExecution = ActionRetryExecution.Create(actionCommand.Action,
            targetManifest.GetReadOnlyVariables(), actionExecutorExecutionSpecification, executionTimeout);

        // Each guidance run gets a new id.
        return new GuidanceForNewActionDispatcherExecution(new GuidanceExecutionId(), actionRetryExecution);
    }

    static async Task<ExecutionOutcome> StartActionDispatcherExecution(
        NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
        GuidanceForNewActionDispatcherExecution guidanceForNewActionDispatcherExecution,
        string actionDescription,
        IExecutionCancellation executionCancellation)
    {
        // The log line is written before the guidance run starts, so it appears even if starting
        // fails.
        newActionDispatcherExecutionProps.DispatcherExecutionProps.TaskLogForActionAndTarget.Verbose("Executing " + actionDescription);
        return await guidanceForNewActionDispatcherExecution.Start(newActionDispatcherExecutionProps, executionCancellation);
    }

    /// <summary>
    /// The stored on-target flag wins whenever a target exists. Otherwise the resolver is asked on
    /// each call, using the action's worker pool and the target, which may be null.
    /// </summary>
    private async Task<ExecutionLocation> GetExecutionLocation(DispatcherExecutionProps dispatcherExecutionProps, IExecutionCancellation executionCancellation)
    {
        var isCurrentlyExecutingOnDeploymentTarget = IsExecutingOnDeploymentTarget;

        if (isCurrentlyExecutingOnDeploymentTarget && dispatcherExecutionProps.DeploymentTarget != null)
        {
            return ExecutionLocation.ExecuteOnDeploymentTarget(dispatcherExecutionProps.DeploymentTarget);
        }

        var useBuiltInWorker = await dispatcherExecutionProps.StepExecutionProps.WouldLeaseBuiltInWorkerResolver.WouldRunOnBuiltInWorker(dispatcherExecutionProps.ActionCommand.Action.WorkerPoolId, dispatcherExecutionProps.DeploymentTarget, executionCancellation.OperationCancellationToken);
        return useBuiltInWorker ? ExecutionLocation.ExecuteOnBuiltInWorker() : ExecutionLocation.ExecuteOnLeasedWorker();
    }

    /// <summary>
    /// The factories guarantee exactly one of OnDeploymentTarget, OnBuiltInWorker and
    /// OnLeasedWorker is true. The target constructor sets a non-null target. The boolean
    /// constructor leaves the target null and picks built-in or leased.
    /// </summary>
    class ExecutionLocation
    {
        private readonly bool useBuiltInWorker;

        private ExecutionLocation(ExecutionsDeploymentTarget deploymentTarget) => DeploymentTarget = deploymentTarget;
        private ExecutionLocation(bool useBuiltInWorker) => this.useBuiltInWorker = useBuiltInWorker;

        public ExecutionsDeploymentTarget? DeploymentTarget { get; }

        /// <summary>
        /// Lets callers use DeploymentTarget without a null check once OnDeploymentTarget is true,
        /// as StartWithProperties does.
        /// </summary>
        [MemberNotNullWhen(true, "DeploymentTarget")]
        public bool OnDeploymentTarget => DeploymentTarget != null;
        public bool OnBuiltInWorker => !OnDeploymentTarget && useBuiltInWorker;

        public bool OnLeasedWorker => !OnDeploymentTarget && !useBuiltInWorker;

        public static ExecutionLocation ExecuteOnDeploymentTarget(ExecutionsDeploymentTarget deploymentTarget) => new(deploymentTarget);
        public static ExecutionLocation ExecuteOnBuiltInWorker() => new(true);

        public static ExecutionLocation ExecuteOnLeasedWorker() => new(false);
    }
}

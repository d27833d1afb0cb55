/*
 * Runs one deployment action, either on the deployment target itself or on a worker, which is
 * either the built-in worker or one leased from a pool. Dispatch finds a handler, or hands the
 * command to the fallback dispatcher when there is none. It then decides where the action runs,
 * migrates step inputs, adds account variables, masks sensitive values, and works out container
 * details and the timeout. InnerDispatch picks an executor and file namer for the chosen machine
 * and builds one handler context. It runs the action inside guidance and retry wrappers, and
 * afterwards plans offline artifact collection and retention for target runs. A leased worker's
 * releaser is kept in an instance field and disposed when Dispatch finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Model.Variables;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.FileNamers;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.DeploymentTarget;
using CalvaDor.Orchestration.Targets;
using Octopus.Shared;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.Workers;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Core.ExecutionsV2.ServiceMessages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Core.Features.Errors;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Model.Machines;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.Shared.Configuration;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;
using Octopus.Variables.Special;
using static Octopus.Variables.Special.SpecialVariables.Action;
using static Octopus.Variables.Special.SpecialVariables.Action.AutoRetry;
using static Octopus.Variables.Special.SpecialVariables.Action.ExecutionContext;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch
{
    /// <summary>
    /// Implements IActionDispatcher with handler-based execution. Its only mutable state is the
    /// worker releaser field, which GetLeasedWorker writes and Dispatch disposes.
    /// </summary>
    public class NewActionDispatcher : IActionDispatcher
    {
        readonly IExecutionsAccountContributor accountContributor;
        readonly IStepPackageTargetInputVersionMigrator targetVersionMigrator;
        readonly IProxyConfiguration proxyConfiguration;
        readonly IActionContainerDetailsService actionContainerDetailsService;
        /// <summary>
        /// Receives commands whose action type resolves to no handler. If this is null as well,
        /// GetHandler throws instead.
        /// </summary>
        readonly IFallbackActionDispatcher fallbackActionDispatcher;
        readonly IExecutorFactory executorFactory;
        readonly ITaskContext taskContext;
        readonly IBuiltInWorkerExecutorFactory builtInWorkerExecutorFactory;
        readonly IWorkerLeaserFactory leaserFactory;
        /// <summary>
        /// Answers whether an action's worker pool would resolve to the built-in worker rather than
        /// a leased one.
        /// </summary>
        readonly IWouldLeaseBuiltInWorker wouldLeaseBuiltInWorker;
        readonly IWorkerPoolProvider workerPoolProvider;
        readonly IEndpointService endpointService;
        /// <summary>
        /// Performs a single execution attempt. The retry and guidance wrappers in InnerDispatch
        /// call it once per attempt.
        /// </summary>
        readonly NewActionDispatcherDispatchAction newActionDispatcherDispatchAction;
        readonly IFileNamerFactory fileNamerFactory;
        readonly IActionHandlerContextAndServiceMessagesPublisher actionHandlerContextAndServiceMessagesPublisher;
        readonly IGuidance guidance;
        readonly IActionRetry actionRetry;
        readonly BaseTagTesterFactory tagTesterFactory;
        private readonly UseNoOpCommandWhenSkippingInDeployPackageStepFeatureToggle useNoOpCommandWhenSkippingFeatureToggle;
        /// <summary>
        /// Set only by GetLeasedWorker when a worker is leased for this dispatch. Dispatch's
        /// finally block disposes it to give the worker back.
        /// </summary>
        private ReleaseWorkersILeased? selfReleasingWorker;

        public NewActionDispatcher(
            IExecutionsAccountContributor accountContributor,
            IStepPackageTargetInputVersionMigrator targetVersionMigrator,
            IProxyConfiguration proxyConfiguration,
            IActionContainerDetailsService actionContainerDetailsService,
            IFallbackActionDispatcher fallbackActionDispatcher,
            IWouldLeaseBuiltInWorker wouldLeaseBuiltInWorker,
            IWorkerPoolProvider workerPoolProvider,
            IEndpointService endpointService,
            IExecutorFactory executorFactory,
            IWorkerLeaserFactory leaserFactory,
            ITaskContext taskContext,
            IBuiltInWorkerExecutorFactory builtInWorkerExecutorFactory,
            NewActionDispatcherDispatchAction newActionDispatcherDispatchAction,
            BaseTagTesterFactory tagTesterFactory,
            IFileNamerFactory fileNamerFactory,
            IActionHandlerContextAndServiceMessagesPublisher actionHandlerContextAndServiceMessagesPublisher,
            IGuidance guidance,
            IActionRetry actionRetry,
            UseNoOpCommandWhenSkippingInDeployPackageStepFeatureToggle useNoOpCommandWhenSkippingFeatureToggle)
        {
            this.accountContributor = accountContributor;
            this.targetVersionMigrator = targetVersionMigrator;
            this.proxyConfiguration = proxyConfiguration;
            this.actionContainerDetailsService = actionContainerDetailsService;
            this.fallbackActionDispatcher = fallbackActionDispatcher;
            this.wouldLeaseBuiltInWorker = wouldLeaseBuiltInWorker;
            this.workerPoolProvider = workerPoolProvider;
            this.endpointService = endpointService;
            this.executorFactory = executorFactory;
            this.leaserFactory = leaserFactory;
            this.taskContext = taskContext;
            this.builtInWorkerExecutorFactory = builtInWorkerExecutorFactory;
            this.newActionDispatcherDispatchAction = newActionDispatcherDispatchAction;
            this.tagTesterFactory = tagTesterFactory;
            this.fileNamerFactory = fileNamerFactory;
            this.actionHandlerContextAndServiceMessagesPublisher = actionHandlerContextAndServiceMessagesPublisher;
            this.guidance = guidance;
            this.actionRetry = actionRetry;
            this.useNoOpCommandWhenSkippingFeatureToggle = useNoOpCommandWhenSkippingFeatureToggle;
        }

        /// <summary>
        /// Resolves the handler, prepares the target manifest in a fixed order (input migration,
        /// then account contribution, then masking), and then runs InnerDispatch. Any leased worker
        /// is released even if execution throws.
        /// </summary>
        public async Task Dispatch(ActionCommand command, ExecutionsDeploymentTarget executionsDeploymentTarget, ITaskLog targetLogContext, ITaskLog taskLogRoot, IActionHandlerResolver actionHandlerResolver, Action? guidanceExcludeCallback = null, CancellationToken cancellationToken = default)
        {
            var handler = await GetHandler(command, actionHandlerResolver, cancellationToken);

            // A missing handler means the fallback dispatcher owns the whole action. No manifest
            // work, worker lease or release happens on this path.
            if (handler == null)
            {
                await fallbackActionDispatcher.Dispatch(command, executionsDeploymentTarget, targetLogContext, cancellationToken);
                return;
            }

            // These variables are built only to decide where the action runs. The manifest built
            // later supplies the variables used for execution.
            var variables = new ImmutableVariableDictionary(command
                .GetVariables(tagTesterFactory, executionsDeploymentTarget)
                .ToDictionary());

            // Any error reported by the location check is rethrown unchanged, before any manifest
            // or worker work is done.
            var (workerUsable, error) =
                command.Action.WillExecuteOnAWorker(handler, executionsDeploymentTarget, variables);

            if (error is not null)
            {
                throw error;
            }

            // Not being able to use a worker means the action runs on the deployment target.
            var executeOnDeploymentTarget = !workerUsable;

            if (executeOnDeploymentTarget)
            {
                // Execution-context output variables are recorded here only for target runs.
                // Worker and built-in runs record them in InnerDispatch, once the actual machine
                // is known.
                command.ContributeExecutionContextOutputVariablesForAction(ExecutionLocation.DeploymentTarget, executionsDeploymentTarget, null, targetLogContext, tagTesterFactory);
            }

            var targetManifest = command.GetTargetManifest(tagTesterFactory, targetLogContext, executionsDeploymentTarget);

            // This snapshot is taken before input migration and is passed to the migrator below.
            var variablesSnapshot = targetManifest.GetReadOnlyVariables();

            await targetVersionMigrator.UpdateInputsToRequiredVersion(executionsDeploymentTarget,
                handler,
                targetManifest,
                variablesSnapshot,
                targetLogContext,
                cancellationToken);

            // The manifest is read again after migration, so account contribution, container
            // details and the timeout all see the migrated inputs rather than the earlier
            // snapshot.
            var freshVariableSnapshotIncludingAnyInputMigration = targetManifest.GetReadOnlyVariables();

            await accountContributor.Contribute(executionsDeploymentTarget,
                command.Deployment.EnvironmentId,
                handler,
                targetManifest,
                command,
                freshVariableSnapshotIncludingAnyInputMigration,
                targetLogContext,
                cancellationToken);

            // Masking is registered after account contribution, so any sensitive variables that
            // step added to the manifest are hidden in the target log too.
            targetLogContext.WithSensitiveValues(targetManifest.GetSensitiveVariables().Select(v => v.Value).ToArray());
            // A missing custom proxy password is passed on as an empty string rather than null.
            targetLogContext.WithSensitiveValues(new ProxyPasswordMaskValuesProvider().GetProxyPasswordMaskValues(proxyConfiguration.CustomProxyPassword ?? string.Empty).ToArray());

            // Container details come from the post-migration variables and are shared by every
            // retry attempt later on.
            var actionContainerDetails = await actionContainerDetailsService.ResolveDetailsFromVariables(freshVariableSnapshotIncludingAnyInputMigration, cancellationToken);

            var executionTimeout = GetExecutionTimeout(freshVariableSnapshotIncludingAnyInputMigration);

            try
            {
                // The try/finally makes sure a worker leased inside InnerDispatch is released
                // whether the action succeeds, fails or is cancelled.
                await InnerDispatch(executeOnDeploymentTarget,
                    command,
                    executionsDeploymentTarget,
                    actionContainerDetails,
                    targetManifest,
                    targetLogContext,
                    taskLogRoot,
                    handler,
                    guidanceExcludeCallback,
                    executionTimeout,
                    cancellationToken);
            }
            finally
            {
                // Stays null when the action ran on the target or on the built-in worker, because
                // nothing was leased.
                if (selfReleasingWorker is not null)
                {
                    await selfReleasingWorker.DisposeAsync();
                }
            }
        }
        /// <summary>
        /// Returns null only when a fallback dispatcher exists. Without one, an unresolved action
        /// type becomes a ControlledFailureException that names the type.
        /// </summary>
        async Task<IActionHandler?> GetHandler(ActionCommand command, IActionHandlerResolver actionHandlerResolver, CancellationToken cancellationToken)
        {
            var handler = await actionHandlerResolver.Resolve(command, cancellationToken);

            if (fallbackActionDispatcher == null && handler == null)
            {
                throw new ControlledFailureException(
                    $"Could not find a handler for the action type {command.Action.ActionType}. The ID is either incorrect, from a new version of Octopus or the step has been deprecated.");
            }

            return handler;
        }

        /// <summary>
        /// Chooses the executor, file namer, staged package path and package acquisition info for
        /// the execution location. It then runs the action with guidance and retries, and finishes
        /// with target-only planning steps.
        /// </summary>
        async Task InnerDispatch(
            bool executeOnDeploymentTarget,
            ActionCommand actionCommand,
            ExecutionsDeploymentTarget executionsDeploymentTarget,
            ActionContainerDetails actionContainerDetails,
            TargetManifest targetManifest,
            ITaskLog targetLogContext,
            ITaskLog taskLogRoot,
            IActionHandler handler,
            Action? guidanceExcludeCallback,
            TimeSpan? executionTimeout,
            CancellationToken cancellationToken)
        {
            // One script ticket per dispatch, derived from the task ID. The executor and the
            // machine file namer on the same machine share it.
            var scriptTicket = ScriptTicketFactory.Create(taskContext.TaskId);

            IFileNamer fileNamer;
            string? stagedPackagePath;
            IEnumerable<PackageAcquisitionInformation>? packageAcquisitionInformation;
            IExecutor actionExecutor;

            // A null target falls through to the worker branch even when target execution was
            // requested.
            if (executeOnDeploymentTarget && executionsDeploymentTarget != null)
            {
                actionExecutor = await executorFactory.Create(executionsDeploymentTarget, scriptTicket, cancellationToken);

                fileNamer = fileNamerFactory.CreateForMachine(executionsDeploymentTarget, scriptTicket);

                // Staged packages are looked up by the target's machine ID. The path stays null
                // when nothing was staged for this machine.
                var deployTargetMachineId = executionsDeploymentTarget.Id.ToMachineId();
                var stagedPackage = actionCommand.GetStagedPackage(deployTargetMachineId);
                stagedPackagePath = stagedPackage?.FullPathOnRemoteMachine;

                packageAcquisitionInformation = actionCommand.GetPackageAcquisitionInformation(deployTargetMachineId);
            }
            else
            {
                // This worker is used only to find where packages were staged for the action. The
                // worker that actually runs the action is decided separately below.
                var packageWorker = leaserFactory.PackageWorkerForTarget(actionCommand.Action, executionsDeploymentTarget);

                (var shouldUseBuiltInWorker, stagedPackagePath, packageAcquisitionInformation) =
                    await GetPropertiesUseInActionExecutionOnWorker(
                        actionCommand,
                        executionsDeploymentTarget,
                        targetManifest,
                        packageWorker,
                        targetLogContext,
                        cancellationToken);

                if (shouldUseBuiltInWorker)
                {
                    // The built-in worker needs no script ticket. It gets the default file namer
                    // instead of a machine-specific one.
                    actionExecutor = await builtInWorkerExecutorFactory.Create(cancellationToken);

                    fileNamer = fileNamerFactory.CreateDefaultFileNamer();
                }
                else
                {
                    // Leasing here sets the releaser field that Dispatch disposes later.
                    var worker = await GetLeasedWorker(actionCommand, executionsDeploymentTarget, targetLogContext, cancellationToken);
                    // The worker's execution-context variables can only be recorded after the
                    // lease, because they depend on which worker was chosen.
                    actionCommand.ContributeExecutionContextOutputVariablesForAction(ExecutionLocation.Worker, executionsDeploymentTarget, worker, targetLogContext, tagTesterFactory);
                    actionExecutor = await executorFactory.Create(worker, scriptTicket, cancellationToken);
                    fileNamer = fileNamerFactory.CreateForMachine(worker, scriptTicket);
                }
            }
            // Decided before execution and only for target runs, using the manifest variables as
            // they stand at this point.
            var requiresRetentionPolicyPlanning = executeOnDeploymentTarget && actionCommand.RequiresRetentionPolicyPlanning(executionsDeploymentTarget, targetManifest.GetReadOnlyVariables());
            // This description includes the executor's target name. It is used both in the verbose
            // log and by guidance when reporting.
            var actionDescription = NewActionDispatcherExecution.GetActionDescription(actionCommand, handler, actionExecutor.TargetName);
            targetLogContext.Verbose($"Executing {actionDescription}");

            // The toggle is read once per dispatch and then fixed inside the handler context for
            // every attempt.
            var useNoOpCommandWhenSkipped = await useNoOpCommandWhenSkippingFeatureToggle.IsEnabled(cancellationToken);

            // The context and publisher are built once, so every retry attempt reuses the same
            // executor, file namer and package details.
            var (actionHandlerContext, serviceMessagesPublisher) = actionHandlerContextAndServiceMessagesPublisher.Get(
                actionCommand,
                executionsDeploymentTarget,
                targetManifest,
                targetLogContext,
                handler,
                actionExecutor,
                stagedPackagePath,
                packageAcquisitionInformation,
                actionContainerDetails,
                fileNamer,
                useNoOpCommandWhenSkipped,
                new NonResilientExecutionCancellation(cancellationToken));

            // Guidance is the outer layer and receives the description, the IsRequired flag and
            // the exclude callback. Retry sits inside it, and each retry attempt calls the
            // single-attempt dispatcher.
            await
                guidance.Execute(
                    async (ct) => await actionRetry.Execute(async ct =>
                    {
                        // Each attempt gets its own tracing activity, named after the handler,
                        // which is disposed when the attempt ends.
                        using var activity = ActivitySources.Default.StartActivity($"Execute Action '{handler.Name}'", ActivityKind.Internal);

                        try
                        {
                            await newActionDispatcherDispatchAction.Dispatch(
                                actionCommand,
                                executionsDeploymentTarget,
                                targetManifest,
                                targetLogContext,
                                handler,
                                actionHandlerContext,
                                actionExecutor,
                                executionTimeout,
                                actionContainerDetails,
                                serviceMessagesPublisher,
                                ct);
                        }
                        finally
                        {
                            // Runs after every attempt, whether it passed or failed. It reads the
                            // current auto-retry count from the manifest under a key indexed by
                            // this action's name.
                            var autoRetryCountVariableKey = SpecialVariables.IndexActionVariableByKey(AutoRetry.CurrentCount, actionCommand.Action.Name);
                            var autoRetryCount = targetManifest.GetVariables().Get(autoRetryCountVariableKey);

                            if (autoRetryCount is not null)
                            {
                                // The count is saved as an output variable under the plain
                                // CurrentCount name, so it becomes visible as this action's
                                // output.
                                var storeAutoRetryCountException = actionCommand.StoreOutputVariables(
                                    new[] { new OutputVariable(AutoRetry.CurrentCount, autoRetryCount) },
                                    tagTesterFactory,
                                    targetLogContext,
                                    executionsDeploymentTarget);

                                // Throwing from a finally block replaces any exception the attempt
                                // itself raised, so a storage failure is what retry and guidance
                                // will see.
                                if (storeAutoRetryCountException is not null)
                                {
                                    throw storeAutoRetryCountException;
                                }
                            }
                        }
                    }, targetLogContext, targetManifest, targetManifest.GetReadOnlyVariables(), actionCommand.Action, ct),
                    actionDescription,
                    actionCommand.Action.IsRequired,
                    targetLogContext,
                    guidanceExcludeCallback,
                    cancellationToken);

            // Only reached when guidance returns without throwing. Worker and built-in runs skip
            // both planning steps.
            if (executeOnDeploymentTarget)
            {
                await PlanOfflineArtifactCollection(actionCommand, executionsDeploymentTarget, targetLogContext, cancellationToken);

                if (requiresRetentionPolicyPlanning)
                {
                    // Uses the decision made before execution, not one based on the variables as
                    // they are after the action ran.
                    var requiresRetentionPlanningError = await actionCommand.PlanRetentionPolicy(executionsDeploymentTarget, tagTesterFactory, taskLogRoot, targetLogContext,
                        new NonResilientExecutionCancellation(cancellationToken));

                    if (requiresRetentionPlanningError is not null)
                    {
                        // A planning error becomes its known execution exception and propagates
                        // out through Dispatch's finally block.
                        throw requiresRetentionPlanningError.GetKnownExecutionException();
                    }
                }
            }
        }

        /// <summary>
        /// Leases a worker for this action and task and keeps the releaser in the field, so
        /// Dispatch can return the worker later. Only the worker itself is returned to the caller.
        /// </summary>
        async Task<ExecutionsWorker> GetLeasedWorker(
            ActionCommand command,
            ExecutionsDeploymentTarget deploymentTarget,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            selfReleasingWorker = await ReleaseWorkersILeased.NewWorkerReleaser(
                leaserFactory,
                endpointService,
                command.Action,
                taskContext.TaskId,
                deploymentTarget).Lease(taskLog, cancellationToken);

            return selfReleasingWorker.Worker;
        }

        /// <summary>
        /// Reads the timeout in minutes using current-culture parsing. For example, "30" gives 30
        /// minutes and "1.5" gives 90 seconds, while a missing, non-numeric, zero or negative value
        /// gives null, which means no timeout.
        /// </summary>
        static TimeSpan? GetExecutionTimeout(IActionAndTargetScopedVariables freshVariableSnapshotIncludingAnyInputMigration)
        {
            TimeSpan? executionTimeout = null;

            if (double.TryParse(freshVariableSnapshotIncludingAnyInputMigration.Get(ExecutionTimeout.Minutes), out var timeoutInMinutes) &&
                timeoutInMinutes > 0)
            {
                executionTimeout = TimeSpan.FromMinutes(timeoutInMinutes);
            }

            return executionTimeout;
        }

        /// <summary>
        /// Used only on the worker path. It adds the pool's variables, decides whether the built-in
        /// worker would run the action, and finds the staged package path that matches that choice.
        /// </summary>
        async Task<(bool ShouldUseBuiltInWorker, string? stagedPackagePath, IEnumerable<PackageAcquisitionInformation> PackageAcquisitionInformation)> GetPropertiesUseInActionExecutionOnWorker(
            ActionCommand command,
            ExecutionsDeploymentTarget executionsDeploymentTarget,
            TargetManifest targetManifest,
            ExecutionsWorker? packageWorker,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            var workerPool = await workerPoolProvider.GetPoolFromWorkerPoolId(command.Action.WorkerPoolId, executionsDeploymentTarget, cancellationToken);
            // Pool variables go into the manifest for both built-in and leased runs, before the
            // built-in decision is made.
            workerPool.ContributeVariables(targetManifest.VariableCollection);

            var shouldUseBuiltInWorker = await wouldLeaseBuiltInWorker.WouldRunOnBuiltInWorker(command.Action.WorkerPoolId, executionsDeploymentTarget, cancellationToken);

            string? stagedPackagePath = null;
            if (shouldUseBuiltInWorker)
            {
                // Contribute variables for the server package if the action will run on the built-in worker.
                stagedPackagePath = command.GetServerPackage()?.FullPath;
                // Recorded with the Server location and no worker object, because the built-in
                // worker is not a leased machine.
                command.ContributeExecutionContextOutputVariablesForAction(ExecutionLocation.Server, executionsDeploymentTarget, null, taskLog, tagTesterFactory);
            }
            else if (packageWorker?.Id is not null)
            {
                stagedPackagePath = command.GetStagedPackage(packageWorker.Id.ToMachineId())?.FullPathOnRemoteMachine;
            }

            // Acquisition info is requested with a null machine ID here, whereas the target path
            // passes the target's ID.
            var packageAcquisitionInformation = command.GetPackageAcquisitionInformation(null);

            return (shouldUseBuiltInWorker, stagedPackagePath, packageAcquisitionInformation);
        }

        /// <summary>
        /// Only targets with an offline drop endpoint whose destination type is File get artifact
        /// collection planning. Every other endpoint returns without doing anything.
        /// </summary>
        async Task PlanOfflineArtifactCollection(
            ActionCommand command,
            ExecutionsDeploymentTarget executionsDeploymentTarget,
            ITaskLog taskLogForTarget,
            CancellationToken cancellationToken)
        {
            // The cast yields null for any endpoint that is not an offline drop, which skips the
            // planning.
            var offlineDropTarget = executionsDeploymentTarget.Endpoint as ExecutionsOfflineDropEndpoint;

            if (offlineDropTarget != null && offlineDropTarget.ExecutionsOfflineDropDestination.OfflineDropDestinationType == ExecutionsOfflineDropDestinationType.File)
            {
                var requiresOfflinePackageDropPlanningError = await command.PlanOfflineArtifactCollection(
                    executionsDeploymentTarget, taskLogForTarget, new NonResilientExecutionCancellation(cancellationToken));

                if (requiresOfflinePackageDropPlanningError is not null)
                {
                    // A planning failure becomes its known execution exception, just as retention
                    // planning errors do.
                    throw requiresOfflinePackageDropPlanningError.GetKnownExecutionException();
                }
            }
        }
    }
}

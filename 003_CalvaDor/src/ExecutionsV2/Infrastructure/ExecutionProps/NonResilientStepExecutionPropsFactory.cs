/*
 * Assembles the StepExecutionProps bundle that a step execution runs with, wiring it to services
 * that do their persistence through IUnitOfWorkExecutor. The constructor only stores
 * container-supplied collaborators, and all assembly happens in Create. Create reads the
 * common-code feature toggle once, resolves two keyed action handler resolvers, and builds fresh
 * per-call helpers around the shared unit-of-work executor: a transient error handler, event
 * publishers and raisers, and package acquisition, lock release and retention strategies. The
 * dispatcher, worker leasing and guidance interruption executions are passed as factories rather
 * than instances, so they are built only when the step execution asks for them, and the guidance
 * factory checks its own toggle at that later moment.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using NodaTime;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.ExecutionsV2.ServerTasks;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Resources;
using Octopus.Core.Tasks;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Accounts;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Executions.CommandExecution;
using CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop;
using CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions;
using CalvaDor.ExecutionsV2.Model.Executions.DeploymentTargetDiscoveryExecution;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution;
using CalvaDor.ExecutionsV2.Model.Executions.Summary;
using CalvaDor.ExecutionsV2.Model.Machines;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions.ExecutionSlotProcessor;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.FileNamers;
using CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;
using CalvaDor.Orchestration.ServerTasks.Deploy.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.ReleasePackageLocks;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.DeploymentTarget;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;
using CalvaDor.Orchestration.Workers;
using CalvaDor.Orchestration.Workers.WorkerPools;
using Octopus.Shared.Configuration;
using Octopus.Variables;
using Serilog;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.CollectOfflineDrop;
using CalvaDor.ExecutionsV2.Model.Configuration;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps
{
    /// <summary>
    /// NOTE: Factory class that creates instances of StepExecutionProps with new, non-resilient, calls written using IUnitOfWorkExecutor
    /// </summary>
    public class NonResilientStepExecutionPropsFactory : IStepExecutionPropsFactory
    {
        /// <summary>
        /// The interruption, delay, slot-processor and application-health verification factories
        /// are handed to StepExecutionProps as they are, except that executionSlotProcessorFactory
        /// is asked for a processor on each Create call rather than once at construction.
        /// </summary>
        private IInterruptionCreationExecutionFactory interruptionCreationExecutionFactory;
        private IWaitForInterruptionExecutionFactory waitForInterruptionExecutionFactory;
        /// <summary>
        /// Used only inside the guidance interruption factory delegate, by both the toggle-on and
        /// the toggle-off branch, so both guidance paths wait through the same service.
        /// </summary>
        private WaitForGuidanceInterruptionService waitForGuidanceInterruptionService;
        private IDelayExecutionFactory delayExecutionFactory;
        private IExecutionSlotProcessorFactory executionSlotProcessorFactory;
        private IVerifyArgoCDApplicationHealthyActionHandlerExecutionFactory verifyArgoCDApplicationHealthyActionHandlerExecutionFactory;
        /// <summary>
        /// Shared by every ServiceBased helper that Create builds inline, and also passed to
        /// StepExecutionProps directly, so all of their unit-of-work calls go through this one
        /// executor instance.
        /// </summary>
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        private readonly IClock clock;
        private readonly IDeploymentTargetForAction deploymentTargetForAction;
        private readonly ITaskLogForActionAndTarget taskLogForActionAndTargetResolver;
        /// <summary>
        /// Keyed lookup that Create queries for the "ProcessStepExecution" and
        /// "DeploymentTargetDiscoveryStepExecution" resolvers on every call, so those keyed
        /// registrations are first needed when Create runs, not when this factory is constructed.
        /// </summary>
        private readonly IIndex<string, IActionHandlerResolver> actionHandlerResolverFactory;
        /// <summary>
        /// This injected instance is the one placed into the props by Create.
        /// </summary>
        private readonly IGuidanceState guidanceState;
        private readonly IWouldLeaseBuiltInWorker wouldLeaseBuiltInWorker;
        private readonly IExecutionsAccountContributor executionsAccountContributor;
        private readonly IStepPackageTargetInputVersionMigrator stepPackageTargetInputVersionMigrator;
        private readonly IProxyConfiguration proxyConfiguration;
        private readonly IWorkerPoolProvider workerPoolProvider;
        private readonly IWorkerPoolsProvider workerPoolsProvider;
        private readonly IActionContainerDetailsService actionContainerDetailsService;
        /// <summary>
        /// Used only inside the worker-leasing factory delegate, together with endpointService, to
        /// build each ServiceBasedWorkerLeasingExecution.
        /// </summary>
        private readonly IWorkerLeaserFactory workerLeaserFactory;
        /// <summary>
        /// Also given to ReleasePackageLocksHelperFactory, so package lock release and worker
        /// leasing work against the same endpoint service.
        /// </summary>
        private readonly IEndpointService endpointService;
        /// <summary>
        /// Passed through unchanged, whereas the resilient controller props factory builds a tag
        /// tester preloaded from the tenant tags.
        /// </summary>
        private readonly BaseTagTesterFactory tagTesterFactory;
        private readonly IWorkerNameResolver workerNameResolver;
        private readonly IHealthCheckCore healthCheckCore;
        private readonly IMachineVariableCollector machineVariableCollector;
        private readonly IFileNamerFactory fileNamerFactory;
        private readonly IExecutorFactory executorFactory;
        private readonly IBuiltInWorkerExecutorFactory builtInWorkerExecutorFactory;
        private readonly IActionHandlerContextAndServiceMessagesPublisher actionHandlerContextAndServiceMessagesPublisher;
        private readonly IMachineSelectionResolver machineSelectionResolver;
        private readonly IMachineTasksForAllInTargetRoles machineTasksForAllInTargetRoles;
        /// <summary>
        /// Both retention cleaners are handed to StepExecutionProps side by side; this class calls
        /// neither of them itself.
        /// </summary>
        private readonly NonResilientRetentionPolicyCleaner retentionPolicyCleaner;
        private readonly FROZEN_NonResilientRetentionPolicyCleaner frozenRetentionPolicyCleaner;
        private readonly IDeploymentTargetsReadModel deploymentTargetsReadModel;
        /// <summary>
        /// Command and script-output execution factories are injected as concrete service-based
        /// types and passed on without wrapping.
        /// </summary>
        private readonly ServiceBasedCommandExecutionFactory serviceBasedCommandExecutionFactory;
        private readonly ServiceBasedScriptOutputActionExecutionFactory serviceBasedScriptOutputActionExecutionFactory;
        private readonly IActionCommandServiceMessageOrchestratorProvider actionCommandServiceMessageOrchestratorProvider;
        /// <summary>
        /// Read once per Create call; its result picks the event-based or service-based dispatcher
        /// for every dispatcher built from that call's props.
        /// </summary>
        private readonly EnableCommonCodeForServerActionsFeatureToggle enableCommonCodeForServerActionsFeatureToggle;
        private readonly IActionHandlerRegistry actionHandlerRegistry;
        private readonly IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry;
        private readonly ITargetDiscoveryAuthenticationDetailsFactory targetDiscoveryAuthenticationDetailsFactory;
        private readonly IServerActionHandlerExecutionsFactory serverActionHandlerExecutionsFactory;
        private readonly ILogger logger;
        /// <summary>
        /// Not passed directly: Create wraps it in a new
        /// ServiceBasedOfflineDropOperationExecutorFactory on each call, while
        /// collectOfflineDropAsArtifactExecutor is passed unwrapped.
        /// </summary>
        private readonly ServiceBasedOfflineDropOperationExecutor offlineDropOperationExecutor;
        private readonly IDeploymentPackageResolverFactory deploymentPackageResolverFactory;
        private readonly ServiceBasedCollectOfflineDropAsArtifactExecutor collectOfflineDropAsArtifactExecutor;
        private readonly IConfigurationReadModel configurationReadModel;
        private readonly IResolvedGitCredentialsReadModel resolvedGitCredentialsReadModel;
        /// <summary>
        /// Passed through as-is; the package worker-leasing executor that Create builds inline is a
        /// separate object wrapping unitOfWorkExecutor.
        /// </summary>
        private readonly IWorkerLeaserExecutorFactory workerLeaserExecutorFactory;

        // ReSharper disable once SuggestBaseTypeForParameterInConstructor
        public NonResilientStepExecutionPropsFactory(
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IClock clock,
            IDeploymentTargetForAction deploymentTargetForAction,
            ITaskLogForActionAndTarget taskLogForActionAndTargetResolver,
            IIndex<string, IActionHandlerResolver> actionHandlerResolverFactory,
            IGuidanceState guidanceState,
            IWouldLeaseBuiltInWorker wouldLeaseBuiltInWorker,
            IExecutionsAccountContributor executionsAccountContributor,
            IStepPackageTargetInputVersionMigrator stepPackageTargetInputVersionMigrator,
            IProxyConfiguration proxyConfiguration,
            IWorkerPoolProvider workerPoolProvider,
            IWorkerPoolsProvider workerPoolsProvider,
            IActionContainerDetailsService actionContainerDetailsService,
            IWorkerLeaserFactory workerLeaserFactory,
            IEndpointService endpointService,
            BaseTagTesterFactory tagTesterFactory,
            IWorkerNameResolver workerNameResolver,
            IHealthCheckCore healthCheckCore,
            IMachineVariableCollector machineVariableCollector,
            IFileNamerFactory fileNamerFactory,
            IExecutorFactory executorFactory,
            IBuiltInWorkerExecutorFactory builtInWorkerExecutorFactory,
            IActionHandlerContextAndServiceMessagesPublisher actionHandlerContextAndServiceMessagesPublisher,
            IMachineSelectionResolver machineSelectionResolver,
            IMachineTasksForAllInTargetRoles machineTasksForAllInTargetRoles,
            NonResilientRetentionPolicyCleaner retentionPolicyCleaner,
            FROZEN_NonResilientRetentionPolicyCleaner frozenRetentionPolicyCleaner,
            IDeploymentTargetsReadModel deploymentTargetsReadModel,
            ServiceBasedCommandExecutionFactory serviceBasedCommandExecutionFactory,
            ServiceBasedScriptOutputActionExecutionFactory serviceBasedScriptOutputActionExecutionFactory,
            IActionCommandServiceMessageOrchestratorProvider actionCommandServiceMessageOrchestratorProvider,
            IInterruptionCreationExecutionFactory interruptionCreationExecutionFactory,
            IWaitForInterruptionExecutionFactory waitForInterruptionExecutionFactory,
            WaitForGuidanceInterruptionService waitForGuidanceInterruptionService,
            IDelayExecutionFactory delayExecutionFactory,
            IExecutionSlotProcessorFactory executionSlotProcessorFactory,
            IActionHandlerRegistry actionHandlerRegistry,
            IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry,
            ITargetDiscoveryAuthenticationDetailsFactory targetDiscoveryAuthenticationDetailsFactory,
            IResolvedGitCredentialsReadModel resolvedGitCredentialsReadModel,
            ServiceBasedOfflineDropOperationExecutor offlineDropOperationExecutor,
            IConfigurationReadModel configurationReadModel,
            IDeploymentPackageResolverFactory deploymentPackageResolverFactory,
            ServiceBasedCollectOfflineDropAsArtifactExecutor collectOfflineDropAsArtifactExecutor,
            IServerActionHandlerExecutionsFactory serverActionHandlerExecutionsFactory,
            EnableCommonCodeForServerActionsFeatureToggle enableCommonCodeForServerActionsFeatureToggle,
            ILogger logger,
            IWorkerLeaserExecutorFactory workerLeaserExecutorFactory,
            IVerifyArgoCDApplicationHealthyActionHandlerExecutionFactory verifyArgoCDApplicationHealthyActionHandlerExecutionFactory)
        {
            // The constructor only stores references and calls no collaborator, so toggle reads,
            // keyed resolution and slot processor creation all happen later in Create and fail
            // there if they fail.
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.clock = clock;
            this.deploymentTargetForAction = deploymentTargetForAction;
            this.taskLogForActionAndTargetResolver = taskLogForActionAndTargetResolver;
            this.actionHandlerResolverFactory = actionHandlerResolverFactory;
            this.guidanceState = guidanceState;
            this.wouldLeaseBuiltInWorker = wouldLeaseBuiltInWorker;
            this.executionsAccountContributor = executionsAccountContributor;
            this.stepPackageTargetInputVersionMigrator = stepPackageTargetInputVersionMigrator;
            this.proxyConfiguration = proxyConfiguration;
            this.workerPoolProvider = workerPoolProvider;
            this.workerPoolsProvider = workerPoolsProvider;
            this.actionContainerDetailsService = actionContainerDetailsService;
            this.workerLeaserFactory = workerLeaserFactory;
            this.endpointService = endpointService;
            this.tagTesterFactory = tagTesterFactory;
            this.workerNameResolver = workerNameResolver;
            this.healthCheckCore = healthCheckCore;
            this.machineVariableCollector = machineVariableCollector;
            this.fileNamerFactory = fileNamerFactory;
            this.executorFactory = executorFactory;
            this.builtInWorkerExecutorFactory = builtInWorkerExecutorFactory;
            this.actionHandlerContextAndServiceMessagesPublisher = actionHandlerContextAndServiceMessagesPublisher;
            this.machineSelectionResolver = machineSelectionResolver;
            this.machineTasksForAllInTargetRoles = machineTasksForAllInTargetRoles;
            this.retentionPolicyCleaner = retentionPolicyCleaner;
            this.frozenRetentionPolicyCleaner = frozenRetentionPolicyCleaner;
            this.deploymentTargetsReadModel = deploymentTargetsReadModel;
            this.serviceBasedCommandExecutionFactory = serviceBasedCommandExecutionFactory;
            this.serviceBasedScriptOutputActionExecutionFactory = serviceBasedScriptOutputActionExecutionFactory;
            this.actionCommandServiceMessageOrchestratorProvider = actionCommandServiceMessageOrchestratorProvider;
            this.interruptionCreationExecutionFactory = interruptionCreationExecutionFactory;
            this.waitForInterruptionExecutionFactory = waitForInterruptionExecutionFactory;
            this.waitForGuidanceInterruptionService = waitForGuidanceInterruptionService;
            this.delayExecutionFactory = delayExecutionFactory;
            this.executionSlotProcessorFactory = executionSlotProcessorFactory;
            this.enableCommonCodeForServerActionsFeatureToggle = enableCommonCodeForServerActionsFeatureToggle;
            this.actionHandlerRegistry = actionHandlerRegistry;
            this.deploymentTargetTypeRegistry = deploymentTargetTypeRegistry;
            this.targetDiscoveryAuthenticationDetailsFactory = targetDiscoveryAuthenticationDetailsFactory;
            this.serverActionHandlerExecutionsFactory = serverActionHandlerExecutionsFactory;
            this.logger = logger;
            this.offlineDropOperationExecutor = offlineDropOperationExecutor;
            this.deploymentPackageResolverFactory = deploymentPackageResolverFactory;
            this.collectOfflineDropAsArtifactExecutor = collectOfflineDropAsArtifactExecutor;
            this.configurationReadModel = configurationReadModel;
            this.resolvedGitCredentialsReadModel = resolvedGitCredentialsReadModel;
            this.workerLeaserExecutorFactory = workerLeaserExecutorFactory;
            this.verifyArgoCDApplicationHealthyActionHandlerExecutionFactory = verifyArgoCDApplicationHealthyActionHandlerExecutionFactory;
        }

        /// <summary>
        /// Builds one StepExecutionProps from the per-task arguments and the stored collaborators.
        /// It awaits the common-code toggle once and then constructs everything synchronously. Each
        /// call creates its own transient error handler, event publisher and raiser, and package
        /// acquisition, lock release and retention strategy objects, while the injected services
        /// are shared across calls. processExecutionProps must not be null, because its
        /// ExecutionFeatureToggles are read both for the guidance factory and for the props.
        /// </summary>
        public async Task<StepExecutionProps> Create(
            ExecutionPlan plan,
            IGuidanceState guidanceState,
            BaseExecutionPlanner planner,
            ITaskLogFactory taskLogFactory,
            ITaskContext taskContext,
            IProcessExecutionPauser processExecutionPauser,
            IReadOnlyCollection<TenantTag> tags,
            ProcessExecutionProps processExecutionProps,
            ProcessExecutionId processExecutionId,
            WorkerLeases workerLeases,
            SpaceId spaceId,
            string spaceName,
            string projectName,
            CorrelationId serverTaskCorrelationId,
            ExecutionMetrics executionMetrics,
            CancellationToken operationCancellationToken)
        {
            // Evaluated here once and captured by the dispatcher factory delegate below, so later
            // toggle changes do not affect dispatchers created from these props; the guidance
            // toggle, by contrast, is checked each time an interruption execution is built.
            var useEventBased = await enableCommonCodeForServerActionsFeatureToggle.IsEnabled(operationCancellationToken);

            // Arguments are positional, so their order must match the StepExecutionProps
            // constructor. The delegate-based factories (dispatcher, worker leasing, guidance
            // interruption) defer construction until the step execution calls them, so each
            // invocation yields a new execution object with a newly constructed id.
            return new StepExecutionProps(
                processExecutionId,
                plan,
                planner,
                taskLogFactory,
                serverTaskCorrelationId,
                taskContext.TaskId.ToServerTaskId(),
                spaceName,
                projectName,
                processExecutionPauser,
                tagTesterFactory,
                clock,
                new ServiceBasedTransientErrorDetectedHandler(unitOfWorkExecutor),
                deploymentTargetForAction,
                workerNameResolver,
                taskLogForActionAndTargetResolver,
                new ServiceBasedActionExecutionCompletedEventPublishingStrategy(unitOfWorkExecutor),
                actionHandlerResolverFactory["ProcessStepExecution"],
                actionHandlerResolverFactory["DeploymentTargetDiscoveryStepExecution"],
                actionHandlerRegistry,
                deploymentTargetTypeRegistry,
                targetDiscoveryAuthenticationDetailsFactory,
                this.guidanceState,
                wouldLeaseBuiltInWorker,
                executionsAccountContributor,
                stepPackageTargetInputVersionMigrator,
                proxyConfiguration,
                workerPoolProvider,
                workerPoolsProvider,
                actionContainerDetailsService,
                CreateExecutionsControllers(processExecutionProps.ExecutionFeatureToggles),
                new BaseOldActionDispatcherExecution.Factory(() =>
                    CreateOldActionDispatcherExecution(useEventBased)),
                new BaseWorkerLeasingExecution.Factory(() =>
                    new ServiceBasedWorkerLeasingExecution(
                        new WorkerLeasingExecutionId(),
                        workerLeaserFactory,
                        endpointService)),
                new ServiceBasedActionTimeoutExecutionFactory(),
                delayExecutionFactory,
                healthCheckCore,
                machineVariableCollector,
                executorFactory,
                fileNamerFactory,
                builtInWorkerExecutorFactory,
                actionHandlerContextAndServiceMessagesPublisher,
                machineSelectionResolver,
                machineTasksForAllInTargetRoles,
                retentionPolicyCleaner,
                frozenRetentionPolicyCleaner,
                deploymentTargetsReadModel,
                serviceBasedCommandExecutionFactory,
                serviceBasedScriptOutputActionExecutionFactory,
                actionCommandServiceMessageOrchestratorProvider,
                logger,
                executionSlotProcessorFactory.Create(),
                interruptionCreationExecutionFactory,
                waitForInterruptionExecutionFactory,
                verifyArgoCDApplicationHealthyActionHandlerExecutionFactory,
                serverActionHandlerExecutionsFactory,
                executionMetrics,
                processExecutionProps.ExecutionFeatureToggles,
                new ServiceBasedTargetDiscoveryExecutedEventRaiser(unitOfWorkExecutor),
                taskContext,
                unitOfWorkExecutor,
                new ServiceBasedPackageAcquisitionController(unitOfWorkExecutor),
                new ReleasePackageLocksHelperFactory(unitOfWorkExecutor, endpointService),
                new ServiceBasedPackageAcquisitionSinglePackageAcquisitionStrategyFactory(unitOfWorkExecutor),
                new ServiceBasedReleasePackageLocksStrategyFactory(unitOfWorkExecutor),
                new ServiceBasedRunRetentionStrategyFactory(unitOfWorkExecutor),
                new ServiceBasedOfflineDropOperationExecutorFactory(offlineDropOperationExecutor),
                collectOfflineDropAsArtifactExecutor,
                deploymentPackageResolverFactory,
                workerLeaserExecutorFactory,
                configurationReadModel,
                new ServiceBasedPackageWorkerLeasingExecutor(unitOfWorkExecutor),
                null);

            // Returns a factory whose delegate runs once per execution error. The delegate
            // consults the process's guidance toggle at that moment, using the cancellation token
            // it is given rather than the one passed to Create, and then builds either a composed
            // GuidanceInterruptionExecution or a single ServiceBasedGuidanceInterruptionExecution.
            BaseGuidanceInterruptionExecution.Factory CreateExecutionsControllers(ExecutionFeatureToggles featureToggles)
            {
                return new BaseGuidanceInterruptionExecution.Factory(async (executionError, cancellationToken) =>
                {
                    // The toggle is awaited inside the delegate, so two errors in the same step
                    // can take different branches if the toggle changes between them.
                    if (await featureToggles.GuidanceExecutionsFeatureToggle.IsEnabled(cancellationToken))
                    {
                        // Toggle on: interruption creation and waiting are built as two separate
                        // service-based executions and passed together with the error to
                        // GuidanceInterruptionExecution.
                        return GuidanceInterruptionExecution.Create(
                            ServiceBasedGuidanceInterruptionCreationExecution.Create(unitOfWorkExecutor),
                            ServiceBasedWaitForGuidanceInterruptionExecution.Create(this.waitForGuidanceInterruptionService),
                            executionError);
                    }

                    // Toggle off: one execution handles both creating and waiting on the
                    // interruption, using a newly constructed InterruptionExecutionId for each
                    // error.
                    return new ServiceBasedGuidanceInterruptionExecution(new InterruptionExecutionId(), executionError, this.unitOfWorkExecutor, this.waitForGuidanceInterruptionService);
                });
            }

            // Invoked from the dispatcher factory delegate each time a dispatcher is needed,
            // receiving the toggle value read at the start of Create.
            BaseOldActionDispatcherExecution CreateOldActionDispatcherExecution(bool useEventBased)
            {
                if (!useEventBased)
                {
                    // Toggle off: the service-based dispatcher gets a newly constructed
                    // DispatcherExecutionId and the shared unit-of-work executor for its
                    // persistence.
                    return new ServiceBasedOldActionDispatcherExecution(new DispatcherExecutionId(), unitOfWorkExecutor);
                }

                // Toggle on: the event-based dispatcher is created without any of this factory's
                // collaborators.
                return EventBasedOldActionDispatcherExecution.Create();
            }
        }
    }
}

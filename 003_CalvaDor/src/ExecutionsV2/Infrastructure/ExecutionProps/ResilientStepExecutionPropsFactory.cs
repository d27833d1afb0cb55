/*
 * Builds the StepExecutionProps that one step of an event-based process execution runs with, by
 * combining services injected into this factory, values unwrapped from the process props, and
 * collaborators created fresh on each Create call. The constructor only stores its dependencies.
 * It wraps the deployment targets read model once, so every Create call on one factory instance
 * shares that wrapper. Create unwraps the resilient process props, then builds a tag tester, a
 * target finder, a handler registry and a worker pool provider, and hands each single instance to
 * several consumers so they all see the same state. Execution factories are passed as delegates,
 * so executions are built only when a consumer invokes them.
 */
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.StepPackages;
using Octopus.Core.Tasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Accounts;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.Configuration;
using CalvaDor.ExecutionsV2.Model.Duplicated;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Executions.CommandExecution;
using CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop;
using CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions;
using CalvaDor.ExecutionsV2.Model.Executions.DeploymentTargetDiscoveryExecution;
using CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.CollectOfflineDrop;
using CalvaDor.ExecutionsV2.Model.Executions.Summary;
using CalvaDor.ExecutionsV2.Model.Feeds;
using CalvaDor.ExecutionsV2.Model.Machines;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions.ExecutionSlotProcessor;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.TempNoOp;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.FileNamers;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;
using CalvaDor.Orchestration.ServerTasks.Deploy.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition;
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

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

/// <summary>
/// Fields are assigned only in the constructor and Create never changes them, so per-run data comes
/// in solely through Create's parameters and one instance can serve several Create calls.
/// </summary>
public class ResilientStepExecutionPropsFactory : IStepExecutionPropsFactory
{
    readonly IDeploymentTargetsReadModel deploymentTargetsReadModel;
    private IHealthCheckCore healthCheckCore;
    readonly IFeedReadModel feedReadModel;
    readonly IAccountsReadModel accountsReadModel;
    readonly IMachineVariableCollector machineVariableCollector;
    readonly IResolvedGitCredentialsReadModel resolvedGitCredentialsReadModel;
    readonly IDelayExecutionFactory delayExecutionFactory;
    readonly IExecutionSlotProcessorFactory executionSlotProcessorFactory;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly IStepPackageActionHandlerRegistry stepPackageActionHandlerRegistry;
    readonly IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry;
    readonly ITargetDiscoveryAuthenticationDetailsFactory targetDiscoveryAuthenticationDetailsFactory;
    readonly ITargetDiscoveryActionHandlerFactory discoveryActionHandlerFactory;
    private IPackageAcquisitionController packageAcquisitionController;
    private IReleasePackageLocksHelperFactory releasePackageLocksHelperFactory;
    readonly IConfigurationReadModel configurationReadModel;
    /// <summary>
    /// Passed to StepExecutionProps alongside a new ResilientRetentionPolicyCleaner, so consumers
    /// get both cleaners.
    /// </summary>
    readonly FROZEN_NonResilientRetentionPolicyCleaner frozenRetentionPolicyCleaner;

    public ResilientStepExecutionPropsFactory(IDeploymentTargetsReadModel deploymentTargetsReadModel,
        IFeedReadModel feedReadModel,
        IAccountsReadModel accountsReadModel,
        IHealthCheckCore healthCheckCore,
        IMachineVariableCollector machineVariableCollector,
        IResolvedGitCredentialsReadModel resolvedGitCredentialsReadModel,
        IDelayExecutionFactory delayExecutionFactory,
        IExecutionSlotProcessorFactory executionSlotProcessorFactory,
        IUnitOfWorkExecutor unitOfWorkExecutor,
        IStepPackageActionHandlerRegistry stepPackageActionHandlerRegistry,
        IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry,
        ITargetDiscoveryAuthenticationDetailsFactory targetDiscoveryAuthenticationDetailsFactory,
        ITargetDiscoveryActionHandlerFactory discoveryActionHandlerFactory,
        IPackageAcquisitionController packageAcquisitionController,
        IReleasePackageLocksHelperFactory releasePackageLocksHelperFactory,
        IConfigurationReadModel configurationReadModel,
        FROZEN_NonResilientRetentionPolicyCleaner frozenRetentionPolicyCleaner)
    {
        this.healthCheckCore = healthCheckCore;
        // The wrapper is created here rather than per Create call. The target finder built in
        // Create and the StepExecutionProps argument both use this same instance, and it is the
        // instance every run of this factory sees.
        this.deploymentTargetsReadModel = new CachingV2DeploymentTargetsReadModel(deploymentTargetsReadModel);
        this.feedReadModel = feedReadModel;
        this.accountsReadModel = accountsReadModel;
        this.machineVariableCollector = machineVariableCollector;
        this.resolvedGitCredentialsReadModel = resolvedGitCredentialsReadModel;
        this.delayExecutionFactory = delayExecutionFactory;
        this.executionSlotProcessorFactory = executionSlotProcessorFactory;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.stepPackageActionHandlerRegistry = stepPackageActionHandlerRegistry;
        this.deploymentTargetTypeRegistry = deploymentTargetTypeRegistry;
        this.targetDiscoveryAuthenticationDetailsFactory = targetDiscoveryAuthenticationDetailsFactory;
        this.discoveryActionHandlerFactory = discoveryActionHandlerFactory;
        this.packageAcquisitionController = packageAcquisitionController;
        this.releasePackageLocksHelperFactory = releasePackageLocksHelperFactory;
        this.configurationReadModel = configurationReadModel;
        this.frozenRetentionPolicyCleaner = frozenRetentionPolicyCleaner;
    }

    /// <summary>
    /// Passed to StepExecutionProps as a method group, so each invocation by a consumer returns a
    /// new execution from Create rather than a shared one.
    /// </summary>
    static EventBasedOldActionDispatcherExecution EventBasedOldActionDispatcherExecutionFactory()
    {
        return EventBasedOldActionDispatcherExecution.Create();
    }

    /// <summary>
    /// An expression-bodied property, so each read yields a new delegate. Each delegate call
    /// composes a fresh creation execution and a fresh wait execution around the given error.
    /// </summary>
    static BaseGuidanceInterruptionExecution.Factory EventBasedGuidanceInterruptionExecutionFactory =>
        async (executionError, cancellationToken) =>
        {
            // Lets the lambda be async and satisfy the Factory delegate type while finishing
            // synchronously; cancellationToken is never read.
            await Task.CompletedTask;
            return GuidanceInterruptionExecution.Create(
                EventBasedGuidanceInterruptionCreationExecution.Create(),
                EventBasedWaitForGuidanceInterruptionExecution.Create(), executionError);
        };

    static EventBasedWorkerLeasingExecution EventBasedWorkerLeasingExecutionFactory()
    {
        // A new WorkerLeasingExecutionId is constructed on every call, so two leasing executions
        // from this factory do not share an id object.
        return new EventBasedWorkerLeasingExecution(new WorkerLeasingExecutionId());
    }

    /// <summary>
    /// The order of steps matters: values built early, such as the tag tester, handler registry and
    /// worker pool provider, are reused by objects built later. A null workerLeases throws
    /// InvalidOperationException before any StepExecutionProps is created.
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
        // Built once from the tenant tags and shared by the target finder, the task log strategy
        // and StepExecutionProps itself, so all of them test tags against the same preloaded set.
        var preloadedTagTesterFactory = PreloadedTagTesterFactory.CreateFromTags(tags);
        // Nothing below null-checks this result; every later use of its OctopusInstanceData,
        // ProcessStaticData and ServicesResolvedFromContainer relies on this call succeeding.
        var rProcessExecutionProps = processExecutionProps.GetResilientProcessExecutionPropsOrThrow();
        var resilientExecutionsDeploymentTargetFinder = new ResilientExecutionsDeploymentTargetFinder(deploymentTargetsReadModel, preloadedTagTesterFactory);
        // The workerLeases null check sits here as an argument, so it throws before any handler
        // registry or StepExecutionProps is built. The later closure over workerLeases therefore
        // always sees this checked, non-null value, since the parameter is never reassigned.
        var resilientStepExecutionProps = new ResilientStepExecutionProps(
            processExecutionId,
            rProcessExecutionProps.OctopusInstanceData,
            rProcessExecutionProps.ProcessStaticData,
            processExecutionProps.OctopusInstanceEnvironment,
            rProcessExecutionProps.ServicesResolvedFromContainer,
            workerLeases ?? throw new InvalidOperationException("This should not happen! This should not be called in the V1 Executions pipeline!"),
            spaceId,
            serverTaskCorrelationId
        );

        // Merges the container-resolved action handlers with the step package registry. The same
        // registry instance backs both resolvers below and is also passed to StepExecutionProps
        // directly, so all three see one set of handlers.
        var actionHandlerRegistry = new ActionHandlerRegistry(rProcessExecutionProps.ServicesResolvedFromContainer.ActionHandlers, stepPackageActionHandlerRegistry);
        var deploymentTargetActionHandlerResolver = new ActionHandlerRegistryActionHandlerResolver(actionHandlerRegistry);
        // Unlike the deployment target resolver, this one also needs the target type registry and
        // discovery handler factory, which come from the injected fields.
        var targetDiscoveryActionHandlerResolver = new TargetDiscoveryActionHandlerResolver(actionHandlerRegistry, deploymentTargetTypeRegistry, discoveryActionHandlerFactory);
        // Each of these, and the deployment target argument further down, gets its own new
        // PretendDeploymentActionRegistry instance rather than a shared one.
        var resilientMachineSelectionResolver = new ResilientMachineSelectionResolver(new PretendDeploymentActionRegistry());
        var resilientMachinesTasksForAllInTargetRoles = new ResilientMachineTasksForAllInTargetRoles(resilientExecutionsDeploymentTargetFinder, new PretendDeploymentActionRegistry());
        // Package resolution is limited to the packages listed in the instance data captured for
        // this run.
        var deploymentPackageResolverFactory = new ExecutionsDeploymentPackageResolverFactory(rProcessExecutionProps.OctopusInstanceData.AvailablePackages);
        // One instance is shared between the StepExecutionProps argument and the
        // WorkerLeaserExecutorFactory, so both make the same decision about the built-in worker.
        var wouldLeaseBuiltInWorker = new WouldLeaseBuiltInWorkerExecutionsV2();
        // Passed twice below because the class implements both IWorkerPoolProvider and
        // IWorkerPoolsProvider, and also given to WorkerLeaserExecutorFactory; all three uses read
        // the same pool list.
        var staticWorkerPoolProvider = new StaticWorkerPoolProvider(rProcessExecutionProps.OctopusInstanceData.WorkerPools);
        // Arguments are positional and several share a type, for example the worker pool provider
        // passed twice, so the compiler does not catch a reordering; any change must follow the
        // constructor's parameter order exactly. The logger and the service message orchestrator
        // provider are read back from resilientStepExecutionProps, so they match what it was built
        // with.
        return new StepExecutionProps(processExecutionId,
            plan,
            planner,
            taskLogFactory,
            serverTaskCorrelationId,
            taskContext.TaskId.ToServerTaskId(),
            spaceName,
            projectName,
            processExecutionPauser,
            preloadedTagTesterFactory,
            processExecutionProps.OctopusInstanceEnvironment.Clock,
            new EventBasedTransientErrorDetectedHandler(),
            new ResilientDeploymentTargetForAction(new PretendDeploymentActionRegistry()),
            new ResilientWorkerNameResolver(),
            new ResilientTaskLogForActionAndTarget(taskLogFactory, deploymentTargetActionHandlerResolver, preloadedTagTesterFactory),
            new EventBasedActionExecutionCompletedEventPublishingStrategy(),
            deploymentTargetActionHandlerResolver,
            targetDiscoveryActionHandlerResolver,
            actionHandlerRegistry,
            deploymentTargetTypeRegistry,
            targetDiscoveryAuthenticationDetailsFactory,
            guidanceState,
            wouldLeaseBuiltInWorker,
            new ResilientExecutionsAccountContributor(accountsReadModel, new OidcTokenContributor(), resolvedGitCredentialsReadModel),
            new NoOpStepPackageTargetInputVersionMigrator(),
            rProcessExecutionProps.ProcessStaticData.ExecutionsProxyConfiguration,
            staticWorkerPoolProvider,
            staticWorkerPoolProvider,
            new ActionContainerDetailsService(feedReadModel),
            EventBasedGuidanceInterruptionExecutionFactory,
            EventBasedOldActionDispatcherExecutionFactory,
            EventBasedWorkerLeasingExecutionFactory,
            new EventBasedActionTimeoutExecutionFactory(),
            delayExecutionFactory,
            healthCheckCore,
            machineVariableCollector,
            new ResilientExecutorFactory(),
            new FileNamerFactory(),
            new NotSupportedBuiltInWorkerExecutorFactory(),
            new EventBasedActionHandlerContextAndServiceMessagesPublisher(),
            resilientMachineSelectionResolver,
            resilientMachinesTasksForAllInTargetRoles,
            new ResilientRetentionPolicyCleaner(),
            frozenRetentionPolicyCleaner,
            deploymentTargetsReadModel,
            new EventBasedCommandExecutionFactory(),
            new EventBasedScriptOutputActionExecutionFactory(),
            resilientStepExecutionProps.ServicesResolvedFromContainer.ActionCommandServiceMessageOrchestratorProvider,
            resilientStepExecutionProps.OctopusInstanceEnvironment.Logger,
            executionSlotProcessorFactory.Create(),
            new ResilientCreateInterruptionExecutionFactory(),
            new ResilientWaitForInterruptionExecutionFactory(),
            new ResilientVerifyArgoCDApplicationHealthyActionHandlerExecutionFactory(),
            new EventBasedServerActionHandlerExecutionsFactory(),
            executionMetrics,
            processExecutionProps.ExecutionFeatureToggles,
            new EventBasedTargetDiscoveryExecutedEventRaiser(),
            taskContext,
            unitOfWorkExecutor,
            packageAcquisitionController,
            releasePackageLocksHelperFactory,
            new EventBasedPackageAcquisitionSinglePackageAcquisitionStrategyFactory(),
            new EventBasedReleasePackageLocksStrategyFactory(),
            new EventBasedRunRetentionStrategyFactory(),
            new EventBasedOfflineDropOperationExecutorFactory(),
            new EventBasedCollectOfflineDropAsArtifactExecutor(),
            deploymentPackageResolverFactory,
            new WorkerLeaserExecutorFactory(() => workerLeases, taskContext, wouldLeaseBuiltInWorker, staticWorkerPoolProvider, resilientStepExecutionProps.OctopusInstanceEnvironment.Logger),
            configurationReadModel,
            new EventBasedPackageWorkerLeasingExecutor(),
            resilientStepExecutionProps);
    }
}

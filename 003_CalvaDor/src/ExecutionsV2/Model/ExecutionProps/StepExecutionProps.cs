/*
 * Bundles every service, factory, identifier and setting that a step execution draws on into one
 * immutable positional record, so a single value can be handed through the execution pipeline in
 * place of dozens of constructor arguments. Most members are plain carried dependencies; the only
 * logic sits in the two methods. The optional trailing ResilientStepExecutionProps is the one
 * piece that can be absent, and GetResilientStepExecutionPropsOrThrow guards access to it.
 * GetCalamariExecutionProps builds on that guard: it combines three values from the resilient part
 * with four members of this record and two caller-supplied arguments into a
 * CalamariExecutionProps, so it can only succeed once ResilientStepExecutionProps has been
 * supplied.
 */
using NodaTime;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Configuration;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Executions.CommandExecution;
using CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop;
using CalvaDor.ExecutionsV2.Model.Executions.DeploymentTargetDiscoveryExecution;
using CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions;
using CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.CollectOfflineDrop;
using CalvaDor.ExecutionsV2.Model.Executions.Summary;
using CalvaDor.ExecutionsV2.Model.Machines;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions.ExecutionSlotProcessor;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.FileNamers;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.ReleasePackageLocks;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.DeploymentTarget;
using CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;
using CalvaDor.Orchestration.Workers;
using CalvaDor.Orchestration.Workers.WorkerPools;
using Octopus.Shared.Configuration;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Tasks;
using Octopus.Variables;
using Serilog;
using ProcessExecutionId = CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType.ProcessExecutionId;
using TargetManifest = CalvaDor.Orchestration.ServerTasks.TargetManifest;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

/// <summary>
/// As a positional record, every parameter becomes an init-only property, equality compares all
/// members using each member type's default equality, and a `with` expression produces a changed
/// copy, which is how a missing ResilientStepExecutionProps can be added to an existing instance.
/// Several parameters share or nearly share a type, and construction is by position, so swapping
/// them still compiles and silently wires the wrong service. Examples are the two
/// IActionHandlerResolver parameters (process step versus deployment target discovery),
/// IWorkerPoolProvider next to IWorkerPoolsProvider, and the two retention policy cleaners.
/// ResilientStepExecutionProps is last and defaults to null, so callers that never provide it can
/// omit it.
/// </summary>
public record StepExecutionProps(
    ProcessExecutionId ProcessExecutionId,
    ExecutionPlan DeploymentPlan,
    BaseExecutionPlanner DeploymentPlanner,
    ITaskLogFactory TaskLogFactory,

    CorrelationId ServerTaskCorrelationId,
    ServerTaskId ServerTaskId,

    string SpaceName,
    string ProjectName,
    IProcessExecutionPauser ProcessExecutionPauser,

    BaseTagTesterFactory TagTesterFactory,
    IClock Clock,
    ITransientErrorDetectedHandler TransientErrorDetectedHandler,

    IDeploymentTargetForAction DeploymentTargetForActionResolver,
    IWorkerNameResolver WorkerNameResolver,
    ITaskLogForActionAndTarget TaskLogForActionAndTargetResolver,
    IActionExecutionCompletedEventPublishingStrategy ActionExecutionCompletedEventPublishingStrategy,

    IActionHandlerResolver ProcessStepExecutionActionHandlerResolver,
    IActionHandlerResolver DeploymentTargetDiscoveryActionHandlerResolver,
    IActionHandlerRegistry ActionHandlerRegistry,

    IDeploymentTargetTypeRegistry DeploymentTargetTypeRegistry,

    ITargetDiscoveryAuthenticationDetailsFactory TargetDiscoveryAuthenticationDetailsFactory,
    IGuidanceState GuidanceState,
    IWouldLeaseBuiltInWorker WouldLeaseBuiltInWorkerResolver,
    IExecutionsAccountContributor AccountContributor,
    IStepPackageTargetInputVersionMigrator StepPackageTargetInputVersionMigrator,
    IProxyConfiguration ProxyConfiguration,
    IWorkerPoolProvider WorkerPoolProvider,
    IWorkerPoolsProvider WorkerPoolsProvider,
    IActionContainerDetailsService ActionContainerDetailsService,

    BaseGuidanceInterruptionExecution.Factory GuidanceInterruptionExecutionFactory,
    BaseOldActionDispatcherExecution.Factory OldActionDispatcherExecutionFactory,
    BaseWorkerLeasingExecution.Factory WorkerLeasingExecutionFactory,
    IActionTimeoutExecutionFactory ActionTimeoutExecutionFactory,
    IDelayExecutionFactory DelayExecutionFactory,

    IHealthCheckCore HealthCheckCore,
    IMachineVariableCollector MachineVariableCollector,
    IExecutorFactory ExecutorFactory,
    IFileNamerFactory FileNamerFactory,
    IBuiltInWorkerExecutorFactory BuiltInWorkerExecutorFactory,
    IActionHandlerContextAndServiceMessagesPublisher ActionHandlerContextAndServiceMessagesPublisher,
    IMachineSelectionResolver MachineSelectionResolver,
    IMachineTasksForAllInTargetRoles MachineTasksForAllInTargetRoles,

    IRetentionPolicyCleaner RetentionPolicyCleaner,
    FROZEN_NonResilientRetentionPolicyCleaner FrozenRetentionPolicyCleaner,
    IDeploymentTargetsReadModel DeploymentTargetsReadModel,
    ICommandExecutionFactory CommandExecutionFactory,
    IScriptOutputActionExecutionFactory ScriptOutputActionExecutionFactory,
    IActionCommandServiceMessageOrchestratorProvider ActionCommandServiceMessageOrchestratorProvider,
    ILogger Logger,

    IExecutionSlotProcessor SlotProcessor,
    IInterruptionCreationExecutionFactory InterruptionCreationExecutionFactory,
    IWaitForInterruptionExecutionFactory WaitForInterruptionExecutionFactory,
    IVerifyArgoCDApplicationHealthyActionHandlerExecutionFactory VerifyArgoCDApplicationHealthyActionHandlerExecutionFactory,
    IServerActionHandlerExecutionsFactory ServerActionHandlerExecutionsFactory,
    ExecutionMetrics ExecutionMetrics,

    ExecutionFeatureToggles ExecutionFeatureToggles,

    ITargetDiscoveryExecutedEventRaiser TargetDiscoveryExecutedEventRaiser,

    ITaskContext TaskContext,
    IUnitOfWorkExecutor UnitOfWorkExecutor,
    IPackageAcquisitionController PackageAcquisitionController,

    IReleasePackageLocksHelperFactory ReleasePackageLocksHelperFactory,
    IPackageAcquisitionSinglePackageAcquisitionStrategyFactory SinglePackageAcquisitionStrategyFactory,
    IReleasePackageLocksStrategyFactory ReleasePackageLocksStrategyFactory,
    IRunRetentionStrategyFactory RunRetentionStrategyFactory,
    IOfflineDropOperationExecutorFactory OfflineDropOperationExecutorFactory,
    ICollectOfflineDropAsArtifactExecutor CollectOfflineDropAsArtifactExecutor,

    IDeploymentPackageResolverFactory DeploymentPackageResolverFactory,

    IWorkerLeaserExecutorFactory WorkerLeaserExecutorFactory,
    IConfigurationReadModel ConfigurationReadModel,
    IPackageWorkerLeasingExecutor PackageWorkerLeasingExecutor,

    ResilientStepExecutionProps? ResilientStepExecutionProps = null)
{
    /// <summary>
    /// ResilientStepExecutionProps may be null once the Execution has been created.
    /// This method is used where they are required, and throws when they are not set.
    /// </summary>
    public ResilientStepExecutionProps GetResilientStepExecutionPropsOrThrow()
        => ResilientStepExecutionProps ?? throw new InvalidOperationException("This should not happen! This should not be called in the V1 Executions pipeline!");

    // Produces the inputs for a Calamari run by taking OctopusInstanceData,
    // OctopusInstanceEnvironment and ProcessStaticData from the resilient props, TaskLogFactory,
    // ExecutionFeatureToggles and DeploymentPackageResolverFactory from this record, and the
    // service message props and target manifest from the caller. Because it depends on the
    // resilient props, calling it on an instance built without them throws
    // InvalidOperationException instead of returning a partly filled result.
    public CalamariExecutionProps GetCalamariExecutionProps(ServiceMessageProps serviceMessageProps, TargetManifest targetManifest)
    {
        // Resolving the resilient props first means a missing value fails before any
        // CalamariExecutionProps is constructed, so no object is created with null instance data
        // or null process data.
        var resilientProps = GetResilientStepExecutionPropsOrThrow();
        // Arguments are passed by position, so this order must match the CalamariExecutionProps
        // constructor exactly. For example, swapping serviceMessageProps and targetManifest would
        // fail to compile because their types differ. Reordering two parameters of the same type,
        // however, would compile and quietly pass the wrong value.
        return new CalamariExecutionProps(
            resilientProps.OctopusInstanceData,
            resilientProps.OctopusInstanceEnvironment,
            resilientProps.ProcessStaticData,
            TaskLogFactory,
            serviceMessageProps,
            ExecutionFeatureToggles,
            targetManifest,
            DeploymentPackageResolverFactory
        );
    }
}

/*
 * Assembles the ProcessExecutionProps for the V1 (non-resilient) execution pipeline, for both
 * deployments and runbook runs. The two public entry points differ only in the execution updating
 * strategy they pass to the shared Create method. Create wires the injected, long-lived factories
 * together with newly built non-resilient and service-based strategy objects into a Seams bundle.
 * It then wraps that bundle, the read models, feature toggles and an instance environment into the
 * final props. Most of the new strategies are given the same unit of work executor, so their
 * persistence work goes through one mechanism.
 */
using System.Threading;
using NodaTime;
using Serilog;
using Octopus.Core.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Machines;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ExecutionTaskOrchestrators;
using CalvaDor.Orchestration.ServerTasks.Deploy.V2;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

public class NonResilientProcessExecutionPropsFactory : INonResilientProcessExecutionPropsFactory
{
    readonly IClock clock;
    readonly ILogger logger;
    readonly ITaskContext taskContext;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly IDeploymentTargetsReadModel deploymentTargetsReadModel;
    readonly IExecutionTaskControllerService executionTaskControllerService;
    readonly IExecutionTaskControllerServicePropsFactory executionTaskControllerServicePropsFactory;
    readonly IStepExecutionPropsFactory stepExecutionPropsFactory;
    readonly IExecutionTaskControllerServiceFactory executionTaskControllerServiceFactory;
    readonly IDeploymentActionRegistry deploymentActionRegistry;
    readonly IServerActionHandlerExecutionsFactory serverActionHandlerExecutionsFactory;
    readonly NonResilientExecutionPlannerFactory executionPlannerFactory;
    readonly ExecutionFeatureToggles executionFeatureToggles;

    public NonResilientProcessExecutionPropsFactory(
        IClock clock,
        ILogger logger,
        ITaskContext taskContext,
        IUnitOfWorkExecutor unitOfWorkExecutor,
        IDeploymentTargetsReadModel deploymentTargetsReadModel,
        IExecutionTaskControllerService executionTaskControllerService,
        IExecutionTaskControllerServicePropsFactory executionTaskControllerServicePropsFactory,
        IStepExecutionPropsFactory stepExecutionPropsFactory,
        IExecutionTaskControllerServiceFactory executionTaskControllerServiceFactory,
        IDeploymentActionRegistry deploymentActionRegistry,
        IServerActionHandlerExecutionsFactory serverActionHandlerExecutionsFactory,
        NonResilientExecutionPlannerFactory executionPlannerFactory,
        ExecutionFeatureToggles executionFeatureToggles)
    {
        this.clock = clock;
        this.logger = logger;
        this.taskContext = taskContext;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.deploymentTargetsReadModel = deploymentTargetsReadModel;
        this.executionTaskControllerService = executionTaskControllerService;
        this.executionTaskControllerServicePropsFactory = executionTaskControllerServicePropsFactory;
        this.stepExecutionPropsFactory = stepExecutionPropsFactory;
        this.executionTaskControllerServiceFactory = executionTaskControllerServiceFactory;
        this.deploymentActionRegistry = deploymentActionRegistry;
        this.serverActionHandlerExecutionsFactory = serverActionHandlerExecutionsFactory;
        this.executionPlannerFactory = executionPlannerFactory;
        this.executionFeatureToggles = executionFeatureToggles;
    }

    /// <summary>
    /// Deployment runs record their progress through the deployment-specific updating strategy.
    /// </summary>
    public ProcessExecutionProps CreateForNonResilientDeployment()
    {
        return Create(new NonResilientDeploymentUpdatingStrategy(unitOfWorkExecutor));
    }

    /// <summary>
    /// Same wiring as deployments; only the updating strategy is runbook-specific.
    /// </summary>
    public ProcessExecutionProps CreateForNonResilientRunbookRun()
    {
        return Create(new NonResilientRunbookRunUpdatingStrategy(unitOfWorkExecutor));
    }

    /// <summary>
    /// Strategy objects are created again on every call, so no two executions share them, while the
    /// injected factories are reused across calls.
    /// </summary>
    ProcessExecutionProps Create(IExecutionUpdatingStrategy executionUpdatingStrategy)
    {
        // Every seam is named, so the pipeline version plus this set of non-resilient and
        // service-based strategies decide how the process execution plans, pauses, persists,
        // completes and handles worker leases and package locks.
        var seams = new Seams(
            ExecutionPipeline.V1,
            executionCancellationFactory: CreateExecutionCancellation,
            executionUpdatingStrategy: executionUpdatingStrategy,
            executionPlannerFactory: executionPlannerFactory,
            executionTaskControllerServicePropsFactory: executionTaskControllerServicePropsFactory,
            stepExecutionPropsFactory: stepExecutionPropsFactory,
            executionTaskControllerServiceFactory: executionTaskControllerServiceFactory,
            processExecutionPauserFactory: new NonResilientProcessExecutionPauserFactory(taskContext),
            executionPlanPersistenceStrategy: new NonResilientExecutionPlanPersistenceStrategy(unitOfWorkExecutor),
            executionCompletionStrategy: new NonResilientExecutionCompletionStrategy(),
            workerLeasesProvider: new ServiceBasedWorkerLeasesProvider(unitOfWorkExecutor),
            releasePackageLocksOnWorkerStrategy: new ServiceBasedReleasePackageLocksOnWorkerStrategy(unitOfWorkExecutor),
            dischargePackageWorkerStrategy: new ServiceBasedDischargePackageWorkerStrategy(unitOfWorkExecutor));
        // Only the deployment targets read model is exposed to the execution through ReadModels.
        var readModels = new ReadModels(deploymentTargetsReadModel);

        // The null slot is filled only by the resilient pipeline. Action resumption is looked up
        // through the deployment action registry.
        return new ProcessExecutionProps(
            CreateOctopusInstanceEnvironment(),
            taskContext,
            seams,
            readModels,
            executionFeatureToggles,
            null, // Resilient only
            new ActionResumptionExecutionFactory(deploymentActionRegistry));
    }

    /// <summary>
    /// Matches the cancellation factory delegate shape Seams expects; the resulting cancellation
    /// follows the operation's cancellation token.
    /// </summary>
    static IExecutionCancellation CreateExecutionCancellation(bool isCancelling, CancellationToken operationCancellationToken)
        => new NonResilientExecutionCancellation(operationCancellationToken);

    /// <summary>
    /// Provides the execution with the shared clock and logger.
    /// </summary>
    OctopusInstanceEnvironment CreateOctopusInstanceEnvironment()
        => new(clock, logger);
}

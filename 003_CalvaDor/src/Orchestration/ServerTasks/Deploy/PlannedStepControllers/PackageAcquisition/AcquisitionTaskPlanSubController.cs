/*
 * Plans package acquisition tasks for a step, either in one frozen pass or in two halves split
 * around worker leasing. Each method runs its work inside a unit of work that resolves document
 * stores, the feed repository and planners. The before-leasing work adds step variables to the
 * plan manifest, logs "Acquiring packages" to the step task log, and builds a DependencyBuilder
 * from package and git resource list builders. It then derives per-action dependencies from the
 * feed arguments. The frozen pass continues in the same unit of work: it leases workers and hands
 * the leased dependencies and the built-in feed to the acquisition task planner. The after-leasing
 * method does only that last planning part, on dependencies leased elsewhere.
 */
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Projects;
using PlannedStep = Octopus.Core.ExecutionsV2.Planning.PlannedStep;
using Octopus.Core.Model.Retention;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using CalvaDor.Orchestration.Workers;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition;

public class AcquisitionTaskPlanSubController : IAcquisitionTaskPlanSubController
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly ITaskLogFactory taskLogFactory;
    readonly IWorkerLeaserExecutor workerLeaserExecutor;
    readonly ILogger logger;

    public AcquisitionTaskPlanSubController(
        ITaskLogFactory taskLogFactory,
        IUnitOfWorkExecutor unitOfWorkExecutor,
        IWorkerLeaserExecutor workerLeaserExecutor,
        ILogger logger)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.taskLogFactory = taskLogFactory;
        this.workerLeaserExecutor = workerLeaserExecutor;
        this.logger = logger;
    }

    public async Task<List<Planned<AcquisitionTaskPlan>>> GetAcquisitionTaskPlansFrozen(ExecutionPlan plan, PlannedStep step, IWorkerLeases workerLeasesOverride, CancellationToken cancellationToken)
    {
        // Runs before the unit of work opens. BuildDependenciesBeforeWorkerLeasing starts with the
        // same two steps, while PlanAcquisitionTasksAfterWorkerLeasing skips them.
        plan.AddStepVariablesToManifest(step, 0);
        var stepTaskLog = taskLogFactory.GetTaskLog(step);
        stepTaskLog.Info("Acquiring packages");

        // The generic arguments list the services the unit of work resolves, in lambda parameter
        // order, with the result type last. The lambda's own token parameter is discarded, so the
        // calls inside use this method's cancellationToken.
        return await unitOfWorkExecutor.Execute<
            IAcquisitionTaskPlanner,
            TagTesterFactory,
            IDeploymentDependencyMachineProvider,
            IReadOnlyDocumentStore<Project, string>,
            IReadOnlyDocumentStore<Release, ReleaseId>,
            IReadOnlyDocumentStore<RunbookRun, string>,
            IReadOnlyDocumentStore<MachinePolicy, string>,
            IReadOnlyDocumentStore<SpaceDefaultMachinePackageCacheRetentionPolicy, string>,
            IFeedDtoRepository,
            List<Planned<AcquisitionTaskPlan>>>(async (
            acquisitionTaskPlanner,
            tagTesterProvider,
            deploymentDependencyMachineProvider,
            projectDocumentStore,
            releaseDocumentStore,
            runbookRunDocumentStore,
            machinePolicyDocumentStore,
            spaceDefaultMachinePackageCacheRetentionPolicyStore,
            feedArgumentsRepository,
            _) =>
        {
            // These builders wrap stores resolved by this unit of work, so they are created anew
            // on each call and are not kept in fields.
            var requiredPackageListBuilder = new RequiredPackageListBuilder(tagTesterProvider, deploymentDependencyMachineProvider);
            var versionControlReferenceProvider =
                new ExecutionPlanVersionControlReferenceProvider(plan, releaseDocumentStore, runbookRunDocumentStore);

            var projectPersistenceSettingsProvider =
                new ProjectPersistenceSettingsProvider(plan.ProjectId, projectDocumentStore);

            var requiredGitResourceListBuilder = new RequiredGitResourceListBuilder(tagTesterProvider,
                deploymentDependencyMachineProvider,
                versionControlReferenceProvider,
                projectPersistenceSettingsProvider);

            var dependencyBuilder = new DependencyBuilder(requiredPackageListBuilder, requiredGitResourceListBuilder);

            var feedDtos = await feedArgumentsRepository.GetFeedArguments(cancellationToken);
            var dependenciesRequiredByActionBeforeLeasing =
                await dependencyBuilder.GetDependencies(plan, feedDtos, stepTaskLog, cancellationToken);

            // Leasing uses the executor wrapped with workerLeasesOverride. It turns the
            // before-leasing dependency list into the leased DependencyRequiredByAction list that
            // PlanTasks needs.
            var dependenciesRequiredByActions = await PackageWorkerLeasingExecutionFrozen.LeaseWorkersV1AdaptorFrozen(
                workerLeaserExecutor.WithWorkerLeasesOverride(workerLeasesOverride), unitOfWorkExecutor, plan,
                dependenciesRequiredByActionBeforeLeasing, stepTaskLog, feedArgumentsRepository, logger,
                cancellationToken);

            var builtInFeed = await feedArgumentsRepository.GetBuiltInFeed(cancellationToken);
            // PlanTasks yields an async sequence. ToListAsync consumes all of it before the unit
            // of work's Execute returns, while the resolved stores are still in use.
            return await acquisitionTaskPlanner.PlanTasks(
                    plan,
                    builtInFeed,
                    dependenciesRequiredByActions,
                    stepTaskLog,
                    machinePolicyDocumentStore,
                    spaceDefaultMachinePackageCacheRetentionPolicyStore,
                    cancellationToken)
                .ToListAsync(cancellationToken);
        }, cancellationToken, nameof(this.GetAcquisitionTaskPlansFrozen));
    }

    /// <summary>
    /// The same dependency resolution as the frozen path, but it stops before leasing and needs no
    /// planner or policy stores.
    /// </summary>
    public async Task<IReadOnlyList<DependencyRequiredByActionBeforeLeasing>> BuildDependenciesBeforeWorkerLeasing(
        ExecutionPlan plan,
        PlannedStep step,
        CancellationToken cancellationToken)
    {
        plan.AddStepVariablesToManifest(step, 0);
        var stepTaskLog = taskLogFactory.GetTaskLog(step);
        stepTaskLog.Info("Acquiring packages");

        return await unitOfWorkExecutor.Execute<
            TagTesterFactory,
            IDeploymentDependencyMachineProvider,
            IReadOnlyDocumentStore<Project, string>,
            IReadOnlyDocumentStore<Release, ReleaseId>,
            IReadOnlyDocumentStore<RunbookRun, string>,
            IFeedDtoRepository,
            IReadOnlyList<DependencyRequiredByActionBeforeLeasing>>(async (
            tagTesterProvider,
            deploymentDependencyMachineProvider,
            projectDocumentStore,
            releaseDocumentStore,
            runbookRunDocumentStore,
            feedArgumentsRepository,
            _) =>
        {
            var requiredPackageListBuilder = new RequiredPackageListBuilder(tagTesterProvider, deploymentDependencyMachineProvider);
            var versionControlReferenceProvider =
                new ExecutionPlanVersionControlReferenceProvider(plan, releaseDocumentStore, runbookRunDocumentStore);

            var projectPersistenceSettingsProvider =
                new ProjectPersistenceSettingsProvider(plan.ProjectId, projectDocumentStore);

            var requiredGitResourceListBuilder = new RequiredGitResourceListBuilder(tagTesterProvider,
                deploymentDependencyMachineProvider,
                versionControlReferenceProvider,
                projectPersistenceSettingsProvider);

            var dependencyBuilder = new DependencyBuilder(requiredPackageListBuilder, requiredGitResourceListBuilder);

            var feedDtos = await feedArgumentsRepository.GetFeedArguments(cancellationToken);
            // Returns the dependencies without leasing workers. The caller must lease them to
            // obtain the DependencyRequiredByAction list.
            return await dependencyBuilder.GetDependencies(plan, feedDtos, stepTaskLog, cancellationToken);
        }, cancellationToken, nameof(this.BuildDependenciesBeforeWorkerLeasing));
    }

    /// <summary>
    /// It neither adds step variables to the manifest nor logs "Acquiring packages". The
    /// before-leasing call does both.
    /// </summary>
    public async Task<List<Planned<AcquisitionTaskPlan>>> PlanAcquisitionTasksAfterWorkerLeasing(
        ExecutionPlan plan,
        PlannedStep step,
        IReadOnlyList<DependencyRequiredByAction> dependenciesRequiredByActions,
        CancellationToken cancellationToken)
    {
        // The task log is fetched outside the unit of work, as the other two methods also do.
        var stepTaskLog = taskLogFactory.GetTaskLog(step);

        return await unitOfWorkExecutor.Execute<
            IAcquisitionTaskPlanner,
            IReadOnlyDocumentStore<MachinePolicy, string>,
            IReadOnlyDocumentStore<SpaceDefaultMachinePackageCacheRetentionPolicy, string>,
            IFeedDtoRepository,
            List<Planned<AcquisitionTaskPlan>>>(async (
            acquisitionTaskPlanner,
            machinePolicyDocumentStore,
            spaceDefaultMachinePackageCacheRetentionPolicyStore,
            feedArgumentsRepository,
            _) =>
        {
            // The built-in feed is read again here because the before-leasing call returns only
            // dependencies.
            var builtInFeed = await feedArgumentsRepository.GetBuiltInFeed(cancellationToken);
            return await acquisitionTaskPlanner.PlanTasks(
                    plan,
                    builtInFeed,
                    dependenciesRequiredByActions,
                    stepTaskLog,
                    machinePolicyDocumentStore,
                    spaceDefaultMachinePackageCacheRetentionPolicyStore,
                    cancellationToken)
                .ToListAsync(cancellationToken);
        }, cancellationToken, nameof(this.PlanAcquisitionTasksAfterWorkerLeasing));
    }
}

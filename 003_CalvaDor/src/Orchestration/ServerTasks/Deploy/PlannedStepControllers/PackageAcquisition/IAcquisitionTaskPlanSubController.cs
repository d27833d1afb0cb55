/*
 * Declares the three planning calls that turn a step of an ExecutionPlan into acquisition task
 * plans or dependency lists. Their signatures match the corresponding methods of
 * IAcquirePackagesHelper.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition
{
    public interface IAcquisitionTaskPlanSubController
    {
        Task<List<Planned<AcquisitionTaskPlan>>> GetAcquisitionTaskPlansFrozen(
            ExecutionPlan plan,
            PlannedStep step,
            IWorkerLeases workerLeasesOverride,
            CancellationToken cancellationToken);

        Task<IReadOnlyList<DependencyRequiredByActionBeforeLeasing>> BuildDependenciesBeforeWorkerLeasing(
            ExecutionPlan plan,
            PlannedStep step,
            CancellationToken cancellationToken);

        /// <summary>
        /// This takes the dependencies required by actions as a read-only list and returns a
        /// mutable List of planned acquisition task plans.
        /// </summary>
        Task<List<Planned<AcquisitionTaskPlan>>> PlanAcquisitionTasksAfterWorkerLeasing(
            ExecutionPlan plan,
            PlannedStep step,
            IReadOnlyList<DependencyRequiredByAction> dependenciesRequiredByActions,
            CancellationToken cancellationToken);
    }
}

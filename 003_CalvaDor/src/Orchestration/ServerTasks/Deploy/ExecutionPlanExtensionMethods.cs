/*
 * Prunes package acquisition work aimed at machines listed in the deployment's automatically
 * excluded machines variable, and extracts the storable parts of an execution plan. Both pruning
 * methods read the excluded machine IDs from the manifest variables, mark each matching step
 * Abandoned in the manifest and write a skip message to that step's own task log. One edits the
 * caller's list in place and the other returns a filtered copy. GetPersistenceDetails gathers the
 * plan's execution, project, acquired IDs, log context, variables and state into an
 * ExecutionPlanPersistenceDetails.
 */
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.ExecutionsV2.Executions;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Extensions;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.Process;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.PackageAcquisition;
using Octopus.TinyTypes;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public static class ExecutionPlanExtensionMethods
    {
        public static void RemovePackageAcquisitionPlansThatHaveNoTargetsFrozen(this ExecutionPlan plan, List<Planned<AcquisitionTaskPlan>> acquisitionTaskPlans, ITaskLogFactory taskLogFactory)
        {
            var automaticallyExcludedMachineIds = plan.Manifest.Variables.ToDictionary()
                .GetStrings(SpecialVariables.Deployment.AutomaticallyExcludedMachines);
            
            // The list is copied with ToArray first, so the lazy Where runs over the copy and the
            // Remove calls below don't change the collection being enumerated. A work item that
            // doesn't implement IRequiredOnMachineId passes null to Contains.
            var acquisitionTaskPlansToRemove = acquisitionTaskPlans.ToArray().Where(a => automaticallyExcludedMachineIds.Contains((a.WorkItem as IRequiredOnMachineId)?.RequiredOnMachineId));

            foreach (var plannedStep in acquisitionTaskPlansToRemove)
            {
                // The step is marked Abandoned in the manifest and its plan object is then dropped
                // from the caller's list, so the two stay in step.
                plan.Manifest.UpdateStepStatusCode(plannedStep.Name, StepStatus.Abandoned);
                LogPackageAcquisitionIsSkippedDueToNoTarget(plannedStep.CorrelationId, taskLogFactory);
                acquisitionTaskPlans.Remove(plannedStep);
            }
        }

        public static List<AcquisitionTaskPlanExecution> FilterOutPackageAcquisitionPlansThatDoNotHaveTargets(
            this ExecutionPlan plan,
            List<AcquisitionTaskPlanExecution> acquisitionTaskPlans,
            ITaskLogFactory taskLogFactory)
        {
            var automaticallyExcludedMachineIds = plan.Manifest.Variables.ToDictionary()
                .GetStrings(SpecialVariables.Deployment.AutomaticallyExcludedMachines);

            // ToList runs the query once, so the logging loop and the Except below work from the
            // same set of plans.
            var acquisitionTaskPlansToRemove = acquisitionTaskPlans
                .Where(a => automaticallyExcludedMachineIds.Contains((a.AcquisitionTaskPlan.WorkItem as IRequiredOnMachineId)?.RequiredOnMachineId)).ToList();

            foreach (var plannedStep in acquisitionTaskPlansToRemove)
            {
                plan.Manifest.UpdateStepStatusCode(plannedStep.AcquisitionTaskPlan.Name, StepStatus.Abandoned);
                LogPackageAcquisitionIsSkippedDueToNoTarget(plannedStep.AcquisitionTaskPlan.CorrelationId, taskLogFactory);
            }

            // The input list is left unchanged and a new list is returned. Except compares
            // elements by their type's equality and, as a LINQ set operation, also drops duplicate
            // entries.
            return acquisitionTaskPlans.Except(acquisitionTaskPlansToRemove).ToList();
        }
        
        private static void LogPackageAcquisitionIsSkippedDueToNoTarget(CorrelationId correlationId, ITaskLogFactory taskLogFactory)
        {
            // Each skipped plan gets its own task log, keyed by its correlation ID. That log is
            // marked abandoned and then given a one-line reason.
            var taskLog = taskLogFactory.Create(correlationId);
            taskLog.Abandon();
            taskLog.Info("Skipping package acquisition on this target as it is unavailable.");
        }

        /// <summary>
        /// Extraction of data needed to persist an execution plan rather than the executable plan itself,
        /// which contains non-serializable objects such as threads, sockets or streams.
        /// </summary>
        public static ExecutionPlanPersistenceDetails GetPersistenceDetails(this ExecutionPlan plan)
        {
            // resolve CorrelationIds as they are lazy
            ResolveCorrelationIds(plan.State);
            
            // Only the unique acquired IDs are kept, not the acquired package and Git resource
            // objects themselves.
            var acquiredPackages = plan.State.AcquiredPackages.GetUniqueAcquiredPackageIds();
            var acquiredGitResources = plan.State.AcquiredGitResources.GetUniqueAcquiredPackageIds();
            var executionPlanLogContext = CreateExecutionPlanLogContext(plan.State);

            return new ExecutionPlanPersistenceDetails(
                plan.Execution.Id,
                plan.Execution.ExecutionType,
                plan.ProjectId,
                acquiredPackages,
                acquiredGitResources, executionPlanLogContext, 
                plan.Manifest.Variables,
                plan.State);
        }

        private static void ResolveCorrelationIds(DeploymentState planState)
        {
            var correlationIds = planState.PlannedSteps.Select(s => s.LogContext.CorrelationId).ToArray();
        }

        private static ExecutionPlanLogContext? CreateExecutionPlanLogContext(DeploymentState deploymentState)
        {
            // Returns null when no planned step has a slug. Otherwise each slugged step is paired
            // with its correlation ID. For example, three steps of which only one has a slug give
            // a context holding a single StepLogContext.
            if (deploymentState.PlannedSteps.Any(x => x.Slug != null))
            {
                return new ExecutionPlanLogContext(deploymentState.PlannedSteps
                        .Where(x => x.Slug != null)
                        .Select(x => new StepLogContext(x.Slug!, x.LogContext.CorrelationId))
                        .ToArray());
            }

            return null;
        }
    }
}

/*
 * Runs the package acquisitions of one deployment step in parallel through the OctoParallel
 * runner, limited by the parallelism the planner gives that step. The class holds only a task-log
 * factory, which it passes into the parallel run. The single-package props and the list of
 * per-package executions come from the caller, and the runner's combined outcome is returned
 * unchanged.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions.ExecutionSlotProcessor;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Orchestration.ServerTasks;
using static CalvaDor.Orchestration.ServerTasks.OctoParallel;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition
{
    public class PackageAcquirerSubController : IPackageAcquirerSubController
    {
        private readonly ITaskLogFactory taskLogFactory;

        public PackageAcquirerSubController(ITaskLogFactory taskLogFactory)
        {
            this.taskLogFactory = taskLogFactory;
        }

        public async Task<ExecutionOutcome> AcquirePackages(List<AcquisitionTaskPlanExecution> acquisitionTaskPlans,
                                                            ExecutionPlan plan,
                                                            ModellingExecutionId modellingExecutionId,
                                                            BaseExecutionPlanner planner,
                                                            Core.ExecutionsV2.Planning.PlannedStep step,
                                                            string callerName,
                                                            StepExecutionProps stepExecutionProps,
                                                            PackageAcquisitionSinglePackageProps packageAcquisitionSinglePackageProps,
                                                            List<OctoParallelForPackageAcquisitionExecution> octoParallelForPackageAcquisitionSinglePackageExecution,
                                                            ExecutionsOctoParallel executionsOctoParallel,
                                                            StepExecutionId stepExecutionId,
                                                            IExecutionCancellation executionCancellation)

        {
            using var methodActivity =ExecutionsActivitySources.Packages.StartActivity("PackageAcquirerSubController.AcquirePackages");
            // The planner decides the limit for each step. The value is also recorded as a tag on
            // the tracing activity, which is null-checked because StartActivity may not have
            // started one.
            var maxParallelism = planner.GetParallelism(step);
            methodActivity?.SetTag("package.acquire.parallelism", maxParallelism);
            // The runner receives the shared single-package props, the per-package execution list,
            // the task-log factory and a ParallelSlotProcessor. The failure mode passed is
            // ContinueStartingNewTasks, and the execution cancellation is handed through so the
            // run can still be cancelled.
            var executionOutcome =
                await executionsOctoParallel.Start(
                                                   new OctoParallelProps<PackageAcquisitionSinglePackageProps,
                                                       OctoParallelForPackageAcquisitionExecution>(packageAcquisitionSinglePackageProps,
                                                                                                   octoParallelForPackageAcquisitionSinglePackageExecution,
                                                                                                   taskLogFactory,
                                                                                                   new ParallelSlotProcessor()),
                                                   maxParallelism: maxParallelism,
                                                   OnTaskFailure.ContinueStartingNewTasks,
                                                   executionCancellation: executionCancellation);
            // The parallel run's outcome is passed straight back; this method adds no failure
            // handling of its own.
            return executionOutcome;
        }
    }
}

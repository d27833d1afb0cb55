/*
 * Declares the single asynchronous call that acquires packages for a list of acquisition task plan
 * executions and reports an ExecutionOutcome.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition
{
    public interface IPackageAcquirerSubController
    {
        /// <summary>
        /// Compared with AcquirePackages on IAcquirePackagesHelper, this adds a
        /// ModellingExecutionId for the plan and a controller name string, and it passes the
        /// PlannedStep as callerName. The remaining arguments, from the planner to the cancellation
        /// object, appear in the same order as on the helper.
        /// </summary>
        Task<ExecutionOutcome> AcquirePackages(
            List<AcquisitionTaskPlanExecution> acquisitionTaskPlans,
            ExecutionPlan plan,
            ModellingExecutionId planModellingExecutionId,
            BaseExecutionPlanner planner,
            PlannedStep callerName,
            string acquirePackagesStepControllerName,
            StepExecutionProps stepExecutionProps,
            PackageAcquisitionSinglePackageProps packageAcquisitionSinglePackageProps,
            List<OctoParallelForPackageAcquisitionExecution> octoParallelForPackageAcquisitionSinglePackageExecution,
            ExecutionsOctoParallel? executionsOctoParallel,
            StepExecutionId stepExecutionId,
            IExecutionCancellation executionCancellation);
    }
}

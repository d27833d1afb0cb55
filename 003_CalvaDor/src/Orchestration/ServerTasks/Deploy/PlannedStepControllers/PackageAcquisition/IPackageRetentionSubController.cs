/*
 * Execute turns the acquisition plans into a RunPackageRetentionSideEffect tied to a process
 * execution id and a step execution id. That message type is routed to ExecutionsEndpoint. The
 * second method works on plans whose execution plan has no targets for them.
 */
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire.PackageRetention;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition;

public interface IPackageRetentionSubController
{
    RunPackageRetentionSideEffect Execute(
        List<Planned<AcquisitionTaskPlan>> acquisitionTaskPlans,
        ExecutionPlan plan,
        BaseExecutionPlanner planner,
        PlannedStep step,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId);

    /// <summary>
    /// Returns nothing and takes a mutable List, so any removal has to show up in the caller's own
    /// list.
    /// </summary>
    void RemovePackageAcquisitionPlansThatHaveNoTargets(ExecutionPlan plan,
        List<Planned<AcquisitionTaskPlan>> acquisitionTaskPlans);
}

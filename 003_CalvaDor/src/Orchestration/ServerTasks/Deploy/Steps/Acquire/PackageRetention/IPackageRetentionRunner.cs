/*
 * Synchronous counterpart: it builds a RunPackageRetentionSideEffect from the plans, the plan, the
 * parallelism and the process and step execution ids.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire.PackageRetention;

public interface IPackageRetentionRunner
{
    RunPackageRetentionSideEffect Execute(
        List<Planned<AcquisitionTaskPlan>> acquisitionTaskPlans,
        ExecutionPlan executionPlan,
        int parallelism,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId);
}

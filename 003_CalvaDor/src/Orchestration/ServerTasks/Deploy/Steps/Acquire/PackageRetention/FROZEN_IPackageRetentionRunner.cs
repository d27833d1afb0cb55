
/*
 * Asynchronously runs package retention for a plan's acquisition plans with the given parallelism.
 */
namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire.PackageRetention;

public interface FROZEN_IPackageRetentionRunner
{
    Task Run(ExecutionPlan plan, IReadOnlyCollection<Planned<AcquisitionTaskPlan>> acquisitionPlans, int parallelism, CancellationToken cancellationToken);
}

/*
 * Creates a new ServiceBasedRunRetentionStrategy on each Create call, giving every one the same
 * injected unit of work executor.
 */
using Octopus.Core.Infrastructure.UnitsOfWork;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention
{
    public class ServiceBasedRunRetentionStrategyFactory(IUnitOfWorkExecutor unitOfWorkExecutor) : IRunRetentionStrategyFactory
    {
        public IRunRetentionStrategy Create()
        {
            return new ServiceBasedRunRetentionStrategy(unitOfWorkExecutor);
        }
    }
}

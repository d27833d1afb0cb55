/*
 * Each Create call builds a new ServiceBasedReleasePackageLocksStrategy, and every instance shares
 * the one unit-of-work executor injected into this factory.
 */
using Octopus.Core.Infrastructure.UnitsOfWork;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.ReleasePackageLocks;

public class ServiceBasedReleasePackageLocksStrategyFactory : IReleasePackageLocksStrategyFactory
{
    private IUnitOfWorkExecutor unitOfWorkExecutor;

    public ServiceBasedReleasePackageLocksStrategyFactory(IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }
    
    public IReleasePackageLocksStrategy Create()
    {
        return new ServiceBasedReleasePackageLocksStrategy(unitOfWorkExecutor);
    }
}

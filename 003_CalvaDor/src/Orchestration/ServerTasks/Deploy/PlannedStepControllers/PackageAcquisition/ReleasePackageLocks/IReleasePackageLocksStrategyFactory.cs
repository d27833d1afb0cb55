/*
 * Declares a parameterless factory that creates IReleasePackageLocksStrategy instances.
 */
namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.ReleasePackageLocks
{
    public interface IReleasePackageLocksStrategyFactory
    {
        IReleasePackageLocksStrategy Create();
    }
}

/*
 * Declares a parameterless factory that returns an ISinglePackageAcquisitionStrategy.
 */
namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition
{
    public interface IPackageAcquisitionSinglePackageAcquisitionStrategyFactory
    {
        ISinglePackageAcquisitionStrategy Create();
    }
}

/*
 * Factory that returns a new event-based acquisition strategy on every Create call.
 */
namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition
{
    public class EventBasedPackageAcquisitionSinglePackageAcquisitionStrategyFactory : IPackageAcquisitionSinglePackageAcquisitionStrategyFactory
    {
        public ISinglePackageAcquisitionStrategy Create()
        {
            return new EventBasedSinglePackageAcquisitionStrategy();
        }
    }
}

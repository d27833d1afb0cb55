/*
 * Returns a new EventBasedRunRetentionStrategy on each Create call; the strategy holds no state.
 */
namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention
{
    public class EventBasedRunRetentionStrategyFactory : IRunRetentionStrategyFactory
    {
        public IRunRetentionStrategy Create()
        {
            return new EventBasedRunRetentionStrategy();
        }
    }
}

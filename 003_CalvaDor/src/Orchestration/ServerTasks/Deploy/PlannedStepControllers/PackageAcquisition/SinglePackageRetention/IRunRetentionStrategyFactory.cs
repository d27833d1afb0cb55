/*
 * Declares a parameterless factory that creates IRunRetentionStrategy instances.
 */
namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention;

public interface IRunRetentionStrategyFactory
{
    IRunRetentionStrategy Create();
}

/*
 * Runs an acquisition plan, with optional parallelism, and returns the staged packages.
 */
namespace CalvaDor.Orchestration.Deploy.Acquire
{
    public interface IAcquisitionService
    {
        StagedPackageMap Run(AcquisitionPlan plan, int? parallelism);
    }
}

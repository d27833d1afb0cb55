/*
 * Acquires step packages from a source and returns the identifiers it acquired.
 */
namespace Octopus.Core.StepPackages
{
    public interface IStepPackageAcquirer
    {
        Task<IReadOnlyList<StepPackageIdentifier>> AcquireStepPackages(IStepPackageSource source, CancellationToken token);
    }
}

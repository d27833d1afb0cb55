/*
 * Checks a batch of step packages and returns IResults keyed by identifier. It fetches metadata
 * through the supplied callback rather than from a fixed source.
 */
using Octopus.Data;

namespace Octopus.Core.StepPackages.Compatibility
{
    public interface IStepPackageCompatibilityChecker
    {
        Task<IDictionary<StepPackageIdentifier, IResult>> CheckPackages(IReadOnlyCollection<StepPackageIdentifier> stepPackages, Func<IReadOnlyCollection<StepPackageIdentifier>, CancellationToken, Task<IReadOnlyList<StepPackageMetadataResult>>> getMetadata, CancellationToken cancellationToken);
    }
}

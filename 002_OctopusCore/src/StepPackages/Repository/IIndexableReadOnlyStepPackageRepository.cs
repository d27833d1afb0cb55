/*
 * Adds to the read-only repository a listing of the identifiers of all acquired step packages.
 */
using Octopus.Core.Extensions;

namespace Octopus.Core.StepPackages.Repository
{
    public interface IIndexableReadOnlyStepPackageRepository : IReadOnlyStepPackageRepository
    {
        Task<IReadOnlyList<StepPackageIdentifier>> GetIdentifiersOfAllAcquiredStepPackages(CancellationToken cancellationToken);
    }
}

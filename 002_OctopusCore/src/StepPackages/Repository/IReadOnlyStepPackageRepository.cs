using Octopus.Core.Extensions;

namespace Octopus.Core.StepPackages.Repository
{
    public interface IReadOnlyStepPackageRepository
    {
        /// <summary>
        /// Gets package contents that were stored in the repo.  Assumption: the repository will always store the
        /// packages at least until the server shuts down (it is ok to remove them if the packages have been migrated
        /// out of the repo).
        /// </summary>
        Task<byte[]> GetStepPackageContents(StepPackageIdentifier identifier,
            CancellationToken cancellationToken);

        /// <summary>
        /// Metadata for many identifiers in one call. The list is not keyed, so match entries by
        /// their Id and Version.
        /// </summary>
        Task<IReadOnlyList<IStepPackageMetadata>> GetStepPackageMetadata(
            IReadOnlyCollection<StepPackageIdentifier> identifiers,
            CancellationToken cancellationToken);
    }
}

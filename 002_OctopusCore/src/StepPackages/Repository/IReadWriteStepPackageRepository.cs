using Octopus.Core.Extensions;

namespace Octopus.Core.StepPackages.Repository
{
    /// <summary>
    /// Adds Store to the indexable read side. Contents go in whole as bytes, together with their
    /// metadata.
    /// </summary>
    public interface IReadWriteStepPackageRepository : IIndexableReadOnlyStepPackageRepository
    {
        /// <summary>
        /// Stores package so that it can be used later when its actually used.
        /// </summary>
        Task Store(StepPackageIdentifier identifier, IStepPackageMetadata metadata,
            byte[] zipStream,
            CancellationToken cancellationToken);
    }
}

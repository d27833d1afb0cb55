/*
 * Copies new step packages from a source into the repository. It requests the source's index; if
 * the request fails, it logs a warning and returns an empty list. Each feed item whose identifier
 * is already in the registry index is skipped. For every other item it fetches content and
 * metadata, and stores the package only when both succeed. It returns the identifiers that were
 * stored.
 */
using Octopus.Core.StepPackages.Repository;
using Octopus.Data;
using Serilog;

namespace Octopus.Core.StepPackages
{
    public class StepPackageAcquirer : IStepPackageAcquirer
    {
        private readonly StepPackageRegistryIndex registryIndex;
        private readonly IReadWriteStepPackageRepository repository;
        private readonly ILogger logger;

        public StepPackageAcquirer(
            StepPackageRegistryIndex registryIndex,
            IReadWriteStepPackageRepository repository,
            ILogger systemLog)
        {
            this.registryIndex = registryIndex;
            this.repository = repository;
            logger = systemLog;
        }

        public async Task<IReadOnlyList<StepPackageIdentifier>> AcquireStepPackages(IStepPackageSource source, CancellationToken cancellationToken)
        {
            logger.Information("Acquiring step packages from {Source}", source.ToString());
            var availablePackages = await source.GetPackageIndex(cancellationToken);
            var acquiredPackages = new List<StepPackageIdentifier>();
            switch (availablePackages)
            {
                case ISuccessResult<IReadOnlyList<IStepPackageFeedItem>> successResult:
                    foreach (var feedItem in successResult.Value)
                    {
                        // Cancellation is checked between packages, so a cancelled run keeps
                        // everything stored before it.
                        cancellationToken.ThrowIfCancellationRequested();
                        if (registryIndex.Contains(feedItem.Identifier))
                            continue;

                        // Content is fetched before metadata. When the catalog has no metadata,
                        // the metadata call can then reuse the cached download instead of fetching
                        // again.
                        var packageContentResult = await feedItem.Content(cancellationToken);
                        var metadataResult = await feedItem.Metadata(cancellationToken);
                        // Both results must succeed. Otherwise nothing is stored and the item is
                        // only logged, so one bad package does not stop the others.
                        if (packageContentResult is ISuccessResult<byte[]> packageContentSuccessResult &&
                            metadataResult is ISuccessResult<IStepPackageMetadata> metadataSuccessResult)
                        {
                            await repository.Store(feedItem.Identifier, metadataSuccessResult.Value, packageContentSuccessResult.Value, cancellationToken);
                            acquiredPackages.Add(feedItem.Identifier);
                        }
                        else
                        {
                            logger.Warning("Unable to fetch step package {Identifier} from {Source}.", feedItem.Identifier, source.ToString());
                            logger.Warning("Error: {Error}", (packageContentResult as IFailureResult)?.ErrorString);
                        }
                    }
                    break;
                default:
                    // A failed index is logged and the loop never runs, so the returned list is
                    // empty.
                    logger.Warning("Unable to get step package index from {Source}: {Error}", source.ToString(), (availablePackages as IFailureResult)?.ErrorString);
                    break;
            }

            return acquiredPackages;
        }
    }
}

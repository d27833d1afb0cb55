/*
 * Filters a source's package index down to the step packages that pass a compatibility check. A
 * failed index from the wrapped source is passed back as it is. For a successful index, the feed
 * items are keyed by identifier, and the checker is given the identifiers plus a callback that
 * loads each item's metadata from those items. The checker's per-package results then decide which
 * items stay, and each rejected package is logged unless it is a suppressed deprecation. The
 * result is a new list that keeps the source's order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.StepPackages.Compatibility;
using Octopus.Data;
using Serilog;

namespace Octopus.Core.StepPackages
{
    /// <summary>
    /// Wraps an installed step package source providing the ability to remove step packages from
    /// the index result that are not compatible with the current environment.
    /// </summary>
    internal class CompatibilityCheckingStepPackageSource : ILocalStepPackageSource, IRemoteStepPackageSource
    {
        private readonly IStepPackageSource source;
        private readonly IStepPackageCompatibilityChecker compatibilityChecker;
        private readonly ILogger logger;

        public CompatibilityCheckingStepPackageSource(IStepPackageSource source, IStepPackageCompatibilityChecker compatibilityChecker, ILogger logger)
        {
            this.source = source;
            this.compatibilityChecker = compatibilityChecker;
            this.logger = logger;
        }

        public async Task<IResult<IReadOnlyList<IStepPackageFeedItem>>> GetPackageIndex(CancellationToken cancellationToken)
        {
            var sourceIndexResult = await source.GetPackageIndex(cancellationToken);

            if (sourceIndexResult is not ISuccessResult<IReadOnlyList<IStepPackageFeedItem>> successIndexResult)
                return sourceIndexResult;

            // Both collections come from the same index; ToDictionary throws if two feed items
            // share an identifier.
            var identifiers = successIndexResult.Value.Select(fi => fi.Identifier).ToList();
            var stepPackagesById = successIndexResult.Value.ToDictionary(fi 
                => fi.Identifier, 
                fi => fi);

            // Request package metadata, or create a function that operates on local files
            // that is used to load the metadata.
            async Task<IReadOnlyList<StepPackageMetadataResult>> GetMetadata(IEnumerable<StepPackageIdentifier> identifiers, CancellationToken cancellationToken)
            {
                var results = new List<StepPackageMetadataResult>();

                foreach (var identifier in identifiers)
                {
                    // The checker may ask for identifiers outside the index, and those get a
                    // failed metadata result rather than an exception.
                    if (!stepPackagesById.TryGetValue(identifier, out var fi))
                    {
                        results.Add(new StepPackageMetadataResult(identifier, Result<IStepPackageMetadata>.Failed($"Unable to find metadata for step package {identifier}.")));
                        continue;
                    }

                    results.Add(new StepPackageMetadataResult(identifier, await fi.Metadata(cancellationToken)));
                }

                return results;
            }

            // Each result pairs an identifier (Key) with a success or failure (Value); only
            // success values mark a package as compatible.
            var results = await compatibilityChecker.CheckPackages(identifiers, GetMetadata, cancellationToken);
            var compatiblePackageIds = new List<StepPackageIdentifier>();
            
            // Remove all feed items that are not compatible
            foreach (var packageResult in results)
            {
                if (packageResult.Value is IFailureResult failureResult)
                {
                    // A deprecated package with SuppressWarning set is still excluded, just
                    // without the warning log.
                    if (failureResult is DeprecatedStepPackageResult { SuppressWarning: true })
                        continue;
                    logger.Warning("Ignoring incompatible step package {Identifier}: {IncompatibilityReason}", packageResult.Key, failureResult.ErrorString);
                }
                else
                {
                    compatiblePackageIds.Add(packageResult.Key);
                }
            }

            // Filtering the original list, instead of building from compatiblePackageIds, keeps
            // the source's order and drops identifiers the checker returned that were not in the
            // index.
            return Result<IReadOnlyList<IStepPackageFeedItem>>.Success(successIndexResult.Value.Where(fi => compatiblePackageIds.Contains(fi.Identifier)).ToList());
        }

        public override string ToString()
        {
            return $"{nameof(CompatibilityCheckingStepPackageSource)}({source})";
        }
    }
}

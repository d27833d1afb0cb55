/*
 * Deletes stored build information records that no release uses and that have outlived a retention
 * window. Execute collects the package IDs and versions in use and reads the built-in feed
 * settings once. It then walks old records, oldest first, inside one unit of work. For each record
 * not in use, it checks once per package ID whether the built-in feed holds any version of that
 * ID. That check chooses between the feed's DeleteUnreleasedPackagesAfterDays and the fixed
 * 100-day window for external packages. Each stale record is removed through its own nested unit
 * of work, and the number removed is logged at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Packages;
using Octopus.Core.Packages.Retention;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Time;

namespace Octopus.Core.BuildInformation
{
    public class BuildInformationCleaner : IBuildInformationCleaner
    {
        readonly IBuiltInPackageRepository builtInPackageRepository;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        private readonly IClock clock;

        //Usually the build pipeline will push built in and external packages on the same pipeline
        //Build information gets created when the package gets pushed.
        //If the push to the external feed fails or being slow the build information gets created faster than the package is written to the built in feed
        //UnusedBuildInformationsOlderThan30Days will remove this build information as its unused and older than 30 days, resulting in a broken build information link.
        //Keeping the value to 100 ensures this wont happen, but we may need to enlarge it.
        public const int DaysToKeepUnusedMetadataFromExternalFeeds = 100; 

        public BuildInformationCleaner(IBuiltInPackageRepository builtInPackageRepository, IUnitOfWorkExecutor unitOfWorkExecutor, IClock clock)
        {
            this.builtInPackageRepository = builtInPackageRepository;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.clock = clock;
        }

        public async Task Execute(IReadOnlyCollection<RetainPackageReference> packagesUsedByReleases, CancellationToken cancellationToken, ITaskLog taskLog)
        {
            // Reads the clock once, so the query cutoff and every per-record staleness check are
            // measured from the same instant.
            var currentTime = clock.GetLocalTime();

            taskLog.Info("Removing unused package metadata records");

            // Maps each package ID, ignoring case, to the set of versions that releases reference.
            // References with an empty ID are dropped so they never become dictionary keys. A
            // record is spared only when both its ID and its exact version appear here.
            var usedPackageMap = packagesUsedByReleases
                .Where(packageReference => !string.IsNullOrEmpty(packageReference.PackageId))
                .GroupBy(packageReference => packageReference.PackageId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    packageReferenceGroup => packageReferenceGroup.Key,
                    packageReferenceGroup => packageReferenceGroup
                        .Select(packageReference => packageReference.PackageVersion)
                        .Distinct()
                        .ToHashSet(),
                    StringComparer.OrdinalIgnoreCase);

            var builtInFeedConfiguration = await builtInPackageRepository.GetFeed(cancellationToken);

            // The query cutoff is the smaller of the two windows, so the query fetches every
            // record that could be stale under either rule. Example: a feed setting of 30 gives 30
            // days, while a null setting falls back to int.MaxValue, so the threshold becomes 100.
            var daysThreshold = Math.Min(DaysToKeepUnusedMetadataFromExternalFeeds, builtInFeedConfiguration.DeleteUnreleasedPackagesAfterDays.GetValueOrDefault(int.MaxValue));

            var deletedCount = 0;

            await unitOfWorkExecutor.Execute(async (IDocumentStore<BuildInformationPersistenceModel, string> buildInformationDocumentStore, CancellationToken ct) =>
            {
                var cutoffDate = currentTime.AddDays(-daysThreshold);

                var packageMetadataList = buildInformationDocumentStore
                    .Query()
                    .Where(x => x.CreatedDate < cutoffDate)
                    .OrderBy(x => x.CreatedDate);

                // Caches per package ID whether the built-in feed holds any version, so
                // GetVersions is called at most once per ID in a run. Keys use default
                // case-sensitive comparison, unlike usedPackageMap.
                var packageIdInBuiltInRepository = new Dictionary<string, bool>();

                foreach (var packageMetadata in packageMetadataList)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (usedPackageMap.ContainsKey(packageMetadata.PackageId) && usedPackageMap[packageMetadata.PackageId].Contains(packageMetadata.Version))
                        continue;
                    
                    if (!packageIdInBuiltInRepository.TryGetValue(packageMetadata.PackageId, out var packageIdExistInBuiltInRepository))
                    {
                        var builtInRepositoryPackages = await builtInPackageRepository.GetVersions(packageMetadata.PackageId, cancellationToken);
                        packageIdExistInBuiltInRepository = builtInRepositoryPackages.Item1.Any();
                        packageIdInBuiltInRepository[packageMetadata.PackageId] = packageIdExistInBuiltInRepository;
                    }

                    //skip cleanup if package is built in and delete after config is not set
                    if (packageIdExistInBuiltInRepository && builtInFeedConfiguration.DeleteUnreleasedPackagesAfterDays == null)
                        continue; 

                    // Packages absent from the built-in feed use the 100-day window, and built-in
                    // ones use the feed setting, which the check above guarantees is non-null
                    // here. Example with a setting of 30: an external record aged 50 days is kept,
                    // while a built-in one aged 50 days is deleted.
                    var days = !packageIdExistInBuiltInRepository ? DaysToKeepUnusedMetadataFromExternalFeeds : builtInFeedConfiguration.DeleteUnreleasedPackagesAfterDays ?? throw new Exception("DeleteUnreleasedPackagesAfterDays is not set");
                    var buildInformationStale = packageMetadata.CreatedDate <= currentTime.AddDays(-days);

                    if (buildInformationStale)
                    {
                        await DeletePackageMetadata(packageMetadata, ct);
                        deletedCount++;
                    }
                }
            }, cancellationToken, $"{nameof(BuildInformationCleaner)}.{nameof(Execute)}");

            taskLog.Info($"{deletedCount} package metadata records were deleted");
        }

        /// <summary>
        /// Removes one record inside its own unit of work, named after this method, separate from
        /// the outer unit of work that runs the query.
        /// </summary>
        async Task DeletePackageMetadata(BuildInformationPersistenceModel buildInformation, CancellationToken cancellationToken)
        {
            await unitOfWorkExecutor.Execute(async (IDocumentStore<BuildInformationPersistenceModel, string> buildInformationDocumentStore, CancellationToken ct) =>
            {
                await buildInformationDocumentStore.Remove(buildInformation, ct);
            }, cancellationToken, nameof(DeletePackageMetadata));
        }
    }
}

/*
 * Declares the built-in package feed's storage contract on top of the local-cache feed interface.
 * It adds, replaces and removes indexed packages, and it searches and pages them. It also resolves
 * package file paths per space and opens raw package streams. Removal methods take a
 * caller-supplied function that builds the audit event from the package, and single-package
 * lookups return nullable results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Packages;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Versioning;

namespace Octopus.Core.BuiltInFeed
{
    public interface IBuiltInPackageRepository : IPackageFeedWithLocalCache
    {
        Task<IEnumerable<StoredPackage>> GetAllLocallyCachedPackages(
            CancellationToken cancellationToken);

        Task<RepositoryStatistics> GetStatistics(CancellationToken cancellationToken);

        /// <summary>
        /// The audit event builder is a function of the package being removed, so the event can be
        /// built from that package's own data.
        /// </summary>
        Task RemovePackage(
            IndexedPackage package,
            Func<IndexedPackage, Core.Model.Events.EventBuilder> buildDeleteAuditEvent,
            CancellationToken cancellationToken);

        Task AddPackage(IndexedPackage package, string path, CancellationToken cancellationToken);

        /// <summary>
        /// Takes both the existing and the new index entry, plus a temporary file path that holds
        /// the new package's contents.
        /// </summary>
        Task ReplacePackage(
            IndexedPackage existingPackage,
            IndexedPackage newPackage,
            string tempPath,
            CancellationToken cancellationToken);

        /// <summary>
        /// This is the bulk form of RemovePackage. The predicate selects which indexed packages to
        /// delete, and progress goes to the supplied task log. Here the cancellation token is the
        /// first parameter.
        /// </summary>
        Task RemovePackagesWhere(
            CancellationToken cancellationToken,
            ITaskLog taskLog,
            Predicate<IndexedPackage> shouldDelete,
            Func<IndexedPackage, Core.Model.Events.EventBuilder> buildDeleteAuditEvent);

        /// <summary>
        /// The path depends on the space as well as on the package id, version and file extension.
        /// </summary>
        string GetFilePath(SpaceId spaceId, string packageId, IVersion version, string fileExtension);

        string GetPackagesDirectory(SpaceId spaceId);

        /// <summary>
        /// Both overloads return a nullable stream, so callers must handle a null result.
        /// </summary>
        Task<Stream?> GetPackageRaw(
            string packageId,
            IVersion version,
            CancellationToken cancellationToken);

        Task<Stream?> GetPackageRaw(
            IndexedPackage package,
            CancellationToken cancellationToken);

        Task<IndexedPackage?> GetIndexedPackageAsync(
            string packageId,
            IVersion version,
            CancellationToken cancellationToken);

        /// <summary>
        /// Synchronous lookup that runs on a query executor supplied by the caller, unlike
        /// GetIndexedPackageAsync.
        /// </summary>
        IndexedPackage? GetIndexedPackage(
            IOctopusQueryExecutor queryExecutor,
            string packageId,
            IVersion version);

        /// <summary>
        /// The query executor is optional and defaults to null.
        /// </summary>
        Task<Core.Model.Feeds.BuiltInFeed> GetFeed(
            CancellationToken cancellationToken,
            IOctopusQueryExecutor? queryExecutor = null);

        /// <summary>
        /// Returns one page plus the total match count. With the defaults it skips 0 and takes 30,
        /// so the second page needs skip 30.
        /// </summary>
        Task<(IndexedPackage[] Packages, int TotalCount)> GetPackagesContaining(
            string searchTerm,
            CancellationToken cancellationToken,
            int skip = 0,
            int take = 30,
            bool allowPreRelease = true,
            bool descriptionsOptional = false,
            bool listAllVersions = false);

        Task<(IndexedPackage[] Packages, int TotalCount)> GetVersions(
            string packageId,
            CancellationToken cancellationToken,
            int skip = 0,
            int take = 30,
            bool allowPreRelease = true);

        /// <summary>
        /// This overload is driven by PackageVersionSearchOptions and returns only the array, with
        /// no total count.
        /// </summary>
        Task<IndexedPackage[]> GetVersions(
            string packageId,
            CancellationToken cancellationToken,
            PackageVersionSearchOptions searchOptions,
            int skip = 0,
            int take = 30,
            bool descriptionsOptional = false);
    }
}

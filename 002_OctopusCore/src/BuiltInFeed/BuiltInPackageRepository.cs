/*
 * Keeps the built-in feed's packages as files under a per-space directory and their metadata as
 * rows in a database index (BuiltInPackageIndex), and records audit events for each change.
 * Adding, replacing and removing packages run inside unitOfWorkExecutor units that change the
 * index and store events. AddPackage writes its file inside that unit, while ReplacePackage and
 * RemovePackage touch files only after the unit completes. Reads query the index and map rows to
 * descriptions, versions or StoredPackage objects whose paths all come from GetFilePath. Bulk
 * removal runs a reader that pages through the index and a deleter that removes matches, linked by
 * a bounded BlockingCollection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Packages;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Shared.Util;
using Octopus.Versioning;
using Serilog;

namespace Octopus.Core.BuiltInFeed;

/// <summary>
/// Each public method that touches the database either opens its own unit through
/// unitOfWorkExecutor or uses an executor supplied by the caller, and builds a BuiltInPackageIndex
/// over it.
/// </summary>
public class BuiltInPackageRepository(IOctopusFileSystem fileSystem, IOctopusPaths octopusPaths, IUnitOfWorkExecutor unitOfWorkExecutor) : IBuiltInPackageRepository
{
    /// <summary>
    /// The packages root is read from octopusPaths the first time a path is built, then cached for
    /// the life of this instance.
    /// </summary>
    readonly Lazy<string> packagesDirectory = new(() => octopusPaths.PackagesDirectory);

    public bool SupportsDownloadOnAgent => false;
    public static Feed FeedConfiguration(SpaceId spaceId, CalvaDor.MessageContracts.Features.Feeds.FeedId id)
    {
        // Each call returns a new feed object with a fixed name and slug for the given space and
        // id.
        var configuration = new Model.Feeds.BuiltInFeed(spaceId, id, "CalvaDor (built-in)", "calvador-built-in");
        return configuration;
    }

    public string GetDescription()
    {
        // This is the fixed name set in FeedConfiguration.
        return GetConfiguration().Name;
    }

    public async Task<Model.Feeds.BuiltInFeed?> GetFeed(CancellationToken cancellationToken, IOctopusQueryExecutor? queryExecutor = null)
    {
        // A supplied executor lets the lookup join the caller's unit, as AddPackage does, instead
        // of opening a second one.
        if (queryExecutor != null)
            return await queryExecutor.Query<Model.Feeds.BuiltInFeed>().FirstOrDefaultAsync(cancellationToken);

        // Returns the first BuiltInFeed row, or null if there is none.
        return await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor aQueryExecutor, CancellationToken ct) => await aQueryExecutor.Query<Model.Feeds.BuiltInFeed>().FirstOrDefaultAsync(ct), cancellationToken, "GetFeed");
    }

    public async Task<PackageNotes?> GetNotes(string packageId, IVersion version, ILogger logger, CancellationToken cancellationToken)
    {
        var package = await GetIndexedPackageAsync(packageId, version, cancellationToken);

        // A package missing from the index yields null rather than empty notes.
        if (package == null)
            return null;

        return new PackageNotes
        {
            Description = package.Description,
            Published = package.Published,
            ReleaseNotes = package.ReleaseNotes
        };
    }

    public IFeed GetConfiguration()
    {
        // Always uses the default space and the Feed.BuiltIn id, whatever space the caller works
        // in.
        return FeedConfiguration(DefaultIdentifiers.DefaultSpaceId, Feed.BuiltIn);
    }

    public string GetFilePath(SpaceId spaceId, string packageId, IVersion version, string fileExtension)
    {
        // If the root is P, the space is Spaces-1, the id is Acme, the version prints as 1.2.0 and
        // the extension is ".zip", the result is P/Spaces-1/feeds-builtin/Acme/Acme.1.2.0.zip.
        var directory = Path.Combine(GetPackagesDirectory(spaceId), packageId);
        var file = Path.Combine(directory, GetPackageFileName(packageId, version, fileExtension));
        // This creates the package's directory as a side effect, so even read-only callers such as
        // BuildStoredPackage and GetPackageRaw can create directories.
        fileSystem.EnsureDirectoryExists(Path.GetDirectoryName(file));
        return file;
    }

    static string GetPackageFileName(string packageId, IVersion version, string fileExtension)
    {
        // The extension is appended as given, so ".zip" produces Acme.1.2.0.zip and an extension
        // without a dot would be joined straight to the version.
        return $"{packageId}.{version}{fileExtension}";
    }

    public async Task<RepositoryStatistics> GetStatistics(CancellationToken cancellationToken)
    {
        return await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken _) =>
        {
            // This await only lets the lambda be async; the count itself is taken synchronously.
            await Task.CompletedTask;

            var index = new BuiltInPackageIndex(queryExecutor);
            var packageCount = index.GetCount();

            return new RepositoryStatistics
            {
                TotalPackages = packageCount
            };
        }, cancellationToken, "GetStatistics");
    }

    public async Task ReplacePackage(IndexedPackage existingPackage, IndexedPackage newPackage, string tempPath, CancellationToken cancellationToken)
    {
        // The id is checked before any unit opens, so an invalid id throws with no index, event or
        // file change.
        AssertValidPackageId(newPackage);
        var transactionContext = "ReplacePackage";

        await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, IEventStore eventStore, CancellationToken ct) =>
        {
            var repository = new BuiltInPackageIndex(queryExecutor);

            // The old row is deleted by its database Id, three events are stored, and the new row
            // is added last, all within one unit.
            await repository.DeletePackageById(existingPackage.Id, ct);
            await eventStore.StoreAsync(Event.Build(EventCategory.PackageReplaced, existingPackage.SpaceId)
                .Append("Package ")
                .Append(existingPackage.PackageId)
                .Append(" version ")
                .Append(existingPackage.Version.ToString())
                .Append(" was replaced in the built-in repository"), ct);

            await eventStore.StoreAsync(Event.Build(EventCategory.PackageDeleted, existingPackage.SpaceId)
                .Append("Package ")
                .Append(existingPackage.PackageId)
                .Append(" version ")
                .Append(existingPackage.Version.ToString())
                .Append(" was deleted from the built-in feed"), ct);

            await eventStore.StoreAsync(Event.Build(EventCategory.PackageAdded, newPackage.SpaceId)
                .Append("Package ")
                .Append(newPackage.PackageId)
                .Append(" version ")
                .Append(newPackage.Version.ToString())
                .Append(" was added to the built-in feed"), ct);

            await repository.AddPackage(newPackage, ct);
        }, cancellationToken, transactionContext);

        // The old file is removed from existingPackage's path, and the new file is written at the
        // path built from newPackage's id, version and extension.
        var existingPath = GetFilePath(existingPackage.SpaceId, existingPackage.PackageId, existingPackage.Version, existingPackage.FileExtension);
        // File work starts only after the unit returns. TryThreeTimesIgnoreFailure lets a locked
        // old file stay behind without failing the call.
        await fileSystem.DeleteFileAsync(existingPath, cancellationToken, DeletionOptions.TryThreeTimesIgnoreFailure);
        var destinationPath = GetFilePath(newPackage.SpaceId, newPackage.PackageId, newPackage.Version, newPackage.FileExtension);
        // This clears any file already at the target path. When the old and new packages share
        // space, id, version and extension, the path is the same and was already handled above.
        await fileSystem.DeleteFileAsync(destinationPath, cancellationToken, DeletionOptions.TryThreeTimesIgnoreFailure);
        // The copy runs outside the unit, so an exception here is thrown after the index has
        // already been updated.
        CopyPackageToDestination(tempPath, destinationPath);
    }

    public async Task RemovePackagesWhere(CancellationToken cancellationToken, ITaskLog taskLog, Predicate<IndexedPackage> shouldDelete, Func<IndexedPackage, EventBuilder> buildDeleteAuditEvent)
    {
        // The collection is bounded at 10000, so Add blocks when the deleter falls that far
        // behind, and the reader waits for it.
        var packagesToBeDeleted = new BlockingCollection<IndexedPackage>(10000);
        var packagesRemoved = 0;

        // The reader fetches pages of 1000 rows ordered by Id, each in its own short unit, and
        // queues only the rows the predicate accepts.
        async Task Step1StreamPackages(CancellationToken ct)
        {
            // Use cursor-based pagination to avoid expensive OFFSET queries.
            // Note LastId CANNOT be substituted with OFFSET, as it does not allow package deletion during iteration
            string? lastId = null;
            while (true)
            {
                if (ct.IsCancellationRequested)
                    ct.ThrowIfCancellationRequested();

                try
                {
                    // The query uses this per-iteration copy, not the mutable lastId, to filter
                    // the page.
                    var currentLastId = lastId;
                    var packages = await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken innerCancellationToken) =>
                    {
                        var query = queryExecutor.Query<IndexedPackage>();

                        if (currentLastId != null)
                        {
                            // If the last page ended at Id X, the next page starts at the first Id
                            // ordered after X. Rows the deleter removes meanwhile therefore do not
                            // shift later rows out of the scan.
                            query = query.Where(p => string.Compare(p.Id, currentLastId) > 0);
                        }

                        return await query
                            .OrderBy(p => p.Id)
                            .Take(1000)
                            .ToListAsync(innerCancellationToken);
                    }, ct, "RemovePackagesWhere");

                    if (packages.Count == 0)
                    {
                        // No more rows to process. Signal that there are no more packages to delete.
                        packagesToBeDeleted.CompleteAdding();
                        break;
                    }

                    // The cursor moves to the last Id of this page before any of its rows are
                    // queued.
                    lastId = packages.Last().Id;

                    foreach (var package in packages)
                    {
                        // The predicate runs in memory on the reader for every fetched row.
                        if (shouldDelete(package))
                        {
                            packagesToBeDeleted.Add(package, ct);
                            // This can throw on cancellation, which is expected if the task is cancelled. No need to guard this.
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception inside the try, including one thrown by Add, is logged and
                    // ends the stream without propagating. The deleter then drains what is queued
                    // and stops.
                    taskLog.Error(ex, "Unexpected exception reading packages from database.");
                    packagesToBeDeleted.CompleteAdding();
                    break;
                }
            }
        }

        async Task Step2RemovePackages(CancellationToken ct)
        {
            try
            {
                // IsCompleted is true only once adding is complete and the queue is empty, so
                // queued packages are still processed after the reader stops.
                while (!packagesToBeDeleted.IsCompleted)
                {
                    if (ct.IsCancellationRequested)
                        ct.ThrowIfCancellationRequested();

                    // The one-second timeout makes the loop recheck IsCompleted and cancellation
                    // even when nothing arrives.
                    if (packagesToBeDeleted.TryTake(out var package, 1000, ct))
                    {
                        // The counter rises before the removal runs, so a package whose removal
                        // throws is still counted, although the summary is then never logged.
                        packagesRemoved++;

                        var packageFileName = GetPackageFileName(package.PackageId, package.Version, package.FileExtension);
                        taskLog.Verbose($"Deleting package {packageFileName}.");

                        // Each package is removed in its own unit through RemovePackage, so
                        // packages removed before a failure stay removed.
                        await RemovePackage(package, buildDeleteAuditEvent, ct);
                    }
                }
            }
            catch
            {
                // Completing the collection releases a reader blocked in Add, so it stops too.
                packagesToBeDeleted.CompleteAdding();
                throw;
            }
        }

        // Both steps run at the same time. WhenAll waits for both, and an exception from the
        // deleter surfaces here.
        await Task.WhenAll(
            Step1StreamPackages(cancellationToken),
            Step2RemovePackages(cancellationToken));

        // This is reached only when both steps finish without throwing; the count chooses
        // "package" for exactly one and "packages" otherwise.
        taskLog.Info($"Removed {packagesRemoved} {(packagesRemoved == 1 ? "package" : "packages")} from built-in repository.");
    }

    public async Task RemovePackage(IndexedPackage package, Func<IndexedPackage, EventBuilder> buildDeleteAuditEvent, CancellationToken cancellationToken)
    {
        // The index row and two events are written in one unit: first the caller-built audit
        // event, then the standard PackageDeleted event.
        await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, IEventStore eventStore, CancellationToken ct) =>
        {
            var repository = new BuiltInPackageIndex(queryExecutor);

            await repository.DeletePackageById(package.Id, ct);
            var event_ = buildDeleteAuditEvent(package);
            await eventStore.StoreAsync(event_, ct);

            await eventStore.StoreAsync(Event.Build(EventCategory.PackageDeleted, package.SpaceId)
                .Append("Package ")
                .Append(package.PackageId)
                .Append(" version ")
                .Append(package.Version.ToString())
                .Append(" was deleted from the built-in feed"), ct);
        }, cancellationToken, "RemovePackage");

        // The file is deleted only after the unit returns, and failures are ignored after three
        // tries, so an undeletable file can stay on disk with no index row.
        var filePath = GetFilePath(package.SpaceId, package.PackageId, package.Version, package.FileExtension);
        await fileSystem.DeleteFileAsync(filePath, cancellationToken, DeletionOptions.TryThreeTimesIgnoreFailure);
    }

    public async Task AddPackage(IndexedPackage package, string srcPath, CancellationToken cancellationToken)
    {
        // Invalid ids are rejected before any unit opens.
        AssertValidPackageId(package);
        var transactionContext = "AddPackage";

        await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, IEventStore eventStore, CancellationToken ct) =>
        {
            var builtInPackageIndex = new BuiltInPackageIndex(queryExecutor);

            // The unit's own executor, as returned by AsUserWithAllPermissions, is passed so the
            // feed lookup joins this unit.
            var builtInFeed = await GetFeed(cancellationToken, queryExecutor.AsUserWithAllPermissions());

            await builtInPackageIndex.AddPackage(package, ct);
            await eventStore.StoreAsync(Event.Build(EventCategory.Created, package.SpaceId)
                .Append("Package ")
                .Append(package.PackageId)
                .Append(" version ")
                .Append(package.Version.ToString())
                .Append(" was pushed to the ")
                .AppendReference(builtInFeed!.Name, builtInFeed.Id)
                .Append(" feed"), ct);

            await eventStore.StoreAsync(Event.Build(EventCategory.PackageAdded, package.SpaceId)
                .Append("Package ")
                .Append(package.PackageId)
                .Append(" version ")
                .Append(package.Version.ToString())
                .Append(" was added to the built-in feed"), ct);

            // Unlike ReplacePackage, the file work runs inside the unit's lambda, so a delete or
            // copy failure throws before Execute returns.
            var destinationPath = GetFilePath(package.SpaceId, package.PackageId, package.Version, package.FileExtension);
            // TryThreeTimes does not ignore failure, so a locked existing file makes the add
            // throw.
            await fileSystem.DeleteFileAsync(destinationPath, ct, DeletionOptions.TryThreeTimes);
            await CopyNewPackageToDestination(srcPath, destinationPath, ct);
        }, cancellationToken, transactionContext);
    }

    async Task CopyNewPackageToDestination(string srcPath, string destinationPath, CancellationToken cancellationToken)
    {
        try
        {
            // If the copy fails, the partly written destination is deleted and the original
            // exception is rethrown.
            CopyPackageToDestination(srcPath, destinationPath);
        }
        catch
        {
            await fileSystem.DeleteFileAsync(destinationPath, cancellationToken, DeletionOptions.TryThreeTimes);
            throw;
        }
    }

    void CopyPackageToDestination(string srcPath, string destinationPath)
    {
        // The destination is opened first, so a missing directory produces the detailed message
        // from OpenFile before the source is touched.
        using var destination = OpenFile(destinationPath);

        using var source = File.Open(srcPath, FileMode.Open, FileAccess.Read);

        source.CopyTo(destination);
        // The data is flushed before the using declarations dispose the source and the
        // destination.
        destination.Flush();
    }

    Stream OpenFile(string filePath)
    {
        try
        {
            // The file is opened for writing while FileShare.Read still lets other readers open
            // it.
            return fileSystem.OpenFile(filePath, FileAccess.Write, FileShare.Read);
        }
        catch (DirectoryNotFoundException ex)
        {
            // The search walks up from the file's directory to the deepest ancestor that exists,
            // to show where the path breaks.
            var folderThatCanBeFound = FindFirstDirectoryInPathThatExists(new FileInfo(filePath).Directory);
            if (folderThatCanBeFound is not null)
                throw new Exception(
                    $"Could not open file at '{filePath}' because one of the directories in the path did not exist. We detected that " +
                    $"everything up to this part of the path did exist: '{folderThatCanBeFound.FullName}'. Inner Exception: {ex.Message}", ex);

            throw new Exception($"Could not open file at '{filePath}' because none of the directories in the path existed. Inner Exception: {ex.Message}", ex);
        }
    }

    static DirectoryInfo? FindFirstDirectoryInPathThatExists(DirectoryInfo childDirectory)
    {
        // For a missing path /a/b/c where only /a exists, the search checks c, then b, then
        // returns /a. If no directory up to the root exists, it returns null.
        if (childDirectory.Exists)
            return childDirectory;

        if (childDirectory.Parent == null)
            return null;

        return FindFirstDirectoryInPathThatExists(childDirectory.Parent);
    }

    static void AssertValidPackageId(IndexedPackage package)
    {
        // The message quotes a pattern, but the real test is whatever IsValidNugetPackageId
        // checks.
        if (!Octopus.Core.Packages.PackageIdentityValidator.IsValidNugetPackageId(package.PackageId))
        {
            throw new ArgumentException("Package ID '" + package.PackageId + "' contains invalid characters. It must match the regex \"^\\w+([_.-]\\w+)*$\".");
        }
    }

    public string GetPackagesDirectory(SpaceId spaceId)
    {
        // Every space gets its own "feeds-builtin" folder under the packages root, and GetFilePath
        // nests package folders beneath it.
        return Path.Combine(packagesDirectory.Value, spaceId.Value, "feeds-builtin");
    }

    public async Task<(PackageDescription[] packageDescriptions, int totalResults)> SearchPackages(string term, ILogger logger, CancellationToken cancellationToken, int skip = 0, int take = 30)
    {
        var (packages, totalResults) = await GetPackagesContaining(term, cancellationToken, skip, take);

        // Each row from the index becomes one description, and LatestVersion is that row's own
        // Version.
        var descriptions = packages
            .Select(pkg => new PackageDescription
            {
                Description = pkg.Description,
                Name = pkg.Title,
                PackageId = pkg.PackageId,
                LatestVersion = pkg.Version
            }).ToArray();

        return (descriptions, totalResults);
    }

    public async Task<(PackageVersion[] packageVersions, int totalResults)> ListVersions(
        string packageId,
        ILogger logger,
        PackageVersionSearchOptions searchOptions,
        CancellationToken cancellationToken,
        int skip = 0,
        int take = 30,
        bool includeReleaseNotes = false)
    {
        return await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
        {
            var index = new BuiltInPackageIndex(queryExecutor);

            // Without a pre-release tag or version range, paging goes to the index. With either
            // one, the index is given null paging and returns the full list, which is filtered and
            // paged in memory below.
            var (packages, totalResults) = await index.GetVersions(packageId, ct, searchOptions.PreReleaseTag == null && searchOptions.VersionRange == null ? skip : null, searchOptions.PreReleaseTag == null && searchOptions.VersionRange == null ? take : null,
                searchOptions.AllowPreReleases,
                searchOptions.Filter);

            if (searchOptions.PreReleaseTag != null || searchOptions.VersionRange != null)
            {
                // In this branch totalResults is still the index's figure, not the number of
                // versions left after SatisfiesVersion.
                packages = packages.Where(p => searchOptions.SatisfiesVersion(p.Version)).Skip(skip).Take(take).ToList();
            }

            var versions = packages
                .Select(p => new PackageVersion
                {
                    Version = p.Version, Published = p.Published, SizeBytes = p.Size, Title = p.Title, PackageId = p.PackageId,
                    ReleaseNotes = includeReleaseNotes ? p.ReleaseNotes : null,
                })
                .ToArray();

            return (versions, totalResults);
        }, cancellationToken, "ListVersions");
    }

    public async Task<IReadOnlyDictionary<PackageVersionSearchOptions, PackageVersion?>> GetLatestVersionPerVersionRule(string packageId, IEnumerable<PackageVersionSearchOptions> searchOptions, CancellationToken cancellationToken)
    {
        return await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
        {
            var index = new BuiltInPackageIndex(queryExecutor);

            // All versions are loaded once and shared by every rule, so the index is queried a
            // single time however many rules are given.
            var (packages, _) = await index.GetVersions(packageId, ct);

            // Each rule maps to its highest matching version, or null if none match. Rules that
            // compare equal make ToDictionary throw.
            return searchOptions.ToDictionary(searchOption => searchOption,
                searchOption => packages
                    .Where(p => searchOption.SatisfiesVersion(p.Version))
                    .OrderByDescending(p => p.Version)
                    .Select(p => new PackageVersion { Version = p.Version, PackageId = p.PackageId })
                    .FirstOrDefault());
        }, cancellationToken, "GetLatestVersionPerVersionRule");
    }

    public async Task<IndexedPackage?> GetIndexedPackageAsync(string packageId, IVersion version, CancellationToken cancellationToken)
    {
        return await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken _) =>
        {
            await Task.CompletedTask;
            // The lookup is synchronous and simply wrapped in a unit of its own.
            return GetIndexedPackage(queryExecutor, packageId, version);
        }, cancellationToken, "GetIndexedPackageAsync");
    }

    public IndexedPackage? GetIndexedPackage(IOctopusQueryExecutor queryExecutor, string packageId, IVersion version)
    {
        // This uses the caller's executor, so it runs inside whatever unit that executor belongs
        // to.
        return new BuiltInPackageIndex(queryExecutor).GetPackage(packageId, version);
    }

    public async Task<(IndexedPackage[] Packages, int TotalCount)> GetVersions(string packageId, CancellationToken cancellationToken, int skip = 0, int take = 30, bool allowPreRelease = true)
    {
        return await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
        {
            await Task.CompletedTask;
            var index = new BuiltInPackageIndex(queryExecutor);
            // Paging and the pre-release flag go straight to the index, and the list is copied to
            // an array before the unit ends.
            var (packages, totalResults) = await index.GetVersions(packageId, ct, skip, take, allowPreRelease);
            return (packages.ToArray(), totalResults);
        }, cancellationToken, "GetVersions");
    }

    public async Task<IndexedPackage[]> GetVersions(string packageId, CancellationToken cancellationToken, PackageVersionSearchOptions searchOptions, int skip = 0, int take = 30, bool descriptionsOptional = false)
    {
        // Skip and take are applied to the filtered stream. With skip 5 and take 10, the first
        // five matches are dropped, and enumeration stops after ten more, which disposes the
        // transaction.
        return await unitOfWorkExecutor.Execute(async (IOctopusRelationalStore store, CancellationToken innerCancellationToken) => await GetVersions(store, packageId, searchOptions, innerCancellationToken).Skip(skip).Take(take).ToArrayAsync(innerCancellationToken), cancellationToken, "GetVersions");
    }

    async IAsyncEnumerable<IndexedPackage> GetVersions(IOctopusRelationalStore store, string packageId, PackageVersionSearchOptions searchOptions, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Pages are read 30 rows at a time with an offset, and the version filter is applied in
        // memory.
        const int packageResultsPerPage = 30;

        // Transaction scope is long lived here because of IAsyncEnumerable and is not disposed until enumeration is completed
        var transaction = await store.BeginTransactionAsync("BuiltInPackageRepository.GetVersions", cancellationToken, IsolationLevel.ReadCommitted);

        try
        {
            var index = new BuiltInPackageIndex(transaction);

            var skip = 0;
            while (true)
            {
                // This local function tests each row against the caller's version rules.
                bool searchOptionFilter(IndexedPackage package) => searchOptions.SatisfiesVersion(package.Version);

                // A null filter is passed, so only the pre-release flag narrows the rows fetched.
                var (versions, _) = await index.GetVersions(packageId, cancellationToken, skip, packageResultsPerPage, searchOptions.AllowPreReleases, null);

                // An empty page means the offset has passed every row.
                if (!versions.Any())
                    yield break;

                foreach (var package in versions.Where(searchOptionFilter))
                {
                    yield return package;
                }

                // The offset grows by the number of rows fetched, not the number that matched. A
                // page of 30 with 4 matches still moves skip by 30.
                skip += versions.Count;
            }
        }
        finally
        {
            // The finally block runs when enumeration ends or when the consumer disposes the
            // enumerator early, which releases the long-lived transaction.
            transaction?.Dispose();
        }
    }

    public async Task<(IndexedPackage[] Packages, int TotalCount)> GetPackagesContaining(string searchTerm, CancellationToken cancellationToken, int skip = 0, int take = 30, bool allowPreRelease = true, bool descriptionsOptional = false, bool listAllVersions = false)
    {
        return await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken innerCancellationToken) =>
        {
            await Task.CompletedTask;

            var index = new BuiltInPackageIndex(queryExecutor);
            // Every argument except descriptionsOptional is passed to the index, and the list is
            // copied to an array inside the unit.
            var (results, totalResults) = await index.GetPackagesContaining(searchTerm, innerCancellationToken, skip, take, allowPreRelease, listAllVersions);

            return (results.ToArray(), totalResults);
        }, cancellationToken, "GetPackagesContaining");
    }

    public async Task<Stream> GetPackageRaw(string packageId, IVersion version, CancellationToken cancellationToken)
    {
        var package = await GetIndexedPackageAsync(packageId, version, cancellationToken);
        // A package that is not found reaches the overload as null, which returns null.
        return await GetPackageRaw(package, cancellationToken);
    }

    public async Task<Stream> GetPackageRaw(IndexedPackage package, CancellationToken cancellationToken)
    {
        // A null package returns null even though the return type is not nullable.
        if (package == null)
            return null;

        await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken _) =>
        {
            await Task.CompletedTask;
            // The view check runs in its own unit and throws before any file is opened if the
            // check fails.
            queryExecutor.GetAccessChecker<RawPackageFile>().AssertCanView(new RawPackageFile(package));
        }, cancellationToken, "GetPackageRaw");

        var filePath = GetFilePath(package.SpaceId, package.PackageId, package.Version, package.FileExtension);
        // The caller owns and must dispose the returned stream; FileShare.Read lets other readers
        // open the file too.
        return fileSystem.OpenFile(filePath, FileAccess.Read, FileShare.Read);
    }

    public async Task<StoredPackage?> DownloadPackageToLocalCache(string packageId, IVersion version, ITaskLog log, CancellationToken cancellationToken)
    {
        // A cancelled token throws before the index is queried.
        cancellationToken.ThrowIfCancellationRequested();

        var package = await GetIndexedPackageAsync(packageId, version, cancellationToken);

        if (package != null)
        {
            // Nothing is copied; the result points at the feed's own file path.
            var resultingPackage = BuildStoredPackage(package);
            log.Verbose($"Found {resultingPackage} with SHA1 {resultingPackage.Hash} in the built-in repository at {resultingPackage.FullPath}.");
            return resultingPackage;
        }
        return null;
    }

    public async Task<IEnumerable<StoredPackage>> GetAllLocallyCachedPackages(CancellationToken cancellationToken)
    {
        return (await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken _) =>
        {
            await Task.CompletedTask;
            var bpir = new BuiltInPackageIndex(queryExecutor);
            // Every row is loaded within the unit, but the mapping to StoredPackage is deferred
            // and runs, creating directories, only when the result is enumerated.
            var packages = await bpir.LoadAllPackages(cancellationToken);
            return packages;
        }, cancellationToken, "GetAllLocallyCachedPackages")).Select(BuildStoredPackage);
    }

    public async Task<StoredPackage?> GetLocallyCachedPackageOrDefault(string packageId, IVersion version, string? expectedPackageHash, CancellationToken cancellationToken)
    {
        var package = await GetIndexedPackageAsync(packageId, version, cancellationToken);

        if (package == null)
            return null;

        var resultingPackage = BuildStoredPackage(package);
        // A null, empty or whitespace expected hash skips the check.
        if (string.IsNullOrWhiteSpace(expectedPackageHash))
            return resultingPackage;

        // This is an exact, case-sensitive string comparison, so "ABC" and "abc" do not match and
        // the result is null.
        return package.Hash == expectedPackageHash ? resultingPackage : null;
    }

    StoredPackage BuildStoredPackage(IndexedPackage package)
    {
        // Building the path also creates the package's directory as a side effect.
        var filePath = GetFilePath(package.SpaceId, package.PackageId, package.Version, package.FileExtension);
        return new StoredPackage(package.PackageId, package.Version, filePath, package.Hash, package.Size, package.FileExtension);
    }
}

/*
 * Re-indexes the built-in package repository for the current space in two phases run in order:
 * index package files found on disk, then drop index entries whose files are gone. Each phase
 * writes to its own planned task log block and catches its own exceptions, so a failed add phase
 * still lets removal run. The add phase scans the space's package directory for supported
 * extensions and may move a file to the path the repository expects. It skips versions already
 * indexed and queues new entries in a batch, which is inserted in a separate unit of work roughly
 * once a minute and at the end. Counters and a stopwatch are shared across the scan loop and feed
 * tracing tags and a final summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Packages.Extraction;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Time;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.ServerTasks.SynchronizeBuiltInPackageRepositoryIndex
{
    [TaskController("SynchronizeBuiltInPackageRepositoryIndex", typeof(SynchronizeBuiltInPackageRepositoryIndexTaskArguments))]
    public class SynchronizeBuiltInPackageRepositoryIndexTaskController : ITaskController
    {
        private readonly IPackageExtractor packageExtractor;
        private readonly IOctopusFileSystem fileSystem;
        /// <summary>
        /// Started before the scan and restarted after each flush point, so it measures time since
        /// the last flush.
        /// </summary>
        private readonly IStopWatch stopWatch;
        /// <summary>
        /// Creates the per-phase blocks under taskLog; each block is finished in a finally whether
        /// the phase succeeds, is cancelled or fails.
        /// </summary>
        private readonly ITaskLogFactory taskLogFactory;
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        private readonly ITaskLog taskLog;
        /// <summary>
        /// Called only for files whose version is not already in the index, so skipped files use up
        /// no ids.
        /// </summary>
        readonly IIdAllocator idAllocator;

        public SynchronizeBuiltInPackageRepositoryIndexTaskController(IPackageExtractor packageExtractor,
            IOctopusFileSystem fileSystem,
            IStopWatch stopWatch,
            ITaskLogFactory taskLogFactory,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            ITaskLog taskLog,
            IIdAllocator idAllocator)
        {
            this.packageExtractor = packageExtractor;
            this.fileSystem = fileSystem;
            this.stopWatch = stopWatch;
            this.taskLogFactory = taskLogFactory;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.taskLog = taskLog;
            this.idAllocator = idAllocator;
        }

        public async Task Execute(CancellationToken cancellationToken)
        {
            // Runs the synchronisation on the thread pool and awaits it; the bool that
            // SynchronizeIndex returns is discarded.
            await Task.Run(async () => await SynchronizeIndex(cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Adding runs before removal. Both phases swallow their errors, so the method returns true
        /// whenever it completes, and the value carries no outcome.
        /// </summary>
        public async Task<bool> SynchronizeIndex(CancellationToken cancellationToken)
        {
            await AddNewPackages(cancellationToken);
            await RemoveOldPackages(cancellationToken);

            return true;
        }

        async Task AddNewPackages(CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Default.StartActivity("AddNewPackages");

            var addLogCorrelator = taskLogFactory.PlanFutureBlock(taskLog, "Index new packages");
            try
            {
                addLogCorrelator.Info("Re-indexing packages.");
                await IndexPackages(cancellationToken);
            }
            catch (Exception ex) when (ex.UnpackFromContainers() is OperationCanceledException)
            {
                // A cancellation is recognised only after UnpackFromContainers strips wrapper
                // exceptions; the phase then ends without rethrowing.
                addLogCorrelator.Error("Operation cancelled.");
            }
            catch (Exception ex)
            {
                // Any other error is logged to this block and swallowed, so RemoveOldPackages
                // still runs afterwards.
                addLogCorrelator.Error(ex);
            }
            finally
            {
                taskLogFactory.Finish(addLogCorrelator);
            }
        }

        async Task RemoveOldPackages(CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Default.StartActivity("RemoveOldPackages");

            var removeLogCorrelator = taskLogFactory.PlanFutureBlock(taskLog, "Remove old packages");
            try
            {
                removeLogCorrelator.Info("Removing deleted packages.");
                // The predicate decides for each indexed package. It returns false, keeping the
                // entry, while a file exists at the path GetFilePath builds from space, id,
                // version and extension. It returns true, removing the entry, after logging the
                // missing path. The second lambda builds the event recorded for each removal, with
                // the current partition's space id.
                await unitOfWorkExecutor.Execute(async (IBuiltInPackageRepository builtInPackageRepository, Lazy<ISpecificSpacePartition> spacePartition, CancellationToken ct) =>
                {
                    await builtInPackageRepository.RemovePackagesWhere(ct, removeLogCorrelator,
                        package =>
                        {
                            var filePath = builtInPackageRepository.GetFilePath(package.SpaceId, package.PackageId, package.Version, package.FileExtension);
                            if (fileSystem.FileExists(filePath))
                                return false;

                            removeLogCorrelator.Info($"Could not find the package {package.PackageId} on the file system at {filePath}, it will be removed from the package repository.");
                            return true;
                        }, package => Event.Build(EventCategory.PackageDeletedByRepositoryReIndexing, spacePartition.Value.GetSpaceId<Event>())
                                .Append("Package ").Append(package.PackageId)
                                .Append(" version ").Append(package.Version.ToString())
                                .Append(" was deleted from the built-in repository by the package repository re-indexing"));
                }, cancellationToken, "RemoveOldPackages");

                // Reached only when the removal unit of work did not throw.
                removeLogCorrelator.Info("Built-in package repository successfully re-indexed.");
            }
            catch (Exception ex)
            {
                var unpacked = ex.UnpackFromContainers();
                // Unlike the add phase, an AggregateException whose inner exceptions are all
                // OperationCanceledException also counts as cancellation. All returns true for an
                // empty inner list, so such an AggregateException is reported as cancelled too.
                if (unpacked is OperationCanceledException ||
                    (unpacked is AggregateException aggregateException && aggregateException.InnerExceptions.All(x => x is OperationCanceledException)))
                {
                    removeLogCorrelator.Error("Operation cancelled.");
                }
                else
                {
                    removeLogCorrelator.Error(ex);
                }
            }
            finally
            {
                taskLogFactory.Finish(removeLogCorrelator);
            }
        }

        async Task IndexPackages(CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Default.StartActivity("IndexPackages");

            var totalPackagesAdded = 0;
            // The current batch of new entries. Its comparer is
            // IndexedPackageComparer.PackageVersion, so an entry the comparer treats as equal to
            // one already queued is not added again. Queued entries are not in the database until
            // the batch is flushed.
            var packagesToAddToIndex = new HashSet<IndexedPackage>(IndexedPackageComparer.PackageVersion);
            var totalFilesProcessed = 0;
            long totalSizeProcessedBytes = 0;
            long largestFileSizeBytes = 0;
            var errorCount = 0;
            var batchCount = 0;

            // Started before the directory is enumerated, so the first minute-based flush point
            // includes enumeration time.
            stopWatch.Start();

            await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, IBuiltInPackageRepository builtInPackageRepository, Lazy<ISpecificSpacePartition> spacePartition, CancellationToken ct) =>
            {
                await Task.CompletedTask;

                // Each supported extension becomes a wildcard pattern, so an extension such as
                // .zip becomes *.zip; Distinct drops repeated extensions.
                var supportedSearchPatterns = packageExtractor.SupportedExtensions.Select(ext => "*" + ext).Distinct().ToArray();

                // The whole file list is built before the loop, so totalFilesFound counts the
                // files present when the scan began.
                var allFilesInDirectory =
                    fileSystem.EnumerateFilesRecursively(builtInPackageRepository.GetPackagesDirectory(spacePartition.Value.GetSpaceId<IndexedPackage>()), supportedSearchPatterns).ToList();
                var totalFilesFound = allFilesInDirectory.Count;

                activity?.SetTag("octopus.packages.total_files_found", totalFilesFound);
                activity?.SetTag("octopus.packages.supported_extensions", string.Join(",", supportedSearchPatterns));

                // AddFileToIndex queries this index for existing versions, while inserts go
                // through AddPackagesToIndex and its own unit of work.
                var index = new BuiltInPackageIndex(queryExecutor);
                foreach (var file in allFilesInDirectory)
                {
                    // This check sits before the per-file try, so a cancellation is not counted as
                    // a file error. It leaves the unit of work, skips the final flush below and is
                    // reported by AddNewPackages.
                    if (ct.IsCancellationRequested)
                        ct.ThrowIfCancellationRequested();

                    totalFilesProcessed++;

                    try
                    {
                        taskLog.Verbose("Found package file " + GetFileName(file) + ".");

                        var packageFileSize = fileSystem.GetFileSize(file);
                        totalSizeProcessedBytes += packageFileSize;
                        largestFileSizeBytes = Math.Max(largestFileSizeBytes, packageFileSize);

                        await AddFileToIndex(file, index, packagesToAddToIndex, builtInPackageRepository, spacePartition, ct);

                        // Within a minute of the last flush, a file that succeeded skips straight
                        // to the next file. Once a minute has passed, or after a file throws,
                        // control falls through to the flush below. For example, 500 files
                        // processed in 40 seconds all stay in one batch, which is inserted only
                        // after the loop.
                        if (stopWatch.ElapsedTotalMinutes < 1) continue;
                    }
                    catch (Exception ex)
                    {
                        // A failing file is counted and warned about, and the loop continues. When
                        // the exception maps to known error info, its message is formatted with
                        // the file path, followed by its help text.
                        errorCount++;
                        if (ExceptionKnowledgeBase.Instance.TryMap(ex, out var errorInfo))
                        {
                            taskLog.Warn(string.Format(errorInfo.ErrorMessage, file));
                            taskLog.Warn(errorInfo.HelpText);
                        }
                        else
                        {
                            taskLog.Warn(ex, "Error indexing package '" + file + "'.");
                        }
                    }

                    try
                    {
                        // The count is increased before the insert runs, so the summary counts
                        // queued packages even when the insert below throws.
                        if (packagesToAddToIndex.Count > 0)
                        {
                            batchCount++;
                            totalPackagesAdded += packagesToAddToIndex.Count;
                            await AddPackagesToIndex(packagesToAddToIndex, ct);
                        }
                    }
                    catch (Exception ex)
                    {
                        taskLog.Warn(ex, "Error inserting package details into database.");
                    }

                    // The batch is cleared and the timer restarted whether or not the insert
                    // succeeded, so a failed batch is not retried in this run.
                    packagesToAddToIndex.Clear();
                    stopWatch.Restart();
                }
            }, cancellationToken, "IndexPackages");

            // Inserts whatever was queued after the last in-loop flush. This flush is not counted
            // in batchCount, and an exception from it propagates to AddNewPackages.
            totalPackagesAdded += packagesToAddToIndex.Count;
            await AddPackagesToIndex(packagesToAddToIndex, cancellationToken);

            // Converts byte totals to binary megabytes; for example, 1,572,864 bytes is 1.5 MB,
            // and the tags round to two decimals.
            const double bytesInMegabyte = 1024.0 * 1024.0;
            var totalSizeProcessedMB = totalSizeProcessedBytes / bytesInMegabyte;
            var largestFileSizeMB = largestFileSizeBytes / bytesInMegabyte;

            activity?.SetTag("octopus.packages.total_files_processed", totalFilesProcessed);
            activity?.SetTag("octopus.packages.new_packages_added", totalPackagesAdded);
            activity?.SetTag("octopus.packages.error_count", errorCount);
            activity?.SetTag("octopus.packages.batch_count", batchCount);
            activity?.SetTag("octopus.packages.total_size_processed_mb", Math.Round(totalSizeProcessedMB, 2));
            activity?.SetTag("octopus.packages.largest_file_size_mb", Math.Round(largestFileSizeMB, 2));

            // A count of 1 reads "package"; 0 or more than 1 reads "packages".
            taskLog.Info($"Built-in package repository re-indexed with {totalPackagesAdded} new {(totalPackagesAdded == 1 ? "package" : "packages")}.");
        }

        /// <summary>
        /// Returns at once on an empty batch; otherwise it inserts every entry in a unit of work
        /// separate from the one that scans files.
        /// </summary>
        async Task AddPackagesToIndex(ICollection<IndexedPackage> packages, CancellationToken cancellationToken)
        {
            if (!packages.Any())
                return;

            taskLog.Verbose("Commiting new packages to the built-in repository.");
            await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
            {
                await Task.CompletedTask;

                var index = new BuiltInPackageIndex(queryExecutor);
                foreach (var package in packages)
                    await index.AddPackage(package, ct);
            }, cancellationToken, "AddPackagesToIndex");
        }

        async Task AddFileToIndex(string file,
            BuiltInPackageIndex repository,
            ICollection<IndexedPackage> packagesToAddToIndex,
            IBuiltInPackageRepository builtInPackageRepository,
            Lazy<ISpecificSpacePartition> spacePartition,
            CancellationToken cancellationToken)
        {
            // Reads the package id, version and extension from the file, then compares the file's
            // full path, ignoring case, with the path the repository expects for that data.
            var spaceId = spacePartition.Value.GetSpaceId<IndexedPackage>();

            var packageData = packageExtractor.GetIndexPackageData(file, taskLog);
            var currentPath = fileSystem.GetFullPath(file);
            var expectedPath = fileSystem.GetFullPath(builtInPackageRepository.GetFilePath(spaceId, packageData.PackageId, packageData.Version, packageData.FileExtension));

            // Migration for packages stored in the old location - should only happen once
            if (!string.Equals(currentPath, expectedPath, StringComparison.OrdinalIgnoreCase))
                MovePackage(currentPath, expectedPath);

            // Never re-index a package version we already know about
            if (repository.DoesPackageExist(packageData.PackageId, packageData.Version))
                return;

            // The new entry is only queued here and reaches the database when the batch is
            // flushed.
            var indexedPackageId = await idAllocator.AllocateIdAsync<IndexedPackage, string>(cancellationToken);
            var package = packageData.MapToNewIndexedPackage(spaceId, indexedPackageId);

            packagesToAddToIndex.Add(package);
            // Logs the expected file name even when MovePackage left the file at its original
            // path.
            taskLog.Info("Added package '" + GetFileName(expectedPath) + "' to index.");
        }

        static string GetFileName(string expectedPath)
        {
            // Returns the last path segment, so /packages/Foo.1.0.0.zip gives Foo.1.0.0.zip; the
            // caller also passes paths that are not the expected path.
            return new FileInfo(expectedPath).Name;
        }

        // Migration for packages stored in the old location - should only happen once
        void MovePackage(string originalPath, string expectedPath)
        {
            // Creates the target folder first. If a file already exists at the target, the
            // original stays where it is, and the caller still indexes the data it read from the
            // original.
            fileSystem.EnsureDirectoryExists(Path.GetDirectoryName(expectedPath));

            if (fileSystem.FileExists(expectedPath))
                return;

            fileSystem.MoveFile(originalPath, expectedPath);
        }
    }
}

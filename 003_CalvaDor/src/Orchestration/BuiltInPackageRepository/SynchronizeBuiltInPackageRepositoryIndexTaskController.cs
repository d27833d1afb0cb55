/*
 * Runs as a background task that reconciles the built-in package feed's database index with the
 * package files on disk, and works only on the cluster's leader node. Indexing walks every file
 * with an extension the extractor supports, moves misplaced files to the path the repository
 * expects, and writes packages not yet indexed in batches. Removal then drops index entries whose
 * file no longer exists. Each phase runs in its own log block and logs its exceptions instead of
 * throwing, so a failed indexing phase still lets removal run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Nevermore;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Packages.Extraction;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Diagnostics.KnowledgeBase;
using Octopus.Core.Tasks;
using Octopus.Shared.Time;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.BuiltInPackageRepository
{
    [TaskController("SynchronizeBuiltInPackageRepositoryIndex", typeof(SynchronizeBuiltInPackageRepositoryIndexTaskArguments))]
    public class SynchronizeBuiltInPackageRepositoryIndexTaskController : ITaskController
    {
        readonly IBuiltInPackageRepository builtInPackageRepository;
        readonly IPackageExtractor packageExtractor;
        readonly IOctopusClusterService octopusClusterService;
        readonly IRelationalStore store;
        readonly IOctopusFileSystem fileSystem;
        readonly ITaskContext taskContext;
        readonly ILogWithContext log = Log.Octopus();
        readonly IStopWatch stopWatch;

        public SynchronizeBuiltInPackageRepositoryIndexTaskController(IBuiltInPackageRepository builtInPackageRepository, 
            IPackageExtractor packageExtractor, 
            IOctopusClusterService octopusClusterService, IRelationalStore store, IOctopusFileSystem fileSystem, 
            ITaskContext taskContext, IStopWatch stopWatch)
        {
            this.builtInPackageRepository = builtInPackageRepository;
            this.packageExtractor = packageExtractor;
            this.octopusClusterService = octopusClusterService;
            this.store = store;
            this.fileSystem = fileSystem;
            this.taskContext = taskContext;
            this.stopWatch = stopWatch;
        }

        public void Execute()
        {
            SynchronizeIndex();
        }

        public ThreadPriority ExecutionPriority => ThreadPriority.BelowNormal;

        public bool SynchronizeIndex()
        {
            // A node that is not the leader returns false without touching files or the index.
            if (!IsAllowedToSynchronizeIndex())
            {
                log.Info("Skipped re-indexing internal package repository as this node is not the leader.");
                return false;
            }

            // Indexing runs first, so files it moves to their expected paths are already there
            // when the removal check looks for them at GetFilePath.
            AddNewPackages();
            RemoveOldPackages();
            return true;
        }

        bool IsAllowedToSynchronizeIndex()
        {
            var currentNode = octopusClusterService.GetCurrentNode();

            return currentNode.IsLeader();
        }

        void AddNewPackages()
        {
            using (log.WithinBlock(log.PlanFutureBlock("Index new packages")))
            {
                try
                {
                    log.Info("Re-indexing packages.");
                    IndexPackages();
                }
                catch (Exception ex)
                {
                    // UnpackFromContainers is applied before the type test, so a cancellation
                    // wrapped in another exception is logged as a cancellation rather than as a
                    // full exception.
                    if (ex.UnpackFromContainers() is OperationCanceledException)
                    {
                        log.Error("Operation cancelled.");
                    }
                    else
                    {
                        log.Error(ex);
                    }
                }
                finally
                {
                    log.Finish();
                }
            }
        }

        void RemoveOldPackages()
        {
            var logContext = log.PlanFutureBlock("Remove old packages");
            using (log.WithinBlock(logContext))
            {
                try
                {
                    log.Info("Removing deleted packages.");
                    // The predicate returns true for packages to remove, which are those whose
                    // file is absent at the repository's expected path. Each removal is logged
                    // with that path.
                    builtInPackageRepository.RemovePackagesWhere(logContext, taskContext.CancellationToken, 
                        package =>
                        {
                            var filePath = builtInPackageRepository.GetFilePath(package);
                            if (fileSystem.FileExists(filePath))
                                return false;

                            log.Info(
                                $"Could not find the package {package.PackageId} on the file system at {filePath}, it will be removed from the package repository.");
                            return true;
                        });
                    log.Info("Built-in package repository successfully re-indexed.");
                }
                catch (Exception ex)
                {
                    var unpackedEx = ex.UnpackFromContainers();
                    // An AggregateException counts as a cancellation only when every inner
                    // exception is an OperationCanceledException.
                    if (unpackedEx is OperationCanceledException ||
                        unpackedEx is AggregateException && ((AggregateException) unpackedEx).InnerExceptions.All(x => x is OperationCanceledException))
                    {
                        log.Error("Operation cancelled.");
                    }
                    else
                    {
                        log.Error(ex);
                    }
                }
                finally
                {
                    log.Finish();
                }
            }
        }

        /// <summary>
        /// Files are checked through the outer transaction, which is used only for existence
        /// lookups and is never committed, while inserts go through AddPackagesToIndex in their own
        /// transactions. Found packages are held in a set until a minute has passed since the loop
        /// began or since the last flush, or until a file fails; then they are written and the set
        /// is cleared.
        /// </summary>
        void IndexPackages()
        {
            int fileCount = 0;
            // Packages are compared by package and version, so two files naming the same package
            // version are queued once. DoesPackageExist cannot see queued packages because they
            // are not yet in the database.
            var packagesToAddToIndex = new HashSet<IndexedPackage>(IndexedPackageComparer.PackageVersion);
            stopWatch.Start();
            var supportedExtensions = packageExtractor.SupportedExtensions.Select(ext => "*" + ext).ToArray();
            var allfilesRecursively = fileSystem.EnumerateFilesRecursively(builtInPackageRepository.PackagesDirectory, supportedExtensions);

            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "IndexPackages"))
            {
                var repository = new BuiltInPackageIndex(transaction);

                foreach (var file in allfilesRecursively)
                {
                    // The cancellation exception is thrown outside the per-file try, so it leaves
                    // the loop and this method, skipping the final write, and is caught in
                    // AddNewPackages.
                    if (taskContext.IsCancellationRequested)
                        taskContext.CancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        log.Verbose($"Found package file {GetFileName(file)}.");
                        AddFileToIndex(file, repository, packagesToAddToIndex);

                        // While under a minute has passed, the next file is read without writing.
                        // Once a minute has passed, all queued packages, including this file's,
                        // are written.
                        if (stopWatch.ElapsedTotalMinutes < 1)
                            continue; // We want to avoid individual transactions being too large.
                    }
                    catch (Exception ex)
                    {
                        // Known exceptions are logged as a summary formatted with the file path,
                        // plus help text; others are logged as a warning with the exception.
                        // Either way the loop falls through to the flush below.
                        if (ExceptionKnowledgeBase.TryInterpret(ex, out var entry))
                        {
                            log.Warn(string.Format(entry.Summary, file));
                            log.Warn(entry.HelpText);
                        }
                        else
                        {
                            log.Warn(ex, $"Error indexing package '{file}'.");
                        }
                    }

                    // We need to ensure progress is made if there is a crazy amount of bogus files
                    try
                    {
                        // The count grows by the batch size before the insert is attempted.
                        fileCount += packagesToAddToIndex.Count;
                        AddPackagesToIndex(packagesToAddToIndex); // Write out any packages that we can
                    }
                    catch (Exception ex)
                    {
                        log.Warn(ex, "Error inserting package details into database.");
                    }

                    packagesToAddToIndex.Clear(); // We want to remove ALL packages that we tried to insert
                    stopWatch.Restart();
                }
            }

            // Writes whatever was queued since the last flush, after the lookup transaction has
            // been disposed.
            fileCount += packagesToAddToIndex.Count;
            AddPackagesToIndex(packagesToAddToIndex);
            log.Info($"Built-in package repository re-indexed with {fileCount} new {(fileCount == 1 ? "package" : "packages")}.");
        }

        void AddPackagesToIndex(ICollection<IndexedPackage> packages)
        {
            // An empty batch opens no transaction.
            if (!packages.Any()) return;

            log.Verbose("Commiting new packages to the built-in repository.");

            // We need to ensure the transaction is flushed regularly, or we will get crazy bad performance and large mem consumption
            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "AddPackagesToIndex"))
            {
                var repository = new BuiltInPackageIndex(transaction);
                foreach (var nugetPackage in packages)
                {
                    repository.AddPackage(nugetPackage);
                }

                // Commit runs only after every package in the batch has been added, so an
                // exception from AddPackage leaves the batch uncommitted.
                transaction.Commit();
            }
        }

        void AddFileToIndex(string file, BuiltInPackageIndex repository, ICollection<IndexedPackage> packagesToAddToIndex)
        {
            // The package identity comes from the extractor for this file, and that identity
            // decides the expected path.
            var packageFromFileName = packageExtractor.GetIndexPackageData(file);

            var originalPath = fileSystem.GetFullPath(file);
            var expectedPath = fileSystem.GetFullPath(builtInPackageRepository.GetFilePath(packageFromFileName));

            // Paths are compared ignoring case, so a file whose path differs from the expected one
            // only in letter case is not moved.
            if (!string.Equals(originalPath, expectedPath, StringComparison.InvariantCultureIgnoreCase))
            {
                MovePackage(originalPath, expectedPath);
            }

            // The index lookup comes after the move, so a misplaced file is relocated even when
            // its package is already indexed.
            if (repository.DoesPackageExist(packageFromFileName)) return;

            packagesToAddToIndex.Add(packageFromFileName);

            log.Info($"Added package '{GetFileName(expectedPath)}' to index.");
        }

        static string GetFileName(string expectedPath)
        {
            return new FileInfo(expectedPath).Name;
        }

        void MovePackage(string originalPath, string expectedPath)
        {
            fileSystem.EnsureDirectoryExists(Path.GetDirectoryName(expectedPath));

            // When a file already occupies the expected path, the original is left where it is and
            // nothing is overwritten.
            if (fileSystem.FileExists(expectedPath))
            {
                //There really is not much we can do here. It is likely a different package with the same id and version so we can not add this one to our package repository
                return;
            }

            fileSystem.MoveFile(originalPath, expectedPath);
        }
    }
}

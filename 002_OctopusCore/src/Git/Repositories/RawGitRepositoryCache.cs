/*
 * Keeps one IRawGitRepository per repository key and disposes the repositories it drops. GetOrAdd
 * runs under the reader lock, so lookups proceed in parallel with each other. Remove and Flush
 * take the writer lock, so they never run while a GetOrAdd is in progress. Flush also empties the
 * Git cache directory on disk and tells the size recorder that its figures are out of date.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Octopus.Core.Configuration;
using Octopus.Core.Extensions;
using Octopus.Core.Threading;
using Octopus.CoreUtilities.Extensions;
using Octopus.Git.Repositories;
using Octopus.Shared.Util;

namespace Octopus.Core.Git.Repositories
{
    public class RawGitRepositoryCache : IRawGitRepositoryCache
    {
        readonly IOctopusFileSystem fileSystem;
        readonly IGitCacheConfiguration gitCacheConfiguration;
        readonly IGitCacheSizeRecorder gitCacheSizeRecorder;
        readonly MultiReaderLock theLock = new();
        readonly ConcurrentDictionary<IGitRepositoryKey, IRawGitRepository> repositories = new();

        public RawGitRepositoryCache(IOctopusFileSystem fileSystem,
            IGitCacheConfiguration gitCacheConfiguration,
            IGitCacheSizeRecorder gitCacheSizeRecorder)
        {
            this.fileSystem = fileSystem;
            this.gitCacheConfiguration = gitCacheConfiguration;
            this.gitCacheSizeRecorder = gitCacheSizeRecorder;
        }

        public IReadOnlyCollection<IRawGitRepository> GetAll()
        {
            // ConcurrentDictionary.Values returns a snapshot, and it is read here without taking
            // the lock.
            return repositories.Values.AsReadOnly();
        }

        public IRawGitRepository GetOrAdd(IGitRepositoryKey key, Func<IGitRepositoryKey, IRawGitRepository> addAction)
        {
            // ConcurrentDictionary.GetOrAdd may run addAction more than once for the same key
            // under contention, but only one result is stored and returned.
            return theLock.GetReaderLockAndExecute(() => repositories.GetOrAdd(key, addAction));
        }

        public bool Remove(IRawGitRepository gitRepository)
        {
            return theLock.GetWriterLockAndExecute(() =>
            {
                // Matches by value using Equals, so a repository stored under several keys is
                // removed from every one of them. The method returns true if at least one entry
                // was removed.
                var gitRepositoryRemovalList = repositories.Where(e => e.Value.Equals(gitRepository)).ToArray();
                foreach (var item in gitRepositoryRemovalList)
                {
                    repositories.TryRemove(item.Key, out var r);
                    r.Dispose();
                }

                return gitRepositoryRemovalList.Any();
            });
        }

        /// <summary>
        /// Takes no lock itself. Flush calls it under the writer lock, while Dispose calls it
        /// without one.
        /// </summary>
        void Clear()
        {
            repositories.Values.Do(r => r.Dispose()).Done();
            repositories.Clear();
        }

        public void Flush()
        {
            // Gaining an exclusive write lock, so we don't clear out a repository cache entry which is currently being used.
            theLock.GetWriterLockAndExecute(() =>
            {
                // NOTE: Git Repositories/CommandBuilders/ProcessOutput can hold locks, via Clone Directory file locks
                Thread.Sleep(2000);
                // Disposing the cached repositories first releases their hold on the clone
                // directories before those directories are purged.
                Clear();
                // Deletion is attempted up to three times, and AsSync blocks while the writer lock
                // is held until the purge finishes.
                fileSystem.PurgeDirectory(gitCacheConfiguration.GitCacheDirectory, CancellationToken.None, DeletionOptions.TryThreeTimes).AsSync();
                gitCacheSizeRecorder.InvalidateCache();
            });
        }

        public void Dispose()
        {
            Clear();
        }
    }
}

/*
 * Runs hourly and deletes clone folders in the Git cache directory that no version-controlled
 * project and no Platform Hub connection still uses. It builds the set of folder names in use from
 * their persistence settings, then compares each folder's bare name against that set. An unused
 * folder is deleted only if it has not been written in the last 60 minutes. Before a folder is
 * deleted, any cached repository whose clone path matches it is removed from the cache. After each
 * deletion, the cache-size figure is invalidated.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Git;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Infrastructure.BackgroundServices;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.HostServices.Infrastructure;
using Octopus.Shared.Util;
using Octopus.Time;
using Serilog;
using System;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Persistence;

namespace Octopus.Core.Infrastructure.GarbageCollection
{
    public class CleanInactiveGitRepositoriesBackgroundService : IPeriodicBackgroundService
    {
        readonly IRawGitRepositoryCache rawGitRepositoryCache;
        readonly IGitCacheConfiguration gitCacheConfiguration;
        readonly IGitProjectData gitProjectData;
        readonly IGitCacheSizeRecorder gitCacheSizeRecorder;
        private readonly IReadOnlyDocumentStore<PlatformHubConnectionConfiguration, string> platformHubConnectionConfigurationDocumentStore;
        readonly IOctopusFileSystem fileSystem;
        readonly IClock clock;
        readonly ILogger logger;
        /// <summary>
        /// Grace window for unused folders. A clone written within the last 60 minutes is kept even
        /// if no settings refer to it yet.
        /// </summary>
        static readonly TimeSpan RecentlyCreatedTimeout = TimeSpan.FromMinutes(60);

        public CleanInactiveGitRepositoriesBackgroundService(IRawGitRepositoryCache rawGitRepositoryCache,
            IGitCacheConfiguration gitCacheConfiguration,
            IGitProjectData gitProjectData,
            IGitCacheSizeRecorder gitCacheSizeRecorder,
            IOctopusFileSystem fileSystem,
            IClock clock,
            ILogger logger, IReadOnlyDocumentStore<PlatformHubConnectionConfiguration, string> platformHubConnectionConfigurationDocumentStore)
        {
            this.rawGitRepositoryCache = rawGitRepositoryCache;
            this.gitCacheConfiguration = gitCacheConfiguration;
            this.gitProjectData = gitProjectData;
            this.gitCacheSizeRecorder = gitCacheSizeRecorder;
            this.fileSystem = fileSystem;
            this.clock = clock;
            this.logger = logger;
            this.platformHubConnectionConfigurationDocumentStore = platformHubConnectionConfigurationDocumentStore;
        }

        public TimeSpan NextPollInterval => TimeSpan.FromHours(1);

        public async Task DoWork(CancellationToken cancellationToken)
        {
            var gitHomeFolder = new DirectoryInfo(gitCacheConfiguration.GitCacheDirectory);
            // If the cache directory does not exist, nothing is scanned and no settings are
            // loaded.
            if (!gitHomeFolder.Exists)
            {
                logger.Information("Nothing to clean up: Git repository directory {GitHomeFolder} does not exist", gitHomeFolder);
                return;
            }

            var allRepositoriesDirectories = gitHomeFolder.GetDirectories();

            var persistenceSettings = await GetPersistenceSettingsForVersionControlledProjectsAndPlatformHub(cancellationToken);

            // Each key is built against an empty base path and later matched against
            // DirectoryInfo.Name, the bare folder name. Distinct collapses projects that share one
            // repository into a single entry.
            var activeRepositoryFolders = persistenceSettings.Select(s => s.ToGitRepositoryKey().BuildRepositoryDirectoryPath(string.Empty)).Distinct().ToList();

            foreach (var repositoryDirectory in allRepositoriesDirectories)
            {
                // The check uses List.Contains, which is an exact, case-sensitive string match.
                // Both conditions must hold before a folder is removed.
                if(!activeRepositoryFolders.Contains(repositoryDirectory.Name) && DirectoryWasNotCreatedRecently(repositoryDirectory))
                {
                    logger.Information("Removing inactive repository clone {RepositoryDirectory}. There are no projects connected to this repository.", repositoryDirectory.Name);
                    // The matching cache entries are dropped first, so no cached repository object
                    // is left pointing at a folder that is about to disappear.
                    rawGitRepositoryCache.GetAll().Where(repo => repo.GetClonePath().FullName.Equals(repositoryDirectory.FullName)).ForEach(repo => rawGitRepositoryCache.Remove(repo));
                    // The delete is retried up to three times through
                    // DeletionOptions.TryThreeTimes.
                    await fileSystem.DeleteDirectoryAsync(repositoryDirectory.FullName, cancellationToken, DeletionOptions.TryThreeTimes);
                    // The size is invalidated after every removed folder, not once per run.
                    gitCacheSizeRecorder.InvalidateCache();
                }
            }
        }

        async Task<IReadOnlyList<GitPersistenceSettings>> GetPersistenceSettingsForVersionControlledProjectsAndPlatformHub(CancellationToken cancellationToken)
        {
            var versionControlledProjectSettings = await gitProjectData.PersistenceSettingsForAllVersionControlledProjects(cancellationToken);
            var persistenceSettings = versionControlledProjectSettings.ToList();
            
            // The connection document is read under the fixed id "platformhubconnection". An empty
            // Url means no Platform Hub repository is added to the active set.
            var platformHubConfig = await platformHubConnectionConfigurationDocumentStore.GetAsync("platformhubconnection", cancellationToken);
            if (!String.IsNullOrEmpty(platformHubConfig.PersistenceSettings.Url))
            {
                persistenceSettings.Add(platformHubConfig.PersistenceSettings);
            }

            return persistenceSettings;
        }

        bool DirectoryWasNotCreatedRecently(DirectoryInfo directory)
        {
            var recentlyCreatedCutOffTime = clock.GetUtcTime().Subtract(RecentlyCreatedTimeout);
            // The check uses the last write time rather than the creation time. For example, if
            // now is 12:00 the cutoff is 11:00: a folder written at 11:30 is kept, while one
            // written at 10:59 can be deleted.
            return directory.LastWriteTimeUtc < recentlyCreatedCutOffTime;
        }
    }
}

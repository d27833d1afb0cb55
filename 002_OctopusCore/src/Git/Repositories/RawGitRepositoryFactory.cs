/*
 * Returns a cached repository for the given access settings or builds one on a cache miss. The
 * settings are turned into a cache key, and a miss creates a clone directory under the Git cache
 * directory, a clone, and a reference cache over a reference retriever. The result is a
 * RawGitRepository wrapped in a credential-validating decorator, and that wrapper is what the
 * cache stores. Telemetry tags record the repository key and whether a new clone was built.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Git;
using Octopus.Git.Credentials;
using Octopus.Git.Repositories;
using Octopus.Git.Repositories.References;
using Octopus.Git.Telemetry;

namespace Octopus.Core.Git.Repositories
{
    public class RawGitRepositoryFactory : IRawGitRepositoryFactory
    {
        readonly IRawGitRepositoryCache repositoryCache;
        readonly IGitCacheConfiguration gitCacheConfiguration;
        readonly IGitCredentialValidationCache gitCredentialValidationCache;
        readonly Func<Uri, DirectoryInfo, IRepositoryClone> repositoryCloneFactory;
        readonly Func<Uri, IGitReferenceRetriever> referenceRetrieverFactory;

        public RawGitRepositoryFactory(
            IRawGitRepositoryCache repositoryCache,
            IGitCacheConfiguration gitCacheConfiguration,
            IGitCredentialValidationCache gitCredentialValidationCache,
            Func<Uri, DirectoryInfo, IRepositoryClone> repositoryCloneFactory,
            Func<Uri, IGitReferenceRetriever> referenceRetrieverFactory)
        {
            this.repositoryCache = repositoryCache;
            this.gitCacheConfiguration = gitCacheConfiguration;
            this.gitCredentialValidationCache = gitCredentialValidationCache;
            this.repositoryCloneFactory = repositoryCloneFactory;
            this.referenceRetrieverFactory = referenceRetrieverFactory;
        }

        public async Task<IRawGitRepository> GetOrCreate(IGitRepositoryAccessSettings settings, CancellationToken token)
        {
            // The method body awaits nothing else; this line only satisfies the async signature.
            await Task.CompletedTask;
            var key = settings.ToGitRepositoryKey();
            using var activity = this.StartGitActivity();

            activity?.SetTag("octopus.git.repositorykey", key.CreateTelemetryIdentifier());
            // Set to false first and switched to true only inside the add callback, so the tag
            // shows whether this call built the repository. Under contention it can read true even
            // though another call's instance was the one stored.
            activity?.SetTag("octopus.git.newrepositoryclone", false);

            return repositoryCache.GetOrAdd(key, _ =>
            {
                activity?.SetTag("octopus.git.newrepositoryclone", true);

                // The clone path is derived from the key and the cache directory, so the same key
                // always maps to the same directory.
                var clonePath = new DirectoryInfo(key.BuildRepositoryDirectoryPath(gitCacheConfiguration.GitCacheDirectory));
                var repositoryUri = new Uri(settings.Url);
                var repositoryClone = repositoryCloneFactory(repositoryUri, clonePath);
                var repositoryReferences = new GitRepositoryReferences(referenceRetrieverFactory(repositoryUri));
                // The callback ignores its key argument and uses the captured key and settings
                // instead.
                return new CredentialValidatingRawGitRepositoryDecorator(
                    new RawGitRepository(new Uri(settings.Url), clonePath, repositoryClone, repositoryReferences),
                    gitCredentialValidationCache
                );
            });
        }
    }
}

/*
 * Turns repository access settings into a GitHub-backed raw git repository and keeps one instance
 * per repository identity for the life of the factory. GetOrCreate parses the settings URL into a
 * GitHub identity and looks that identity's key up in a concurrent dictionary. On a miss it builds
 * the repository from three parts: reference lookups from the injected retriever factory, an
 * Octokit connection that sends requests through the Octopus HTTP handler, and the shared content
 * cache.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using Octokit;
using Octokit.Internal;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Git;
using Octopus.Core.Properties;
using Octopus.Git.Repositories;
using Octopus.Git.Repositories.GitHub;
using Octopus.Git.Repositories.GitHub.Caching;
using Octopus.Git.Repositories.References;
using Octopus.Core.Http;

namespace Octopus.Core.Git.Repositories.Remotes.GitHub
{
    public class RawGitHubGitRepositoryFactory : IRawGitHubGitRepositoryFactory
    {
        readonly IOctopusHttpClientFactory octopusHttpClientFactory;
        readonly Func<Uri, IGitReferenceRetriever> referenceRetrieverFactory;
        readonly GitHubContentCache cache;
        /// <summary>
        /// Repositories built so far, keyed by identity key. Entries are never removed, so later
        /// settings for the same repository reuse the first instance. Only the URL in those
        /// settings is read.
        /// </summary>
        readonly ConcurrentDictionary<string, GitHubGitRepository> repositories = new ConcurrentDictionary<string, GitHubGitRepository>();

        public RawGitHubGitRepositoryFactory(IOctopusHttpClientFactory octopusHttpClientFactory, 
            Func<Uri, IGitReferenceRetriever> referenceRetrieverFactory,
            GitHubContentCache cache)
        {
            this.octopusHttpClientFactory = octopusHttpClientFactory;
            this.referenceRetrieverFactory = referenceRetrieverFactory;
            this.cache = cache;
        }

        public IRawGitRepository GetOrCreate(IGitRepositoryAccessSettings settings)
        {
            if (!GitHubRepositoryIdentity.TryFromGitHubUrl(settings.Url, out var identity))
            {
                throw new DomainException($"'{settings.Url}' is not a valid GitHub repository URL.");
            }

            // ConcurrentDictionary.GetOrAdd may run this factory more than once for one key under
            // contention, but only one result is stored and every caller gets that stored
            // instance.
            return repositories.GetOrAdd(identity.Key, _ =>
            {
                var refs = new GitRepositoryReferences(
                    referenceRetrieverFactory.Invoke(identity.Uri));

                var connection = new Connection(
                    new ProductHeaderValue("OctopusDeploy-Server", OctopusApplication.InformationalVersion),
                    new HttpClientAdapter(() => octopusHttpClientFactory.HttpClientHandler));

                return new GitHubGitRepository(
                    connection,
                    identity,
                    refs,
                    cache);
            });
        }
    }
}

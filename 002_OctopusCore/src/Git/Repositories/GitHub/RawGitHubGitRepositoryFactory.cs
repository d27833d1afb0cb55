/*
 * Hands out one GitHub repository object per repository identity. Each is built on an Octokit
 * connection whose HTTP traffic goes through the traced client factory, and all of them share a
 * single content cache. Instances are kept in a concurrent dictionary for the factory's lifetime,
 * so later calls with any URL that maps to the same identity key reuse the same object.
 */
using System.Collections.Concurrent;
using Octokit;
using Octokit.Internal;
using Octopus.Core.Extensions;
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Git;
using Octopus.Core.Properties;
using Octopus.Git.Repositories;
using Octopus.Git.Repositories.GitHub;
using Octopus.Git.Repositories.GitHub.Caching;
using Octopus.Git.Repositories.References;

namespace Octopus.Core.Git.Repositories.GitHub;

public class RawGitHubGitRepositoryFactory : IRawGitHubGitRepositoryFactory
{
    readonly IGitHubTracedHttpClientFactory octopusHttpClientFactory;
    readonly Func<Uri, IGitReferenceRetriever> referenceRetrieverFactory;
    readonly GitHubContentCache cache;
    readonly ConcurrentDictionary<string, GitHubGitRepository> repositories = new();

    public RawGitHubGitRepositoryFactory(
        IGitHubTracedHttpClientFactory octopusHttpClientFactory,
        Func<Uri, IGitReferenceRetriever> referenceRetrieverFactory,
        GitHubContentCache cache)
    {
        this.octopusHttpClientFactory = octopusHttpClientFactory;
        this.referenceRetrieverFactory = referenceRetrieverFactory;
        this.cache = cache;
    }

    public IRawGitRepository GetOrCreate(IGitRepositoryAccessSettings settings)
    {
        // A URL that does not parse as a GitHub repository fails with a domain exception before
        // anything is cached.
        if (!GitHubRepositoryIdentity.TryFromGitHubUrl(settings.Url, out var identity))
            throw new DomainException($"'{settings.Url}' is not a valid GitHub repository URL.");

        // Under a race, GetOrAdd may run the delegate more than once, but only one result is
        // stored and returned to all callers.
        return repositories.GetOrAdd(identity.Key, _ =>
        {
            var references = new GitRepositoryReferences(referenceRetrieverFactory(identity.Uri));

            // The adapter obtains the handler from the traced client factory through a delegate
            // rather than holding one directly.
            var connection = new Connection(
                new ProductHeaderValue("OctopusDeploy-Server", OctopusApplication.InformationalVersion),
                new HttpClientAdapter(() => octopusHttpClientFactory.HttpClientHandler)
            );

            return new GitHubGitRepository(
                connection,
                identity,
                references,
                cache
            );
        });
    }
}

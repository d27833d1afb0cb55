/*
 * Picks the pull request client for a repository URL by asking each registered vendor factory
 * whether it handles that URL. It logs the vendor name, or "Unknown", to the task log and builds
 * the client with the given credential.
 */
using Octopus.Git.Credentials;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Features.Git.PullRequests;

public class GitVendorPullRequestClientResolver : IGitVendorPullRequestClientResolver
{
    readonly IEnumerable<IGitVendorPullRequestClientFactory> clientFactories;

    public GitVendorPullRequestClientResolver(IEnumerable<IGitVendorPullRequestClientFactory> clientFactories)
    {
        this.clientFactories = clientFactories;
    }

    public async Task<IGitVendorPullRequestClient?> TryResolve(Uri repositoryUri, IRepositoryGitCredential credential, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        // SingleOrDefault throws if two or more factories claim the same URL. It yields null when
        // none does.
        var factory = clientFactories.SingleOrDefault(f => f.CanHandle(repositoryUri));
        taskLog.Verbose("Git vendor: " + (factory?.Name ?? "Unknown"));
        // An unrecognised host gives null rather than an error.
        return factory is not null
            ? await factory.Create(repositoryUri, credential, taskLog, cancellationToken)
            : null;
    }
}

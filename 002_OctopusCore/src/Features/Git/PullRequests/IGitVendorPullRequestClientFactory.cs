/*
 * Declares a resolver whose TryResolve may return null instead of a client. Also declares a
 * factory contract with a Name, a CanHandle check on a repository URI, and a Create method. Create
 * builds a client from the URI, a git credential and a task log.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Git.Credentials;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Features.Git.PullRequests
{
    public interface IGitVendorPullRequestClientResolver
    {
        Task<IGitVendorPullRequestClient?> TryResolve(System.Uri repositoryUri, IRepositoryGitCredential credential, ITaskLog taskLog, CancellationToken cancellationToken);
    }

    public interface IGitVendorPullRequestClientFactory
    {
        string Name { get; }
        bool CanHandle(System.Uri repositoryUri);
        Task<IGitVendorPullRequestClient> Create(System.Uri repositoryUri, IRepositoryGitCredential credential, ITaskLog taskLog, CancellationToken cancellationToken);
    }
}

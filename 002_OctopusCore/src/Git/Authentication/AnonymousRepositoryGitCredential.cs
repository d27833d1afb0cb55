/*
 * Reports an anonymous connection and supplies no credentials: both the read and write getters
 * finish at once with null for any URI, so no username and password are attached.
 */
using Octopus.Git.Credentials;

namespace Octopus.Core.Git.Authentication;

public class AnonymousRepositoryGitCredential : IRepositoryGitCredential
{
    public GitRepositoryConnectionType ConnectionType => GitRepositoryConnectionType.Anonymous;

    public async Task<RepositoryUsernameAndPassword?> GetReadCredential(Uri uri, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        return null;
    }

    public async Task<RepositoryUsernameAndPassword?> GetWriteCredential(Uri uri, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        return null;
    }
}

/*
 * Returns the username and password it was built with as both the read and the write credential,
 * ignoring the URI.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Data.Model;
using Octopus.Git.Credentials;

namespace Octopus.Core.Git.Authentication;

public class UsernamePasswordRepositoryGitCredential : IRepositoryGitCredential
{
    readonly string username;
    readonly SensitiveString password;

    public GitRepositoryConnectionType ConnectionType => GitRepositoryConnectionType.UsernameAndPassword;

    public UsernamePasswordRepositoryGitCredential(string username, SensitiveString password)
    {
        this.username = username;
        this.password = password;
    }

    public async Task<RepositoryUsernameAndPassword> GetReadCredential(Uri uri,
        CancellationToken cancellationToken)
    {
        // Awaits an already completed task, so the method finishes synchronously while keeping its
        // async signature.
        await Task.CompletedTask;

        // Builds a new pair from password.Value on every call; nothing is cached.
        return new RepositoryUsernameAndPassword(username, password.Value);
    }

    public async Task<RepositoryUsernameAndPassword> GetWriteCredential(Uri uri,
        CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        return new RepositoryUsernameAndPassword(username, password.Value);
    }
}

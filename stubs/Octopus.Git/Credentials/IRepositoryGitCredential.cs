// Stand-in for the Octopus.Git library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Git.Credentials;

/// <summary>
/// How the server reaches a repository: which kind of connection, and the user name and password
/// (or token) for reading and for writing. Null means no credentials (anonymous access).
/// </summary>
public interface IRepositoryGitCredential
{
    GitRepositoryConnectionType ConnectionType { get; }

    Task<RepositoryUsernameAndPassword?> GetReadCredential(Uri uri, CancellationToken cancellationToken);

    Task<RepositoryUsernameAndPassword?> GetWriteCredential(Uri uri, CancellationToken cancellationToken);
}

public enum GitRepositoryConnectionType
{
    Anonymous,
    UsernameAndPassword,
    GitHubApp,
    GitHubAppUser
}

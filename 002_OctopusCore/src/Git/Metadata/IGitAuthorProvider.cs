/*
 * Declares async lookup of commit author details for a given Git repository connection type.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Git.Credentials;
using Octopus.Git.Repositories;

namespace Octopus.Core.Git.Metadata;

public interface IGitAuthorProvider
{
    Task<CommitAuthor> GetAuthorDetails(GitRepositoryConnectionType connectionType, CancellationToken cancellationToken);
}

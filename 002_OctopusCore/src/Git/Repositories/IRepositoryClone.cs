/*
 * Contract for a disposable working copy of a remote Git repository. Callers use it to clone,
 * connect, read commits and references, build commits and push them. Every operation takes an
 * IRepositoryGitCredential and a CancellationToken, so the credential is supplied on each call
 * rather than held by the contract. Because it is IDisposable, whoever obtains an instance owns it
 * and should dispose it when finished.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LibGit2Sharp;
using CalvaDor.MessageContracts.Git;
using Octopus.Git.Repositories;
using Octopus.Git.Repositories.References;
using Octopus.Core.Git.Repositories;
using Octopus.Git.Credentials;

namespace Octopus.Core.Git.Repositories
{
    public interface IRepositoryClone : IDisposable
    {
        /// <summary>
        /// The two PushRefSpec overloads differ only in the push target, a GitBranch or a raw
        /// target string; PushOptions is a LibGit2Sharp class, so it is null when omitted.
        /// </summary>
        Task PushRefSpec(GitCommit commit, GitBranch branch, IRepositoryGitCredential credential, CancellationToken cancellationToken, PushOptions options = default);
        Task PushRefSpec(GitCommit commit, string target, IRepositoryGitCredential credential, CancellationToken cancellationToken, PushOptions options = default);
        Task EnsureCanConnectToRemote(IRepositoryGitCredential credential, CancellationToken cancellationToken);
        /// <summary>
        /// Builds a new commit from the definition on top of the given parent commit and returns
        /// it.
        /// </summary>
        Task<GitCommit> CommitChangeSet(GitCommit parent, GitCommitDefinition commitDefinition, IRepositoryGitCredential credential, CancellationToken cancellationToken);
        /// <summary>
        /// The nullable result lets a commit that cannot be found come back as null instead of a
        /// GitCommit.
        /// </summary>
        Task<GitCommit?> LookupCommitOrNull(GitCommit gitCommit, IRepositoryGitCredential credential, CancellationToken cancellationToken);
        Task<IReadOnlyFileSystem> GetCommitReaderForReference(GitRepositoryReference gitRepositoryReference, IRepositoryGitCredential credential, CancellationToken cancellationToken);
        Task<bool> IsCommitReachableFromReference(GitCommit gitCommit, GitRepositoryReference gitRepositoryReference, IRepositoryGitCredential credential, CancellationToken cancellationToken);
        Task<IEnumerable<string>> GetFilePathsChangedBetween(
            GitRepositoryReference from,
            GitRepositoryReference to,
            IRepositoryGitCredential credential,
            CancellationToken cancellationToken
        );
        Task<GitBranch> GetDefaultBranch(IRepositoryGitCredential credential, CancellationToken cancellationToken);
        Task CloneRepository(IRepositoryGitCredential credential, CancellationToken cancellationToken);
    }
}
